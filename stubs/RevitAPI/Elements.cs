// Stand-in for Revit's RevitAPI.dll (Autodesk.Revit.DB), which no registry serves: elements carry
// what their creator gives them. See the README.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Element
    {
        public ElementId Id { get; internal set; }
        internal Document Document { get; set; }
        public string Name { get; set; }
        public Category Category { get; set; }
        public ParameterSet Parameters { get; }

        /// <summary>
        /// Stand-in only: the element's type, which GetTypeId returns.
        /// </summary>
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Stand-in only: the geometry that get_Geometry returns, the same objects at every call.
        /// </summary>
        public List<GeometryObject> GeometryObjects { get; } = new List<GeometryObject>();

        public Element()
        {
            Parameters = new ParameterSet(this);
        }

        public ElementId GetTypeId() => TypeId;

        /// <summary>
        /// Options are ignored in this stub; in Revit they choose the detail level and which
        /// geometry comes back.
        /// </summary>
        public GeometryElement get_Geometry(Options options) =>
            GeometryObjects.Count == 0 ? null : new GeometryElement(GeometryObjects);

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            Parameters.FirstOrDefault(p => p.BuiltInParameter == parameterId);

        public GeometryObject GetGeometryObjectFromReference(Reference reference) =>
            reference.ElementId == Id ? reference.Face : null;
    }

    public class ElementType : Element
    {
    }

    /// <summary>
    /// A type whose layers carry materials. GetCompoundStructure hands out a copy, so a change
    /// takes effect only through SetCompoundStructure, inside a transaction.
    /// </summary>
    public class HostObjAttributes : ElementType
    {
        private CompoundStructure _structure;

        public CompoundStructure GetCompoundStructure() => _structure?.Copy();

        public void SetCompoundStructure(CompoundStructure structure)
        {
            Document.RequireTransaction();
            _structure = structure.Copy();
        }
    }

    public class WallType : HostObjAttributes
    {
    }

    public class FloorType : HostObjAttributes
    {
    }

    public class RoofType : HostObjAttributes
    {
    }

    public class CeilingType : HostObjAttributes
    {
    }

    public class CompoundStructure
    {
        private readonly List<CompoundStructureLayer> _layers;

        private CompoundStructure(IEnumerable<CompoundStructureLayer> layers)
        {
            // Only each layer's material id is copied here; Revit's layers also carry width and
            // function.
            _layers = layers.Select(l => new CompoundStructureLayer { MaterialId = l.MaterialId }).ToList();
        }

        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) =>
            new CompoundStructure(layers);

        internal CompoundStructure Copy() => new CompoundStructure(_layers);

        public IList<CompoundStructureLayer> GetLayers() => Copy()._layers;

        public void SetMaterialId(int layerIdx, ElementId materialId)
        {
            _layers[layerIdx].MaterialId = materialId;
        }
    }

    public class CompoundStructureLayer
    {
        public ElementId MaterialId { get; set; }
    }

    public class Material : Element
    {
        public Color Color { get; set; } = new Color();
        public int Transparency { get; set; }
    }

    public class Phase : Element
    {
    }

    public class Category
    {
        public Category(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class Color
    {
        /// <summary>
        /// An invalid colour, as a material without one has.
        /// </summary>
        internal Color()
        {
        }

        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
            IsValid = true;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid { get; }
    }

    public enum StorageType { ElementId = 4 }

    public enum BuiltInParameter { INVALID = -1, PHASE_CREATED = -1012101 }

    /// <summary>
    /// A parameter that holds an element id, such as a material or a phase.
    /// </summary>
    public class Parameter
    {
        private ElementId _value;

        public Parameter(string name, ElementId value, BuiltInParameter builtInParameter = BuiltInParameter.INVALID)
        {
            Definition = new Definition { Name = name };
            _value = value;
            BuiltInParameter = builtInParameter;
        }

        internal Element Element { get; set; }
        internal BuiltInParameter BuiltInParameter { get; }

        public Definition Definition { get; }
        public StorageType StorageType => StorageType.ElementId;
        public bool IsReadOnly { get; set; }

        public ElementId AsElementId() => _value;

        public bool Set(ElementId value)
        {
            // This stub ignores IsReadOnly and always returns true; Revit throws on setting a
            // read-only parameter.
            Element.Document.RequireTransaction();
            _value = value;
            return true;
        }
    }

    public class Definition
    {
        public string Name { get; internal set; }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly Element _owner;
        private readonly List<Parameter> _parameters = new List<Parameter>();

        internal ParameterSet(Element owner)
        {
            _owner = owner;
        }

        public bool Insert(Parameter item)
        {
            item.Element = _owner;
            _parameters.Add(item);
            return true;
        }

        public IEnumerator<Parameter> GetEnumerator() => _parameters.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
