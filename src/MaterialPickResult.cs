/*
 * Builds a description of the material on one picked face: the host element's id, category and
 * name, the material's id, name, color and transparency, and whether the face was painted.
 * FromReference resolves the element and face from the Reference and prefers a painted material
 * over the face's own material. For unpainted faces it then calls FindMaterialParameter to record
 * which instance or type parameter holds that material. An unreadable face or a missing material
 * is reported through placeholder MaterialName text.
 */
using Autodesk.Revit.DB;

namespace MaterialEyedropper
{
    public class MaterialPickResult
    {
        public ElementId MaterialId { get; set; }
        public string MaterialName { get; set; }
        public Color MaterialColor { get; set; }
        public int? Transparency { get; set; }
        public bool IsPainted { get; set; }
        public ElementId HostElementId { get; set; }
        public string HostCategory { get; set; }
        public string HostTypeName { get; set; }

        public Reference PickedReference { get; set; }
        public Face PickedFace { get; set; }

        // For the editor - which parameter holds the material
        public string MaterialParameterName { get; set; }
        public bool IsTypeParameter { get; set; }
        public ElementId TypeElementId { get; set; }

        public static MaterialPickResult FromReference(Document doc, Reference pickedRef)
        {
            var result = new MaterialPickResult();
            result.PickedReference = pickedRef;

            var element = doc.GetElement(pickedRef.ElementId);
            result.HostElementId = element.Id;
            // A null Category becomes "Unknown" and a null name becomes an empty string.
            result.HostCategory = element.Category?.Name ?? "Unknown";
            result.HostTypeName = element.Name ?? "";

            var face = element.GetGeometryObjectFromReference(pickedRef) as Face;
            result.PickedFace = face;

            // When the reference does not resolve to a Face, the result carries an invalid id,
            // IsPainted false and no parameter information.
            if (face == null)
            {
                result.MaterialId = ElementId.InvalidElementId;
                result.MaterialName = "Could not read face";
                return result;
            }

            ElementId matId = ElementId.InvalidElementId;
            bool isPainted = false;

            // The painted material is checked first; if GetPaintedMaterial still returns an
            // invalid id, the face's MaterialElementId is used and IsPainted stays false.
            if (doc.IsPainted(element.Id, face))
            {
                var painted = doc.GetPaintedMaterial(element.Id, face);
                if (painted != ElementId.InvalidElementId)
                {
                    matId = painted;
                    isPainted = true;
                }
            }
            if (matId == ElementId.InvalidElementId)
                matId = face.MaterialElementId;

            result.MaterialId = matId;
            result.IsPainted = isPainted;

            if (matId == ElementId.InvalidElementId)
            {
                result.MaterialName = "No material assigned";
            }
            else
            {
                var mat = doc.GetElement(matId) as Autodesk.Revit.DB.Material;
                if (mat == null)
                {
                    result.MaterialName = "No material assigned";
                }
                else
                {
                    result.MaterialName = mat.Name;
                    // MaterialColor is left null for an invalid color, which the editor checks
                    // before drawing its swatch.
                    if (mat.Color.IsValid)
                        result.MaterialColor = mat.Color;
                    result.Transparency = mat.Transparency;
                }
            }

            // Painted faces skip the search, because their material comes from paint, not from a
            // parameter.
            if (!isPainted && matId != ElementId.InvalidElementId)
                FindMaterialParameter(doc, element, matId, result);

            return result;
        }

        // Checks every material parameter on instance and type
        // so we know exactly what to replace in the editor
        private static void FindMaterialParameter(Document doc, Element elem,
            ElementId materialId, MaterialPickResult result)
        {
            // Instance parameters are searched before type parameters, and the first ElementId
            // parameter naming the material wins; if none matches, MaterialParameterName stays
            // null.
            foreach (Parameter param in elem.Parameters)
            {
                if (param.StorageType != StorageType.ElementId) continue;
                if (param.AsElementId() != materialId) continue;

                // An id that does not resolve to a Material records nothing, so the case reported
                // as "No material assigned" gets no parameter name.
                if (!(doc.GetElement(param.AsElementId()) is Autodesk.Revit.DB.Material)) continue;

                result.MaterialParameterName = param.Definition.Name;
                result.IsTypeParameter = false;
                return;
            }

            var typeId = elem.GetTypeId();
            if (typeId != ElementId.InvalidElementId)
            {
                var typeElem = doc.GetElement(typeId);
                // TypeElementId is set whenever the element has a type, even if no type parameter
                // ends up matching.
                result.TypeElementId = typeId;

                foreach (Parameter param in typeElem.Parameters)
                {
                    if (param.StorageType != StorageType.ElementId) continue;
                    if (param.AsElementId() != materialId) continue;

                    if (!(doc.GetElement(param.AsElementId()) is Autodesk.Revit.DB.Material)) continue;

                    result.MaterialParameterName = param.Definition.Name;
                    // IsTypeParameter true means the parameter belongs to the type element named
                    // by TypeElementId, not to the picked instance.
                    result.IsTypeParameter = true;
                    return;
                }
            }
        }
    }
}
