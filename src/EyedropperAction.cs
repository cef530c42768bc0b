namespace MaterialEyedropper
{
    /// <summary>
    /// Eyedropper action types defining which command to execute.
    /// </summary>
    public enum EyedropperAction
    {
        /// <summary>
        /// Members take implicit values from zero, in declaration order.
        /// </summary>
        PaintFace,
        RemovePaint,
        OpenMaterialEditor,
        SelectAllWithMaterial,
        LoadMaterials,
        ApplyMaterial,
        GetQuantities
    }
}
