// Stand-in for Revit's RevitAPIUI.dll (Autodesk.Revit.UI and its neighbours), which no registry
// serves: the host's side, played in memory. See the README.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded = 0 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted = 0, Pending = 2 }

    /// <summary>
    /// Raise only queues the request; the handler runs when the host next goes idle, which
    /// RunPending plays.
    /// </summary>
    public class ExternalEvent
    {
        private static readonly Queue<ExternalEvent> Queued = new Queue<ExternalEvent>();
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler)
        {
            _handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            if (Queued.Contains(this))
                return ExternalEventRequest.Pending;
            Queued.Enqueue(this);
            return ExternalEventRequest.Accepted;
        }

        /// <summary>
        /// Stand-in only: the host going idle. Runs the queued requests against the application,
        /// including those raised while they run, until none is left.
        /// </summary>
        public static void RunPending(UIApplication application)
        {
            while (Queued.Count > 0)
                Queued.Dequeue()._handler.Execute(application);
        }
    }

    public class UIApplication
    {
        public UIApplication(Document document)
        {
            ActiveUIDocument = new UIDocument(document);
        }

        public UIDocument ActiveUIDocument { get; }

        /// <summary>
        /// Stand-in only: the last command given to PostCommand.
        /// </summary>
        public RevitCommandId PostedCommand { get; private set; }

        public void PostCommand(RevitCommandId commandId)
        {
            PostedCommand = commandId;
        }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(document);
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; }
    }

    public enum PostableCommand { MaterialBrowser = 33 }

    public class RevitCommandId
    {
        private RevitCommandId(int id)
        {
            Id = id;
        }

        public int Id { get; }

        public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand) =>
            new RevitCommandId((int)postableCommand);
    }

    public class UIControlledApplication
    {
        private readonly List<RibbonPanel> _panels = new List<RibbonPanel>();

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            // The name is ignored here; Revit gives the panel this name and throws when it is
            // already taken.
            var panel = new RibbonPanel();
            _panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels() => _panels.ToList();
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel()
        {
        }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Any item data other than a push button throws an invalid cast here, unlike Revit.
            var data = (PushButtonData)itemData;
            var button = new PushButton { AssemblyName = data.AssemblyName, ClassName = data.ClassName };
            _items.Add(button);
            return button;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public abstract class RibbonItemData
    {
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            // Name and text are dropped in this stub; Revit's button data keeps them.
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public abstract class RibbonItem
    {
    }

    public class PushButton : RibbonItem
    {
        public string AssemblyName { get; internal set; }
        public string ClassName { get; internal set; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Face = 4 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        private readonly Document _document;
        private List<ElementId> _selected = new List<ElementId>();

        internal Selection(Document document)
        {
            _document = document;
        }

        /// <summary>
        /// Stand-in only: the picks that the user will make, in order.
        /// </summary>
        public Queue<Reference> Picks { get; } = new Queue<Reference>();

        /// <summary>
        /// Takes the next queued pick that the filter allows; with none left the user has pressed
        /// Escape.
        /// </summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            while (Picks.Count > 0)
            {
                var reference = Picks.Dequeue();
                // The filter always gets a null position here; Revit passes the picked point.
                if (selectionFilter.AllowElement(_document.GetElement(reference.ElementId))
                    && selectionFilter.AllowReference(reference, null))
                    return reference;
            }
            throw new Exceptions.OperationCanceledException();
        }

        public ICollection<ElementId> GetElementIds() => _selected.ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            _selected = elementIds.ToList();
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    /// <summary>
    /// Thrown when the user cancels a pick with Escape.
    /// </summary>
    public class OperationCanceledException : Exception
    {
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
        }
    }
}
