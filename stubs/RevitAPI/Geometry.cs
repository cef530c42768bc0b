// Stand-in for Revit's RevitAPI.dll (Autodesk.Revit.DB), which no registry serves: geometry is
// what the element's creator gives it. See the README.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject
    {
    }

    public class GeometryElement : IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;

        public GeometryElement(IEnumerable<GeometryObject> objects)
        {
            _objects = new List<GeometryObject>(objects);
        }

        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Solid : GeometryObject
    {
        public Solid(params Face[] faces)
        {
            Faces = new FaceArray(faces);
        }

        public FaceArray Faces { get; }
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly Face[] _faces;

        internal FaceArray(Face[] faces)
        {
            _faces = faces;
        }

        public int Size => _faces.Length;

        public IEnumerator<Face> GetEnumerator() => ((IEnumerable<Face>)_faces).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Face : GeometryObject
    {
        public Face(ElementId materialElementId, double area)
        {
            MaterialElementId = materialElementId;
            Area = area;
        }

        public ElementId MaterialElementId { get; }
        public double Area { get; }
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _geometry;

        public GeometryInstance(params GeometryObject[] objects)
        {
            _geometry = new GeometryElement(objects);
        }

        /// <summary>
        /// Gives the same untransformed objects at every call; Revit places instance geometry by
        /// the instance's transform.
        /// </summary>
        public GeometryElement GetInstanceGeometry() => _geometry;
    }

    public enum ViewDetailLevel { Fine = 3 }

    public class Options
    {
        public ViewDetailLevel DetailLevel { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public enum ElementReferenceType { REFERENCE_TYPE_NONE = 0, REFERENCE_TYPE_SURFACE = 2 }

    /// <summary>
    /// Points at an element and one of its faces, at no face, or, with a linked element id, into
    /// a linked model.
    /// </summary>
    public class Reference
    {
        public Reference(Element element, Face face = null, ElementId linkedElementId = null)
        {
            ElementId = element.Id;
            Face = face;
            LinkedElementId = linkedElementId ?? ElementId.InvalidElementId;
            ElementReferenceType = face == null
                ? ElementReferenceType.REFERENCE_TYPE_NONE
                : ElementReferenceType.REFERENCE_TYPE_SURFACE;
        }

        internal Face Face { get; }

        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; }
        public ElementReferenceType ElementReferenceType { get; }
    }

    public class XYZ
    {
    }
}
