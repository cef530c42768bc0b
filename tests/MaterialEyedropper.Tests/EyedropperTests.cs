using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace MaterialEyedropper.Tests
{
    /// <summary>
    /// Each job runs as the window raises it: App.OnStartup, the request on App.Handler,
    /// App.ExternalEvent.Raise, then the host going idle. The model: two walls of one compound
    /// type, furniture whose faces sit in a nested instance, a column, three materials, two
    /// phases, and one painted face.
    /// </summary>
    public class EyedropperTests
    {
        /// <summary>
        /// xUnit creates a new instance of this class for every test, so each test starts from a
        /// fresh model and empty pick queue.
        /// </summary>
        private readonly Document _doc = new Document();
        private readonly UIApplication _uiApp;
        private readonly UIControlledApplication _revit = new UIControlledApplication();
        private readonly List<string> _statuses = new List<string>();
        private readonly Material _brick, _concrete;
        private readonly WallType _wallType;
        private readonly Element _wallA, _wallB, _furniture, _column;
        private readonly Face _brickA, _paintedA, _brickB, _bareB, _furnitureFace, _columnFace;

        public EyedropperTests()
        {
            // Brick is the material every request below uses; its colour and transparency of 20
            // are read back in the pick test.
            _brick = _doc.Add(new Material { Name = "Brick", Color = new Color(255, 128, 0), Transparency = 20 });
            _concrete = _doc.Add(new Material { Name = "Concrete", Color = new Color(128, 128, 128) });
            var existing = _doc.Add(new Phase { Name = "Existing" });
            var newPhase = _doc.Add(new Phase { Name = "New Construction" });

            _wallType = _doc.Add(new WallType { Name = "Brick Wall" });
            // A type parameter only: wall B has no instance material parameter, so its pick must
            // fall back to this one.
            _wallType.Parameters.Insert(new Parameter("Structural Material", _brick.Id));

            // Wall A's faces: brick at area 100, and a concrete face of area 40 that the
            // transaction below paints brick.
            _brickA = new Face(_brick.Id, 100);
            _paintedA = new Face(_concrete.Id, 40);
            _wallA = AddElement("Walls", existing, new Solid(_brickA, _paintedA));
            _wallA.TypeId = _wallType.Id;
            _wallA.Parameters.Insert(new Parameter("Finish Material", _brick.Id));

            _brickB = new Face(_brick.Id, 50);
            // A face with no material, used both as the no-material case and as a paint target.
            _bareB = new Face(ElementId.InvalidElementId, 10);
            _wallB = AddElement("Walls", newPhase, new Solid(_brickB, _bareB));
            _wallB.TypeId = _wallType.Id;

            _furnitureFace = new Face(_concrete.Id, 30);
            // The furniture's face sits inside a GeometryInstance, so finding it means walking
            // into instance geometry.
            _furniture = AddElement("Furniture", newPhase, new GeometryInstance(new Solid(_furnitureFace)));
            _columnFace = new Face(_concrete.Id, 20);
            // Concrete and never painted, so brick requests must leave the column out.
            _column = AddElement("Columns", newPhase, new Solid(_columnFace));

            // The stub's SetCompoundStructure demands an open transaction, so the model changes
            // are made inside one.
            using (var t = new Transaction(_doc, "model"))
            {
                t.Start();
                _wallType.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new[]
                {
                    new CompoundStructureLayer { MaterialId = _brick.Id },
                    new CompoundStructureLayer { MaterialId = _concrete.Id }
                }));
                _doc.Paint(_wallA.Id, _paintedA, _brick.Id);
                _doc.Paint(_furniture.Id, _furnitureFace, _brick.Id);
                t.Commit();
            }

            _uiApp = new UIApplication(_doc);
            new App().OnStartup(_revit);
            // Collects every status the handler reports; tests check them by count or by the last
            // entry.
            App.Handler.OnStatusUpdate = _statuses.Add;
        }

        private Element AddElement(string category, Phase phase, GeometryObject geometry)
        {
            var element = _doc.Add(new Element { Name = category, Category = new Category(category) });
            element.Parameters.Insert(new Parameter("Phase Created", phase.Id, BuiltInParameter.PHASE_CREATED));
            element.GeometryObjects.Add(geometry);
            return element;
        }

        private MaterialPickResult Pick(Element element, Face face = null) =>
            MaterialPickResult.FromReference(_doc, new Reference(element, face));

        /// <summary>
        /// What the window's buttons do: set the request, raise the event; then Revit goes idle.
        /// </summary>
        private void Raise(EyedropperAction action, MaterialPickResult result)
        {
            App.Handler.RequestedAction = action;
            App.Handler.CurrentResult = result;
            // Raise only queues; the handler runs inside RunPending, with the action and result
            // set just above.
            App.ExternalEvent.Raise();
            ExternalEvent.RunPending(_uiApp);
        }

        [Fact]
        public void StartupAddsTheButtonThatRunsTheEyedropperCommand()
        {
            // Single fails unless startup made exactly one panel holding exactly one item.
            var button = (PushButton)_revit.GetRibbonPanels().Single().GetItems().Single();

            Assert.Equal(typeof(EyedropperCommand).FullName, button.ClassName);
            Assert.Equal(typeof(App).Assembly.Location, button.AssemblyName);
            // The stub keeps the path as given, so this checks the add-in passes the path of a
            // real file.
            Assert.True(File.Exists(button.AssemblyName));
        }

        [Fact]
        public void PickReadsPaintThenFaceMaterialThenItsParameter()
        {
            // Wall A's concrete face is painted brick, so paint wins over the face's own material
            // and no parameter is named.
            var painted = Pick(_wallA, _paintedA);
            Assert.Equal(_brick.Id, painted.MaterialId);
            Assert.True(painted.IsPainted);
            Assert.Null(painted.MaterialParameterName);

            var instance = Pick(_wallA, _brickA);
            Assert.Equal("Brick", instance.MaterialName);
            Assert.False(instance.IsPainted);
            Assert.Equal(new byte[] { 255, 128, 0 },
                new[] { instance.MaterialColor.Red, instance.MaterialColor.Green, instance.MaterialColor.Blue });
            Assert.Equal(20, instance.Transparency);
            // Wall A carries an instance parameter holding brick, which is found ahead of the
            // type's.
            Assert.Equal("Finish Material", instance.MaterialParameterName);
            Assert.False(instance.IsTypeParameter);

            var type = Pick(_wallB, _brickB);
            // Wall B has no instance parameter, so the match comes from its type's Structural
            // Material.
            Assert.Equal("Structural Material", type.MaterialParameterName);
            Assert.True(type.IsTypeParameter);
            Assert.Equal(_wallType.Id, type.TypeElementId);

            Assert.Equal("No material assigned", Pick(_wallB, _bareB).MaterialName);
            // A reference with no face cannot be read, leaving the invalid id.
            var noFace = Pick(_wallB);
            Assert.Equal(ElementId.InvalidElementId, noFace.MaterialId);
            Assert.Equal("Could not read face", noFace.MaterialName);
        }

        [Fact]
        public void PaintPassesOverLinkedAndNonFacePicks()
        {
            var picks = _uiApp.ActiveUIDocument.Selection.Picks;
            // Neither this linked pick nor the faceless one after it may be accepted; the stub's
            // PickObject drops picks the filter refuses, so only the bare face gets painted.
            picks.Enqueue(new Reference(_wallB, _brickB, _column.Id));
            picks.Enqueue(new Reference(_wallB));
            picks.Enqueue(new Reference(_wallB, _bareB));

            Raise(EyedropperAction.PaintFace, Pick(_wallA, _brickA));

            Assert.False(_doc.IsPainted(_wallB.Id, _brickB));
            Assert.Equal(_brick.Id, _doc.GetPaintedMaterial(_wallB.Id, _bareB));
        }

        [Fact]
        public void PaintModeRepaintsEachPickUntilEscape()
        {
            bool? modeAtEnd = null;
            App.Handler.OnPaintModeEnded = () => modeAtEnd = App.Handler.PaintModeActive;
            // With paint mode on, each pick is painted until the queue runs dry, which the stub
            // plays as Escape.
            App.Handler.PaintModeActive = true;
            var picks = _uiApp.ActiveUIDocument.Selection.Picks;
            picks.Enqueue(new Reference(_wallB, _bareB));
            picks.Enqueue(new Reference(_column, _columnFace));

            Raise(EyedropperAction.PaintFace, Pick(_wallA, _brickA));

            Assert.Equal(_brick.Id, _doc.GetPaintedMaterial(_wallB.Id, _bareB));
            Assert.Equal(_brick.Id, _doc.GetPaintedMaterial(_column.Id, _columnFace));
            Assert.Equal(2, _statuses.Count(s => s == "Painted face with Brick"));
            // Escape must end paint mode before OnPaintModeEnded runs, so the callback sees it
            // off.
            Assert.False(modeAtEnd);
        }

        [Fact]
        public void SelectAllFindsNativeAndPaintedFacesIncludingNestedOnes()
        {
            Raise(EyedropperAction.SelectAllWithMaterial, Pick(_wallA, _brickA));

            // Furniture counts through its painted nested face; the column's concrete face does
            // not.
            Assert.Equal(new[] { _wallA.Id, _wallB.Id, _furniture.Id },
                _uiApp.ActiveUIDocument.Selection.GetElementIds());
            // Wall A is Existing and the other two New Construction, so the selection spans both
            // phases.
            Assert.Equal("Selected 3 elements across all phases", _statuses.Last());
        }

        [Fact]
        public void QuantitiesGiveRowsPerCategorySourceAndPhaseLargestFirst()
        {
            List<QuantityItem> rows = null;
            App.Handler.OnQuantitiesCompleted = quantities => rows = quantities;

            Raise(EyedropperAction.GetQuantities, Pick(_wallA, _brickA));

            // Areas come from the faces: brick 100 on wall A, brick 50 on wall B, painted 40 on
            // wall A and painted 30 on the furniture, largest first. Wall A's native and painted
            // faces give separate rows.
            Assert.Equal(new[]
            {
                "Walls|Native|Existing|1|100",
                "Walls|Native|New Construction|1|50",
                "Walls|Painted|Existing|1|40",
                "Furniture|Painted|New Construction|1|30"
            }, rows.Select(r => $"{r.Category}|{r.Source}|{r.PhaseName}|{r.Count}|{r.AreaRawSF}"));
        }

        [Fact]
        public void EditPostsTheMaterialBrowser()
        {
            Raise(EyedropperAction.OpenMaterialEditor, Pick(_wallA, _brickA));

            // Only the command id is compared, since the stub makes a new RevitCommandId at every
            // lookup.
            Assert.Equal(RevitCommandId.LookupPostableCommandId(PostableCommand.MaterialBrowser).Id,
                _uiApp.PostedCommand.Id);
        }
    }
}
