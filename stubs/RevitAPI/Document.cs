// Stand-in for Revit's RevitAPI.dll (Autodesk.Revit.DB), which no registry serves: it keeps a
// model in memory so that the add-in's own code runs without Revit. See the README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A model: the elements added to it and the paint on their faces.
    /// </summary>
    public class Document
    {
        private readonly List<Element> _elements = new List<Element>();
        private readonly Dictionary<(ElementId, Face), ElementId> _paint = new Dictionary<(ElementId, Face), ElementId>();
        private long _nextId = 1;

        internal bool IsModifiable { get; set; }

        internal IEnumerable<Element> Elements => _elements;

        /// <summary>
        /// Stand-in only: adds an element to the model, as the user would, and gives it its id.
        /// </summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.Document = this;
            _elements.Add(element);
            return element;
        }

        public Element GetElement(ElementId id) => _elements.FirstOrDefault(e => e.Id == id);

        public void Paint(ElementId elementId, Face face, ElementId materialId)
        {
            RequireTransaction();
            _paint[(elementId, face)] = materialId;
        }

        public void RemovePaint(ElementId elementId, Face face)
        {
            RequireTransaction();
            _paint.Remove((elementId, face));
        }

        public bool IsPainted(ElementId elementId, Face face) => _paint.ContainsKey((elementId, face));

        public ElementId GetPaintedMaterial(ElementId elementId, Face face) =>
            _paint.TryGetValue((elementId, face), out var materialId) ? materialId : ElementId.InvalidElementId;

        internal void RequireTransaction()
        {
            if (!IsModifiable)
                throw new InvalidOperationException("The document can be modified only inside an open transaction.");
        }
    }

    public enum TransactionStatus { Started = 1, Committed = 3 }

    /// <summary>
    /// Opens and closes the document for changes. Changes are not undone when it is disposed
    /// uncommitted; the transaction is only closed.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private bool _open;

        public Transaction(Document document, string name)
        {
            _document = document;
        }

        public TransactionStatus Start()
        {
            if (_document.IsModifiable)
                throw new InvalidOperationException("A transaction is already open.");
            _document.IsModifiable = _open = true;
            return TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (!_open)
                throw new InvalidOperationException("The transaction has not been started.");
            Dispose();
            return TransactionStatus.Committed;
        }

        public void Dispose()
        {
            if (_open)
                _document.IsModifiable = _open = false;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private List<Element> _elements;

        public FilteredElementCollector(Document document)
        {
            _elements = document.Elements.ToList();
        }

        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);

        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);

        private FilteredElementCollector Where(Func<Element, bool> test)
        {
            _elements = _elements.Where(test).ToList();
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ElementId : IEquatable<ElementId>
    {
        private readonly long _value;

        public ElementId(long id)
        {
            _value = id;
        }

        public static ElementId InvalidElementId { get; } = new ElementId(-1);

        public bool Equals(ElementId other) => !(other is null) && other._value == _value;

        public override bool Equals(object obj) => Equals(obj as ElementId);

        public override int GetHashCode() => _value.GetHashCode();

        public static bool operator ==(ElementId left, ElementId right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(ElementId left, ElementId right) => !(left == right);
    }

    /// <summary>
    /// Handed to an external command; the stand-in passes it empty.
    /// </summary>
    public class ElementSet
    {
    }
}
