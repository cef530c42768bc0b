/*
 * Runs Revit model operations on demand: painting a picked face, removing paint, opening the
 * Material Browser, selecting or counting everything that uses a material, listing all materials,
 * and replacing one material with another across the model. A caller sets RequestedAction and the
 * input properties (CurrentResult, NewMaterialId, NewMaterialName, PaintModeActive), then raises
 * App.ExternalEvent, and Revit calls Execute, which dispatches to one private method. Results go
 * back only through the callback properties, chiefly OnStatusUpdate. The geometry helpers share
 * one recursive walk over solids and nested GeometryInstance geometry, and they check each face
 * for paint and for its own material. In paint mode the handler raises its own event again after
 * each face, which keeps a pick loop running until Escape or an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Automation;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace MaterialEyedropper
{
    /// <summary>
    /// External event handler for procedural actions (paint face, remove paint).
    /// The eyedropper picking itself happens in the modeless window via PickObject
    /// to support indefinite pick looping.
    /// </summary>
    public class EyedropperEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Chooses the branch Execute runs. It is never reset after a run, so raising the event
        /// again repeats the same action. A value with no matching case does nothing.
        /// </summary>
        public EyedropperAction RequestedAction { get; set; }
        /// <summary>
        /// Holds the picked material and face. Every action except LoadMaterials reads it:
        /// MaterialId and MaterialName for painting, selecting, counting and replacing, and
        /// IsPainted, HostElementId and PickedFace for removing paint.
        /// </summary>
        public MaterialPickResult CurrentResult { get; set; }
        /// <summary>
        /// While true, each paint re-raises the event. The handler clears it on Escape or when a
        /// paint fails.
        /// </summary>
        public bool PaintModeActive { get; set; }

        /// <summary>Replacement material for material replacement</summary>
        public ElementId NewMaterialId { get; set; }
        /// <summary>
        /// Used only in the confirmation text, the transaction name and the status message. The
        /// material that actually gets written is NewMaterialId.
        /// </summary>
        public string NewMaterialName { get; set; }

        /// <summary>Callback when paint mode should end (user pressed Escape)</summary>
        public Action OnPaintModeEnded { get; set; }

        /// <summary>Callback to report how many elements were selected</summary>
        public Action<int> OnSelectAllCompleted { get; set; }

        /// <summary>Callback for status messages</summary>
        public Action<string> OnStatusUpdate { get; set; }

        /// <summary>Callback for loaded materials</summary>
        public Action<List<MaterialItem>> OnMaterialsLoaded { get; set; }

        /// <summary>Callback for quantities takeoff results</summary>
        public Action<List<QuantityItem>> OnQuantitiesCompleted { get; set; }

        /// <summary>
        /// Returns the fixed name that the IExternalEventHandler interface requires.
        /// </summary>
        public string GetName() => "MaterialEyedropperHandler";

        /// <summary>
        /// Revit calls this when the external event is raised, in a context where the document may
        /// be modified. An exception thrown by any branch stops here and becomes an "Error: ..."
        /// status message, so it never reaches Revit.
        /// </summary>
        public void Execute(UIApplication uiApp)
        {
            try
            {
                switch (RequestedAction)
                {
                    case EyedropperAction.PaintFace:
                        ExecutePaintFace(uiApp);
                        break;
                    case EyedropperAction.RemovePaint:
                        ExecuteRemovePaint(uiApp);
                        break;
                    case EyedropperAction.OpenMaterialEditor:
                        ExecuteOpenMaterialEditor(uiApp);
                        break;
                    case EyedropperAction.SelectAllWithMaterial:
                        ExecuteSelectAll(uiApp);
                        break;
                    case EyedropperAction.LoadMaterials:
                        ExecuteLoadMaterials(uiApp);
                        break;
                    case EyedropperAction.ApplyMaterial:
                        ExecuteApplyMaterial(uiApp);
                        break;
                    case EyedropperAction.GetQuantities:
                        ExecuteGetQuantities(uiApp);
                        break;
                }
            }
            catch (Exception ex)
            {
                // ExecutePaintFace rethrows its failures after ending paint mode, so they are
                // reported here as well.
                OnStatusUpdate?.Invoke("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Requires a valid material in CurrentResult. PickObject blocks until the user picks a
        /// face that passes PaintableSelectionFilter or cancels. The face is then painted in its
        /// own transaction, because Document.Paint needs an open transaction, and the event is
        /// raised again while paint mode is on.
        /// </summary>
        private void ExecutePaintFace(UIApplication uiApp)
        {
            var uidoc = uiApp.ActiveUIDocument;
            if (uidoc == null) return;

            // With no material to paint, the method returns without a message and without raising
            // the event again, so any running loop stops here.
            if (CurrentResult == null || CurrentResult.MaterialId == ElementId.InvalidElementId)
                return;

            try
            {
                var reference = uidoc.Selection.PickObject(
                    ObjectType.Face,
                    new PaintableSelectionFilter(),
                    $"Select a face to paint with {CurrentResult.MaterialName}");

                var element = uidoc.Document.GetElement(reference.ElementId);
                // If the referenced geometry is not a Face, the cast gives null and nothing is
                // painted, but the loop below still continues.
                var face = element.GetGeometryObjectFromReference(reference) as Face;

                if (face != null)
                {
                    // Each face is painted in a separate transaction, so each one is a separate
                    // undo step.
                    using (Transaction trans = new Transaction(uidoc.Document, "Paint Material"))
                    {
                        trans.Start();
                        uidoc.Document.Paint(element.Id, face, CurrentResult.MaterialId);
                        trans.Commit();
                    }
                    OnStatusUpdate?.Invoke($"Painted face with {CurrentResult.MaterialName}");
                }

                // Re-raise the event to continue the pick loop
                if (PaintModeActive)
                {
                    // RequestedAction is never reset, so raising the event again runs PaintFace
                    // once more and shows a fresh face prompt. The loop stops only when Escape
                    // throws OperationCanceledException below, when a paint fails, or when the
                    // window changes RequestedAction or PaintModeActive before the event runs.
                    App.ExternalEvent.Raise();
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // User pressed Escape - notify window to exit paint mode
                PaintModeActive = false;
                // This callback runs synchronously inside Execute, after PaintModeActive has
                // already been cleared.
                OnPaintModeEnded?.Invoke();
            }
            catch (Exception)
            {
                // A failed paint also ends paint mode; Execute reports the error.
                PaintModeActive = false;
                OnPaintModeEnded?.Invoke();
                throw;
            }
        }

        /// <summary>
        /// PostCommand only queues the Material Browser command, and the command runs after this
        /// handler returns. The browser therefore cannot exist yet when this method runs, which is
        /// why its search box is filled from a background task that polls for it.
        /// </summary>
        private void ExecuteOpenMaterialEditor(UIApplication uiApp)
        {
            try
            {
                // Capture state before posting (ExternalEvent context is temporary)
                string materialName = CurrentResult?.MaterialName;

                // Try to activate the Material Browser if it's already docked/open
                RevitCommandId materialBrowserCmd = RevitCommandId.LookupPostableCommandId(PostableCommand.MaterialBrowser);
                // LookupPostableCommandId turns the PostableCommand value into the id that
                // PostCommand expects.
                uiApp.PostCommand(materialBrowserCmd);

                // After the browser opens, try to type the material name in its search box.
                // We run this async so we don't block the Execute method.
                if (!string.IsNullOrEmpty(materialName))
                {
                    // The task runs on the thread pool and is not awaited. It uses the local
                    // materialName, so later changes to CurrentResult do not affect it. Attempts
                    // run every 500 ms, 20 times, which gives about 10 seconds, and the loop stops
                    // at the first success.
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        // Retry for up to 10 seconds while the browser initializes
                        for (int attempt = 0; attempt < 20; attempt++)
                        {
                            // The delay comes before each attempt, so the first search happens
                            // about 500 ms after the command is posted.
                            await System.Threading.Tasks.Task.Delay(500);

                            // SearchMaterialBrowser returns false rather than throwing, so a
                            // window that is not ready yet just leads to another attempt.
                            if (SearchMaterialBrowser(materialName))
                                return;
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // This only catches failures in looking up or posting the command. Nothing that
                // happens in the background task reaches this handler.
                OnStatusUpdate?.Invoke("Could not open Material Browser: " + ex.Message);
            }
        }

        /// <summary>
        /// Find the Material Browser window and its search box via UI Automation,
        /// then type the material name into it.
        /// </summary>
        private static bool SearchMaterialBrowser(string materialName)
        {
            // Uses UI Automation from outside the Revit API. The method takes the first top-level
            // window whose name contains "Material Browser", ignoring case, and sets the value of
            // its first Edit descendant that accepts a ValuePattern. Any failure gives false, so
            // the caller can retry.
            try
            {
                // Find the Material Browser window by its title
                AutomationElement root = AutomationElement.RootElement;
                AutomationElement mbWindow = null;

                // Enumerate all top-level windows and find ones that look like Material Browser
                AutomationElementCollection windows = root.FindAll(
                    TreeScope.Children, System.Windows.Automation.Condition.TrueCondition);

                foreach (AutomationElement win in windows)
                {
                    try
                    {
                        // Reading Current can throw if the window closes during the scan. The
                        // empty catch skips that window.
                        var info = win.Current;
                        string winName = info.Name ?? "";

                        // Match "Material Browser", "Material Browser - Project Materials", etc.
                        if (winName.IndexOf("Material Browser", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // The first matching window wins, even if several are open.
                            mbWindow = win;
                            break;
                        }
                    }
                    catch { }
                }

                // The browser has not appeared yet. Returning false makes the polling loop try
                // again.
                if (mbWindow == null)
                    return false;

                // Find all edit controls within the Material Browser window
                AutomationElementCollection editControls = mbWindow.FindAll(
                    TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));

                // The search box is typically the first Edit control in the browser
                // (below the title bar/menu area). Try them all if needed.
                foreach (AutomationElement editCtrl in editControls)
                {
                    try
                    {
                        // Edit controls without a ValuePattern are skipped. A SetValue that
                        // throws, for example on a read-only box, falls to the empty catch and the
                        // next control is tried. The method returns true after the first
                        // successful SetValue, whichever box that is.
                        if (editCtrl.TryGetCurrentPattern(ValuePattern.Pattern, out object pattern))
                        {
                            var valuePattern = (ValuePattern)pattern;
                            valuePattern.SetValue(materialName);

                            return true;
                        }
                    }
                    catch { }
                }

                return false;
            }
            catch
            {
                // Failures in the window or control search itself also give false instead of
                // propagating into the background task.
                return false;
            }
        }

        /// <summary>
        /// Acts only when the picked face is painted. It reuses HostElementId and PickedFace as
        /// captured at pick time, asks for modal confirmation, and removes the paint in one
        /// transaction. Answering No does nothing and shows no status.
        /// </summary>
        private void ExecuteRemovePaint(UIApplication uiApp)
        {
            var uidoc = uiApp.ActiveUIDocument;
            if (uidoc == null) return;

            if (CurrentResult == null || !CurrentResult.IsPainted) return;

            var doc = uidoc.Document;
            // The host element is looked up again by id, and its Id is what RemovePaint receives.
            var element = doc.GetElement(CurrentResult.HostElementId);
            var result = System.Windows.MessageBox.Show(
                "Remove paint from this face?",
                "Remove Paint",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                using (Transaction trans = new Transaction(doc, "Remove Paint"))
                {
                    trans.Start();
                    doc.RemovePaint(element.Id, CurrentResult.PickedFace);
                    trans.Commit();
                }
                OnStatusUpdate?.Invoke("Paint removed");
            }
        }

        /// <summary>
        /// Scans every non-type element in the document, including non-visible geometry at Fine
        /// detail, and selects each one where CheckGeometryForMaterial finds the material as paint
        /// or as a face's own material. The collector is not limited to a view or a phase, which is
        /// what the status message means by "across all phases".
        /// </summary>
        private void ExecuteSelectAll(UIApplication uiApp)
        {
            var uidoc = uiApp.ActiveUIDocument;
            if (uidoc == null) return;

            if (CurrentResult == null || CurrentResult.MaterialId == ElementId.InvalidElementId) return;

            var doc = uidoc.Document;
            var matchingIds = new List<ElementId>();

            var collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();

            foreach (var elem in collector)
            {
                // The options are rebuilt for each element. IncludeNonVisibleObjects lets faces
                // that are not currently visible count too.
                Options opt = new Options
                {
                    DetailLevel = ViewDetailLevel.Fine,
                    IncludeNonVisibleObjects = true
                };

                GeometryElement geomElem = null;
                try
                {
                    // An element whose geometry cannot be read is skipped, so it does not stop the
                    // scan.
                    geomElem = elem.get_Geometry(opt);
                }
                catch { continue; }

                if (geomElem != null && CheckGeometryForMaterial(doc, elem, geomElem, CurrentResult.MaterialId))
                {
                    matchingIds.Add(elem.Id);
                }
            }

            // Selection is per-document; the handler has the UIDocument context
            uidoc.Selection.SetElementIds(matchingIds);
            // The new selection replaces the old one. The count is reported only as text, for
            // example "1 element" for one and "0 elements" for none.
            int count = matchingIds.Count;
            OnStatusUpdate?.Invoke($"Selected {count} element{(count == 1 ? "" : "s")} across all phases");
        }

        /// <summary>
        /// Collects every Material in the active document into a MaterialItem with a name, an id
        /// and a frozen brush, then passes the list to OnMaterialsLoaded. Freezing a WPF brush
        /// makes it read-only and usable from any thread.
        /// </summary>
        private void ExecuteLoadMaterials(UIApplication uiApp)
        {
            var uidoc = uiApp.ActiveUIDocument;
            if (uidoc == null) return;

            var collector = new FilteredElementCollector(uidoc.Document)
                .OfClass(typeof(Autodesk.Revit.DB.Material));

            var materials = new List<MaterialItem>();
            foreach (Autodesk.Revit.DB.Material m in collector)
            {
                var item = new MaterialItem
                {
                    Name = m.Name,
                    Id = m.Id
                };

                // A material whose color is not valid gets a transparent brush, so every item has
                // a brush.
                if (m.Color.IsValid)
                {
                    item.ColorBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(
                            m.Color.Red, m.Color.Green, m.Color.Blue));
                    item.ColorBrush.Freeze();
                }
                else
                {
                    item.ColorBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Colors.Transparent);
                    item.ColorBrush.Freeze();
                }

                materials.Add(item);
            }

            // Sort by name
            materials = materials.OrderBy(m => m.Name).ToList();

            // The list passed on is sorted by name with the default string comparer.
            OnMaterialsLoaded?.Invoke(materials);
        }

        /// <summary>
        /// Works in two passes over four sources: compound layers of wall, floor, roof and ceiling
        /// types, painted faces, writable ElementId parameters on types, and the same parameters on
        /// instances. The first pass counts matches for the confirmation dialog. The second pass
        /// replaces CurrentResult.MaterialId with NewMaterialId in one transaction.
        /// </summary>
        private void ExecuteApplyMaterial(UIApplication uiApp)
        {
            var uidoc = uiApp.ActiveUIDocument;
            if (uidoc == null) return;

            if (CurrentResult == null || NewMaterialId == ElementId.InvalidElementId) return;

            var doc = uidoc.Document;
            // This is the material being replaced, the one captured at pick time.
            var targetMaterialId = CurrentResult.MaterialId;

            // The pre-counts count elements or types, each at most once. totalReplaced counts
            // differently: once per compound type, once per painted element, but once per
            // parameter. For example, a type with two matching parameters gives countTypes 1 but
            // adds 2 to totalReplaced.
            int countElements = 0;
            int countTypes = 0;
            int countParams = 0;
            int countCompound = 0;

            // Pre-count: visible model elements (paint walk)
            var allElements = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .ToList();

            // allElements is built into a list once and reused by the painted-face count, the
            // instance-parameter count and both replacement loops.
            foreach (var elem in allElements)
            {
                Options opt = new Options
                {
                    DetailLevel = ViewDetailLevel.Fine,
                    IncludeNonVisibleObjects = true
                };

                GeometryElement geomElem = null;
                try
                {
                    geomElem = elem.get_Geometry(opt);
                }
                catch { continue; }

                if (geomElem != null && HasPaintedFacesWithMaterial(doc, elem, geomElem, targetMaterialId))
                {
                    countElements++;
                }
            }

            // Pre-count: hosted types with compound structure layers
            var typeElements = new FilteredElementCollector(doc)
                .WhereElementIsElementType()
                .ToList();

            // compoundTypes is kept so the replacement pass can reuse it and the parameter passes
            // can skip these types.
            var compoundTypes = new List<Element>();
            foreach (var typeElem in typeElements)
            {
                var cs = GetCompoundStructure(typeElem);
                if (cs == null) continue;
                foreach (var layer in cs.GetLayers())
                {
                    // The break stops at the first matching layer, so a type with several such
                    // layers counts once.
                    if (layer.MaterialId == targetMaterialId)
                    {
                        compoundTypes.Add(typeElem);
                        countCompound++;
                        break;
                    }
                }
            }

            // Pre-count: element types with material parameters
            var typesWithMaterialParams = new HashSet<ElementId>(
                compoundTypes.Select(t => t.Id));

            // The set holds the ids of the compound types found above. Those types are skipped
            // here and in the replacement pass, and are handled only through their layers.
            foreach (var typeElem in typeElements)
            {
                if (typesWithMaterialParams.Contains(typeElem.Id)) continue; // already counted
                foreach (Parameter param in typeElem.Parameters)
                {
                    // Only writable parameters that store an ElementId are considered. The cast to
                    // Material filters out ids that point to anything other than a material,
                    // including InvalidElementId.
                    if (param.StorageType != StorageType.ElementId) continue;
                    if (param.IsReadOnly) continue;
                    var material = doc.GetElement(param.AsElementId()) as Autodesk.Revit.DB.Material;
                    if (material != null && material.Id == targetMaterialId)
                    {
                        countTypes++;
                        break;
                    }
                }
            }

            // Pre-count: instances with writable material params
            foreach (var elem in allElements)
            {
                foreach (Parameter param in elem.Parameters)
                {
                    if (param.StorageType != StorageType.ElementId) continue;
                    if (param.IsReadOnly) continue;
                    var material = doc.GetElement(param.AsElementId()) as Autodesk.Revit.DB.Material;
                    if (material != null && material.Id == targetMaterialId)
                    {
                        countParams++;
                        break;
                    }
                }
            }

            // When nothing matches, only a status message is shown, with no dialog and no
            // transaction.
            if (countElements == 0 && countTypes == 0 && countParams == 0 && countCompound == 0)
            {
                OnStatusUpdate?.Invoke("No replaceable occurrences found in model.");
                return;
            }

            // Builds one dialog line for each non-zero count, with plural forms. For example,
            // countCompound 1 and countElements 3 give "1 compound type (...)" and "3 elements
            // with painted faces".
            var details = new List<string>();
            if (countCompound > 0)
                details.Add($"{countCompound} compound type{(countCompound == 1 ? "" : "s")} (walls, floors, roofs, ceilings)");
            if (countElements > 0)
                details.Add($"{countElements} element{(countElements == 1 ? "" : "s")} with painted faces");
            if (countTypes > 0)
                details.Add($"{countTypes} type{(countTypes == 1 ? "" : "s")} with material parameters");
            if (countParams > 0)
                details.Add($"{countParams} instance{(countParams == 1 ? "" : "s")} with material parameters");

            var result = System.Windows.MessageBox.Show(
                $"Replace \"{CurrentResult.MaterialName}\" with \"{NewMaterialName}\" across the entire model?\n\n" +
                string.Join("\n", details) +
                "\n\nCompound layers swap in-place. Paint stays as paint.",
                "Replace Material",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            // Any answer other than Yes returns before a transaction starts, so the model is left
            // unchanged.
            if (result != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }

            // Execute all replacements in a single undo block
            int totalReplaced = 0;

            // Replace in compound structures (walls/floors/roofs/ceilings survive this)
            using (Transaction trans = new Transaction(doc, $"Replace Material — {CurrentResult.MaterialName} → {NewMaterialName}"))
            {
                // Everything from here to Commit is one transaction, so the whole replacement is
                // one undo step.
                trans.Start();

                foreach (var typeElem in compoundTypes)
                {
                    // The compound structure is fetched again and edited here. The changes take
                    // effect only when written back below with SetCompoundStructure.
                    var cs = GetCompoundStructure(typeElem);
                    if (cs == null) continue;

                    bool changed = false;
                    var layers = cs.GetLayers();
                    // Every layer with the old material is changed, not just the first.
                    for (int i = 0; i < layers.Count; i++)
                    {
                        if (layers[i].MaterialId == targetMaterialId)
                        {
                            cs.SetMaterialId(i, NewMaterialId);
                            changed = true;
                        }
                    }

                    if (changed)
                    {
                        SetCompoundStructure(typeElem, cs);
                        // A type counts once here, however many of its layers changed.
                        totalReplaced++;
                    }
                }

                // Repaint painted faces
                foreach (var elem in allElements)
                {
                    // Geometry is read again inside the transaction, after the compound structures
                    // have changed.
                    Options opt = new Options
                    {
                        DetailLevel = ViewDetailLevel.Fine,
                        IncludeNonVisibleObjects = true
                    };

                    GeometryElement geomElem = null;
                    try
                    {
                        geomElem = elem.get_Geometry(opt);
                    }
                    catch { continue; }

                    // An element adds one to the total however many of its faces were repainted.
                    if (geomElem != null && RepaintFacesWithMaterial(doc, elem, geomElem, targetMaterialId, NewMaterialId))
                    {
                        totalReplaced++;
                    }
                }

                // Replace on element types
                foreach (var typeElem in typeElements)
                {
                    // Compound types were already handled through their layers, so their
                    // parameters are left alone.
                    if (typesWithMaterialParams.Contains(typeElem.Id)) continue; // already replaced via compound
                    foreach (Parameter param in typeElem.Parameters)
                    {
                        if (param.StorageType != StorageType.ElementId) continue;
                        if (param.IsReadOnly) continue;
                        var material = doc.GetElement(param.AsElementId()) as Autodesk.Revit.DB.Material;
                        if (material != null && material.Id == targetMaterialId)
                        {
                            // Unlike the pre-count, this loop has no break, so every matching
                            // parameter on the type is set and counted.
                            param.Set(NewMaterialId);
                            totalReplaced++;
                        }
                    }
                }

                // Replace on instances
                foreach (var elem in allElements)
                {
                    foreach (Parameter param in elem.Parameters)
                    {
                        if (param.StorageType != StorageType.ElementId) continue;
                        if (param.IsReadOnly) continue;
                        var material = doc.GetElement(param.AsElementId()) as Autodesk.Revit.DB.Material;
                        if (material != null && material.Id == targetMaterialId)
                        {
                            // Instances are not filtered against compound types, so an instance of
                            // one of those types can still have its own parameters replaced.
                            param.Set(NewMaterialId);
                            totalReplaced++;
                        }
                    }
                }

                // Nothing is saved to the model until this commit. An exception before it
                // propagates to Execute's catch without committing.
                trans.Commit();
            }

            // The total mixes types, elements and parameters, so it can differ from the sum of the
            // dialog counts.
            OnStatusUpdate?.Invoke($"Replaced {totalReplaced} occurrence{(totalReplaced == 1 ? "" : "s")} with {NewMaterialName}");
        }

        /// <summary>
        /// Get the compound structure from a Wall, Floor, Roof, or Ceiling type.
        /// Returns null for other element types.
        /// </summary>
        private static CompoundStructure GetCompoundStructure(Element typeElem)
        {
            // Only these four type classes have compound structures here. For any other element,
            // null makes the callers skip it.
            if (typeElem is WallType wt) return wt.GetCompoundStructure();
            if (typeElem is FloorType ft) return ft.GetCompoundStructure();
            if (typeElem is RoofType rt) return rt.GetCompoundStructure();
            if (typeElem is CeilingType ct) return ct.GetCompoundStructure();
            return null;
        }

        /// <summary>
        /// Set the compound structure on a Wall, Floor, Roof, or Ceiling type.
        /// </summary>
        private static void SetCompoundStructure(Element typeElem, CompoundStructure cs)
        {
            // Mirrors GetCompoundStructure. Other element types are silently ignored.
            if (typeElem is WallType wt) wt.SetCompoundStructure(cs);
            else if (typeElem is FloorType ft) ft.SetCompoundStructure(cs);
            else if (typeElem is RoofType rt) rt.SetCompoundStructure(cs);
            else if (typeElem is CeilingType ct) ct.SetCompoundStructure(cs);
        }

        /// <summary>
        /// Check if element has painted faces using a specific material.
        /// </summary>
        private bool HasPaintedFacesWithMaterial(Document doc, Element elem, GeometryElement geomElem, ElementId targetMaterialId)
        {
            // Returns at the first face painted with the target material. A face's own, unpainted
            // material is not considered. Paint is looked up by the host element id even for faces
            // inside nested instance geometry.
            foreach (var geomObj in geomElem)
            {
                var solid = geomObj as Solid;
                // Non-solid objects and solids with no faces are skipped.
                if (solid != null && solid.Faces.Size > 0)
                {
                    foreach (Face face in solid.Faces)
                    {
                        if (doc.IsPainted(elem.Id, face))
                        {
                            var paintedMaterialId = doc.GetPaintedMaterial(elem.Id, face);
                            if (paintedMaterialId == targetMaterialId)
                            {
                                return true;
                            }
                        }
                    }
                }

                // Nested instance geometry is searched recursively with the same rule.
                var instance = geomObj as GeometryInstance;
                if (instance != null)
                {
                    var instanceGeom = instance.GetInstanceGeometry();
                    if (instanceGeom != null && HasPaintedFacesWithMaterial(doc, elem, instanceGeom, targetMaterialId))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Repaint faces that have a specific material with a new material.
        /// </summary>
        private bool RepaintFacesWithMaterial(Document doc, Element elem, GeometryElement geomElem,
            ElementId oldMaterialId, ElementId newMaterialId)
        {
            // Unlike the Has... check, this does not stop at the first match. It repaints every
            // matching face, including those in nested instances, and reports whether any changed.
            // The caller must already have a transaction open.
            bool repainted = false;

            foreach (var geomObj in geomElem)
            {
                var solid = geomObj as Solid;
                if (solid != null && solid.Faces.Size > 0)
                {
                    foreach (Face face in solid.Faces)
                    {
                        if (doc.IsPainted(elem.Id, face))
                        {
                            var paintedMaterialId = doc.GetPaintedMaterial(elem.Id, face);
                            if (paintedMaterialId == oldMaterialId)
                            {
                                // Painting over a painted face replaces the painted material on
                                // that face.
                                doc.Paint(elem.Id, face, newMaterialId);
                                repainted = true;
                            }
                        }
                    }
                }

                var instance = geomObj as GeometryInstance;
                if (instance != null)
                {
                    var instanceGeom = instance.GetInstanceGeometry();
                    if (instanceGeom != null && RepaintFacesWithMaterial(doc, elem, instanceGeom, oldMaterialId, newMaterialId))
                    {
                        repainted = true;
                    }
                }
            }

            return repainted;
        }

        /// <summary>
        /// Groups the target material's face area by category, by source (painted or native) and by
        /// creation phase across all non-type elements. It sends the rows to OnQuantitiesCompleted,
        /// largest area first. Unlike the other scans, it reads geometry with default Options.
        /// </summary>
        private void ExecuteGetQuantities(UIApplication uiApp)
        {
            var uidoc = uiApp.ActiveUIDocument;
            if (uidoc == null) return;

            if (CurrentResult == null || CurrentResult.MaterialId == ElementId.InvalidElementId)
                return;

            var doc = uidoc.Document;
            var targetMaterialId = CurrentResult.MaterialId;

            // Maps phase ids to names once, so each element's phase is a dictionary lookup.
            var phaseLookup = new Dictionary<ElementId, string>();
            var phases = new FilteredElementCollector(doc).OfClass(typeof(Phase));
            foreach (Phase p in phases)
                phaseLookup[p.Id] = p.Name;

            var collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();

            var accumulators = new Dictionary<string, QuantityAccumulator>();

            foreach (var elem in collector)
            {
                // Default options are used here, not the Fine, non-visible settings used by Select
                // All and Replace.
                Options opt = new Options();
                GeometryElement geomElem = null;
                try
                {
                    geomElem = elem.get_Geometry(opt);
                }
                catch { continue; }

                if (geomElem == null) continue;

                // An element with no category is grouped under "Other".
                string category = elem.Category?.Name ?? "Other";
                string phase = "";
                // The phase stays an empty string when the element has no creation-phase
                // parameter, the parameter holds InvalidElementId, or the id is not a known phase.
                var phaseParam = elem.get_Parameter(BuiltInParameter.PHASE_CREATED);
                if (phaseParam != null && phaseParam.AsElementId() != ElementId.InvalidElementId)
                {
                    var phaseId = phaseParam.AsElementId();
                    if (phaseLookup.ContainsKey(phaseId))
                        phase = phaseLookup[phaseId];
                }

                // Single walk: track painted and native faces separately
                var accum = GetMaterialAreaBySource(doc, elem, geomElem, targetMaterialId);

                // The key joins category, source and phase, such as "Walls|Painted|" for a wall
                // with no phase. An element with both painted and native area is counted once in
                // each of its two rows.
                if (accum.PaintedArea > 0)
                {
                    string key = $"{category}|Painted|{phase}";
                    if (!accumulators.ContainsKey(key))
                        accumulators[key] = new QuantityAccumulator { Category = category, Source = "Painted", Phase = phase };
                    // Count is the number of elements in the row, not the number of faces.
                    accumulators[key].Count++;
                    accumulators[key].AreaSqFt += accum.PaintedArea;
                }

                if (accum.NativeArea > 0)
                {
                    string key = $"{category}|Native|{phase}";
                    if (!accumulators.ContainsKey(key))
                        accumulators[key] = new QuantityAccumulator { Category = category, Source = "Native", Phase = phase };
                    accumulators[key].Count++;
                    accumulators[key].AreaSqFt += accum.NativeArea;
                }
            }

            // Face.Area is in Revit's internal units, square feet, and the rows carry that raw
            // value as AreaRawSF.
            var results = accumulators.Values
                .OrderByDescending(a => a.AreaSqFt)
                .Select(a => new QuantityItem
                {
                    Category = a.Category,
                    Source = a.Source,
                    Count = a.Count,
                    AreaRawSF = a.AreaSqFt,
                    PhaseName = a.Phase
                })
                .ToList();

            OnQuantitiesCompleted?.Invoke(results);
            // An empty message clears the status line.
            OnStatusUpdate?.Invoke("");
        }

        /// <summary>
        /// Running totals for one category, source and phase row, before conversion into a
        /// QuantityItem.
        /// </summary>
        private class QuantityAccumulator
        {
            public string Category;
            public string Source;
            public string Phase;
            public int Count;
            public double AreaSqFt;
        }

        /// <summary>
        /// The target material's area for one element, split by whether the material comes from
        /// paint or from the face itself.
        /// </summary>
        private class MaterialAreaResult
        {
            public double PaintedArea;
            public double NativeArea;
        }

        /// <summary>
        /// A painted face adds to PaintedArea only if its paint is the target, and it never adds to
        /// NativeArea even when its own material matches. An unpainted face adds to NativeArea when
        /// its own material is the target. For example, a 10 sq ft face painted with the target
        /// plus a 5 sq ft unpainted target face give 10 painted and 5 native.
        /// </summary>
        private MaterialAreaResult GetMaterialAreaBySource(Document doc, Element elem,
            GeometryElement geomElem, ElementId targetMaterialId)
        {
            var result = new MaterialAreaResult();

            foreach (var geomObj in geomElem)
            {
                var solid = geomObj as Solid;
                if (solid != null && solid.Faces.Size > 0)
                {
                    foreach (Face face in solid.Faces)
                    {
                        if (doc.IsPainted(elem.Id, face))
                        {
                            var paintedMaterialId = doc.GetPaintedMaterial(elem.Id, face);
                            if (paintedMaterialId == targetMaterialId)
                                result.PaintedArea += face.Area;
                        }
                        else if (face.MaterialElementId == targetMaterialId)
                        {
                            result.NativeArea += face.Area;
                        }
                    }
                }

                var instance = geomObj as GeometryInstance;
                if (instance != null)
                {
                    var instanceGeom = instance.GetInstanceGeometry();
                    if (instanceGeom != null)
                    {
                        // Nested instance geometry is added into the same totals, so an element's
                        // rows include its nested geometry.
                        var nested = GetMaterialAreaBySource(doc, elem, instanceGeom, targetMaterialId);
                        result.PaintedArea += nested.PaintedArea;
                        result.NativeArea += nested.NativeArea;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true at the first face that has the target as paint or as its own material.
        /// Unlike GetMaterialAreaBySource, a painted face whose own material is the target also
        /// matches, because the check on the face's own material runs whether or not the face is
        /// painted.
        /// </summary>
        private bool CheckGeometryForMaterial(Document doc, Element elem, GeometryElement geomElem, ElementId targetMaterialId)
        {
            foreach (var geomObj in geomElem)
            {
                var solid = geomObj as Solid;
                if (solid != null && solid.Faces.Size > 0)
                {
                    foreach (Face face in solid.Faces)
                    {
                        if (doc.IsPainted(elem.Id, face))
                        {
                            var paintedMaterialId = doc.GetPaintedMaterial(elem.Id, face);
                            if (paintedMaterialId == targetMaterialId)
                            {
                                return true;
                            }
                        }
                        // This runs even for painted faces, so the face's own material can match
                        // underneath other paint.
                        if (face.MaterialElementId == targetMaterialId)
                        {
                            return true;
                        }
                    }
                }

                var instance = geomObj as GeometryInstance;
                if (instance != null)
                {
                    var instanceGeom = instance.GetInstanceGeometry();
                    if (instanceGeom != null && CheckGeometryForMaterial(doc, elem, instanceGeom, targetMaterialId))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
