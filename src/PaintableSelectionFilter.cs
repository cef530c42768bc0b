using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace MaterialEyedropper
{
    /// <summary>
    /// Selection filter that only allows selection of faces that can be painted
    /// </summary>
    public class PaintableSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Every element passes here, so AllowReference makes the actual decision.
        /// </summary>
        public bool AllowElement(Element elem)
        {
            // Allow all categories - we'll check reference type in AllowReference
            return true;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            // Only allow non-linked elements (same document)
            if (reference.LinkedElementId != ElementId.InvalidElementId)
                return false;

            // Only allow face references (for walls, floors, roofs, etc.)
            if (reference.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_SURFACE)
                return true;

            return false;
        }
    }
}
