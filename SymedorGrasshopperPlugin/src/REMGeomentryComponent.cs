/*
 * Grasshopper component that reads a JSON Revit export model from one text input and turns its
 * buildings, blocks, floors, slabs, roofs, walls, openings and units into Rhino geometry, numbers
 * and text, spread over an error list and 20 data trees. SolveInstance deserializes the model and
 * scales coordinates from feet to the active document's units. It then walks buildings, blocks and
 * floors, filling every tree under paths built from the loop indices {0,i,j,k}, with extra path
 * levels for slabs, openings and units. Failures are collected as error strings, and a finally
 * block publishes all outputs. LinesToPoly joins the line lists returned by the converters into
 * closed polylines.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using SpatialUtils.MathNet.Spatial.Euclidean;
using Models.Architecture.Common;
using Models.Externals.Revit;
using Rhino.Geometry;
using SpatialUtils;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using static Symedor.Shared.Helper;

namespace Symedor.GrasshopperPlugin
{
    public class REMGeomentryComponent : GH_Component
    {
        /// <summary>
        /// Arguments are name, nickname, description, category and subcategory, which place the
        /// component in the ribbon.
        /// </summary>
        public REMGeomentryComponent() : base("Revit Export Model (Rhino)", "Revit Export Model (Rhino)", "Converting REM model to geometry.", "Symedor", "Analytical Model") { }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Single item input: the whole model as one JSON string, read at index 0.
            pManager.AddTextParameter("REM Model", "REM", "REM Model", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Each output's position in this list is the index used by the matching SetDataList or
            // SetDataTree call in SolveInstance's finally block, so adding or reordering outputs
            // must change both places. The id outputs are number parameters even though their
            // trees hold ints.
            pManager.AddTextParameter("Errors", "Errors", "Errors", GH_ParamAccess.list);
            pManager.AddNumberParameter("Heights", "Heights", "Heights", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Slabs", "Slabs", "Slabs", GH_ParamAccess.tree);
            pManager.AddLineParameter("Walls", "Walls", "Walls", GH_ParamAccess.tree);
            pManager.AddTextParameter("WallTypes", "WallTypes", "WallTypes", GH_ParamAccess.tree);
            pManager.AddLineParameter("Openings", "Openings", "Openings", GH_ParamAccess.tree);
            pManager.AddTextParameter("OpeningTypes", "OpeningTypes", "OpeningTypes", GH_ParamAccess.tree);
            pManager.AddTextParameter("OpeningNames", "OpeningNames", "OpeningNames", GH_ParamAccess.tree);
            pManager.AddNumberParameter("OpeningHeights", "OpeningHeights", "OpeningHeights", GH_ParamAccess.tree);
            pManager.AddCurveParameter("UnitContours", "UnitContours", "UnitContours", GH_ParamAccess.tree);
            pManager.AddTextParameter("UnitTypes", "UnitTypes", "UnitTypes", GH_ParamAccess.tree);
            pManager.AddLineParameter("UnitWalls", "UnitWalls", "UnitWalls", GH_ParamAccess.tree);
            pManager.AddLineParameter("UnitOpenings", "UnitOpenings", "UnitOpenings", GH_ParamAccess.tree);
            pManager.AddTextParameter("UnitOpeningTypes", "UnitOpeningTypes", "UnitOpeningTypes", GH_ParamAccess.tree);
            pManager.AddTextParameter("UnitOpeningNames", "UnitOpeningNames", "UnitOpeningNames", GH_ParamAccess.tree);
            pManager.AddNumberParameter("UnitOpeningHeights", "UnitOpeningHeights", "UnitOpeningHeights", GH_ParamAccess.tree);
            pManager.AddNumberParameter("SlabIds", "SlabIds", "SlabIds", GH_ParamAccess.tree);
            pManager.AddNumberParameter("WallIds", "WallIds", "WallIds", GH_ParamAccess.tree);
            pManager.AddNumberParameter("UnitWallIds", "UnitWallIds", "UnitWallIds", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Roofs", "Roofs", "Roofs", GH_ParamAccess.tree);
            pManager.AddNumberParameter("RoofIds", "RoofIds", "RoofIds", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var model = string.Empty;
            var Errors = new List<string>();

            // With no input the method returns before the try, so no outputs are set at all,
            // unlike the later early return, which still publishes empty trees through finally.
            if (!DA.GetData(0, ref model))
            {
                return;
            }

            // The trees are created before the try so the finally block can always publish them;
            // on failure they hold whatever was added before the exception.
            var HeightTree = new DataTree<double>();
            var SlabTree = new DataTree<Polyline>();
            var WallTree = new DataTree<Line>();
            var WallTypeTree = new DataTree<string>();
            var UnitContourTree = new DataTree<Polyline>();
            var UnitTypeTree = new DataTree<string>();
            var UnitWallTree = new DataTree<Line>();
            var OpeningTree = new DataTree<Line>();
            var OpeningTypeTree = new DataTree<string>();
            var OpeningNameTree = new DataTree<string>();
            var OpeningHeightTree = new DataTree<double>();
            var UnitOpeningTree = new DataTree<Line>();
            var UnitOpeningTypeTree = new DataTree<string>();
            var UnitOpeningNameTree = new DataTree<string>();
            var UnitOpeningHeightTree = new DataTree<double>();
            var SlabIdTree = new DataTree<int>();
            var WallIdTree = new DataTree<int>();
            var UnitWallIdTree = new DataTree<int>();
            var RoofTree = new DataTree<Polyline>();
            var RoofIdTree = new DataTree<int>();
            try
            {
                var rem = JsonDeserialization<ExportModel>(model);

                // A model without buildings is reported as an error; this return still runs
                // finally, so the message reaches output 0 and every tree goes out empty.
                if (rem == null || rem.Massing == null || rem.Massing.Buildings == null || rem.Massing.Buildings.Count == 0)
                {
                    Errors.Add("Revit Export Model is null or empty!");
                    return;
                }

                // Unit definitions keyed by Uuid for the floor loop below; ToDictionary throws on
                // a duplicate Uuid, which the outer catch turns into a single error and no
                // geometry.
                var units = (rem.Massing.Units ?? new List<UnitItem>()).ToDictionary(o => o.Uuid, o => o);

                var unitSystem = Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem;
                // Factor from feet to the document's model units, e.g. 0.3048 for meters or 12 for
                // inches; it is applied to origins, heights and converter output, while
                // floorElevation is read unscaled and compared with level elevations as stored.
                var scaler = (float)Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Feet, unitSystem);

                for (var i = 0; i < rem.Massing.Buildings.Count; i++)
                {
                    var building = rem.Massing.Buildings[i];

                    // The building origin is overwritten in the deserialized model with its scaled
                    // value, so the frame from GetCS is in document units; the model is parsed
                    // afresh on each solve, so scaling is not applied twice.
                    building.Origin.Origin = ConvertersRem.ScalePostion(building.Origin.Origin, scaler);
                    var cs = building.Origin.GetCS();

                    for (var j = 0; j < building.Blocks.Count; j++)
                    {
                        var block = building.Blocks[j];
                        // Slabs and walls are filtered by block once, then narrowed per floor by
                        // level and roof flag.
                        var slabs = building.Slabs.Where(o => o.Location.Block == block.Id).ToList();
                        var walls = building.Walls.Where(o => o.Location.Block == block.Id).ToList();

                        for (var k = 0; k < block.Floors.Count; k++)
                        {
                            // Each floor has its own try, so a failure adds a path-tagged error
                            // and the loop moves to the next floor; entries already added to trees
                            // for that floor stay there.
                            try
                            {
                                var floor = block.Floors[k];
                                // Roof floors take the lowest Z of their first roof polygon, other
                                // floors that of their first contour polygon; an empty Roofs or
                                // Contours list throws and is caught by the floor's catch.
                                var floorElevation = floor.IsRoof ? floor.Roofs[0].Polygon.Min(o => o.Z) : floor.Contours[0].Polygon.Min(o => o.Z);
                                // Levels are matched by elevation with a 0.001 tolerance, and the
                                // first match is taken.
                                var level = building.Levels.FirstOrDefault(o => Utils.Equals(o.Elevation, floorElevation, 0.001));

                                if (level == null)
                                {
                                    Errors.Add($"Path[0,{i},{j},{k}] cannot find a level with floorElevation: [{floorElevation}]!");
                                    continue;
                                }

                                // Height is scaled here, e.g. a 10 ft floor in a meter document
                                // outputs 3.048.
                                HeightTree.Add(scaler * floor.Height, new GH_Path(0, i, j, k));

                                var floorSlabs = slabs.Where(o => o.Location.Level == level.Id && o.IsRoof == floor.IsRoof).ToList();
                                // Each slab becomes a tuple of its closed polylines, one per line
                                // loop from GetSlabs, and its id.
                                var slabContours = ConvertersRem.GetSlabs(cs, floorSlabs, scaler).Select(o => (o.contours.Select(oo => LinesToPoly(oo)).ToList(), o.id)).ToList();

                                // Roof floors send their slabs to the roof outputs and other
                                // floors to the slab outputs, both under {0,i,j,k,l} with l the
                                // slab index, so contours and ids share branches.
                                if (floor.IsRoof)
                                {
                                    for (var l = 0; l < slabContours.Count; l++)
                                    {
                                        RoofTree.AddRange(slabContours[l].Item1, new GH_Path(0, i, j, k, l));
                                        RoofIdTree.Add(slabContours[l].id, new GH_Path(0, i, j, k, l));
                                    }
                                }
                                else
                                {
                                    for (var l = 0; l < slabContours.Count; l++)
                                    {
                                        SlabTree.AddRange(slabContours[l].Item1, new GH_Path(0, i, j, k, l));
                                        SlabIdTree.Add(slabContours[l].id, new GH_Path(0, i, j, k, l));
                                    }
                                }

                                var floorWalls = walls.Where(o => o.Location.Level == level.Id && o.IsRoof == floor.IsRoof).ToList();
                                // Wall ids and types follow floorWalls order and share the
                                // {0,i,j,k} branch with the lines from GetWalls.
                                var wallLines = ConvertersRem.GetWalls(cs, floorElevation, floorWalls.Select(o => o.Geom).ToList(), scaler);

                                WallTree.AddRange(wallLines, new GH_Path(0, i, j, k));
                                WallIdTree.AddRange(floorWalls.Select(o => o.Id).ToList(), new GH_Path(0, i, j, k));
                                WallTypeTree.AddRange(floorWalls.Select(o => o.Type).ToList(), new GH_Path(0, i, j, k));

                                // Walls are cast to UnitWallDef2Revit, the type GetWallOpenings
                                // takes; its four parallel result lists are written under
                                // {0,i,j,k,l}, so lines, types, names and heights with the same l
                                // share a branch.
                                var wallOpenings = ConvertersRem.GetWallOpenings(cs, floorElevation, floorWalls.Select(o => (UnitWallDef2Revit)o).ToList(), scaler);

                                for (var l = 0; l < wallOpenings.cs.Count; l++)
                                {
                                    OpeningTree.AddRange(wallOpenings.cs[l], new GH_Path(0, i, j, k, l));
                                    OpeningTypeTree.AddRange(wallOpenings.types[l], new GH_Path(0, i, j, k, l));
                                    OpeningNameTree.AddRange(wallOpenings.names[l], new GH_Path(0, i, j, k, l));
                                    OpeningHeightTree.AddRange(wallOpenings.z[l], new GH_Path(0, i, j, k, l));
                                }

                                // Each unit placement is paired with its definition by Uuid; a
                                // Uuid missing from the dictionary throws KeyNotFoundException and
                                // fails the whole floor.
                                var floorUnitItems = floor.Units
                                    .Select(o => (unit: o, item: units[o.Uuid]))
                                    .ToList();

                                var unitPolys = new List<Polyline>();

                                for (var l = 0; l < floorUnitItems.Count; l++)
                                {
                                    var floorUnitItem = floorUnitItems[l];
                                    // The placement is deep-copied because its Z is set to the
                                    // floor elevation and then scaled; changing it in place would
                                    // alter the deserialized placement.
                                    var pos = floorUnitItem.unit.Origin.DeepCopy();
                                    pos.Origin.Z = floorElevation;

                                    pos.Origin = ConvertersRem.ScalePostion(pos.Origin, scaler);
                                    var unitLocalCs = pos.GetCS();
                                    // The unit frame is composed with the building frame, so the
                                    // contour, walls and openings below come out in world
                                    // coordinates.
                                    var unitCs = cs.Transform(unitLocalCs);

                                    unitPolys.Add(LinesToPoly(ConvertersRem.GetContour(unitCs, floorUnitItem.item.Polygon, scaler)));

                                    var unitWallLines = new List<Line>();
                                    var unitWallIds = new List<int>();

                                    // Units without a body keep empty wall lists but still get a
                                    // contour and a type entry.
                                    if (floorUnitItem.item.HasBody())
                                    {
                                        // Definition walls and lines are combined, with null lists
                                        // treated as empty; null entries and those not inside the
                                        // group are dropped.
                                        var unitWalls = (floorUnitItem.item.Definition.Walls ?? new()).Concat(floorUnitItem.item.Definition.Lines ?? new()).ToList()
                                            .Where(o => o != null && o.IsInsideGroup).ToList();

                                        // Elevation is 0 because unitCs already carries the floor
                                        // elevation through pos.Origin.Z.
                                        unitWallLines = ConvertersRem.GetWalls(unitCs, 0, unitWalls.Select(o => o.Geom).ToList(), scaler);
                                        unitWallIds = unitWalls.Select(o => o.Id).ToList();

                                        var unitWallOpenings = ConvertersRem.GetWallOpenings(unitCs, 0, unitWalls, scaler);

                                        // Unit openings use one more path level, {0,i,j,k,l,m},
                                        // with l the unit and m the index in the converter's
                                        // result.
                                        for (var m = 0; m < unitWallOpenings.cs.Count; m++)
                                        {
                                            UnitOpeningTree.AddRange(unitWallOpenings.cs[m], new GH_Path(0, i, j, k, l, m));
                                            UnitOpeningTypeTree.AddRange(unitWallOpenings.types[m], new GH_Path(0, i, j, k, l, m));
                                            UnitOpeningNameTree.AddRange(unitWallOpenings.names[m], new GH_Path(0, i, j, k, l, m));
                                            UnitOpeningHeightTree.AddRange(unitWallOpenings.z[m], new GH_Path(0, i, j, k, l, m));
                                        }
                                    }

                                    // Unit walls and ids go under the unit's own path {0,i,j,k,l}.
                                    UnitWallTree.AddRange(unitWallLines, new GH_Path(0, i, j, k, l));
                                    UnitWallIdTree.AddRange(unitWallIds, new GH_Path(0, i, j, k, l));
                                }

                                // Contours and types are added in floorUnitItems order, so item n
                                // of both branches is the same unit.
                                UnitContourTree.AddRange(unitPolys, new GH_Path(0, i, j, k));
                                UnitTypeTree.AddRange(floorUnitItems.Select(o => o.item.Type).ToList(), new GH_Path(0, i, j, k));
                            }
                            catch (System.Exception ex)
                            {
                                // The message keeps the {0,i,j,k} path so it can be matched with
                                // the output branches.
                                Errors.Add($"Path[0,{i},{j},{k}] failed: {ex.Message}");
                            }
                        }
                    }
                }

                // Returning from the try still runs finally, which publishes all outputs.
                return;
            }
            catch (System.Exception ex)
            {
                // Failures outside a floor, such as a duplicate unit Uuid or a throw from
                // deserialization, end the whole solve with this single message.
                Errors.Add(ex.Message);
            }
            finally
            {
                // Outputs are set in finally, so every run past the input read publishes the error
                // list and whatever trees were filled, even after an exception.
                DA.SetDataList(0, Errors);
                DA.SetDataTree(1, HeightTree);
                DA.SetDataTree(2, SlabTree);
                DA.SetDataTree(3, WallTree);
                DA.SetDataTree(4, WallTypeTree);
                DA.SetDataTree(5, OpeningTree);
                DA.SetDataTree(6, OpeningTypeTree);
                DA.SetDataTree(7, OpeningNameTree);
                DA.SetDataTree(8, OpeningHeightTree);
                DA.SetDataTree(9, UnitContourTree);
                DA.SetDataTree(10, UnitTypeTree);
                DA.SetDataTree(11, UnitWallTree);
                DA.SetDataTree(12, UnitOpeningTree);
                DA.SetDataTree(13, UnitOpeningTypeTree);
                DA.SetDataTree(14, UnitOpeningNameTree);
                DA.SetDataTree(15, UnitOpeningHeightTree);
                DA.SetDataTree(16, SlabIdTree);
                DA.SetDataTree(17, WallIdTree);
                DA.SetDataTree(18, UnitWallIdTree);
                DA.SetDataTree(19, RoofTree);
                DA.SetDataTree(20, RoofIdTree);
            }
        }

        /// <summary>
        /// Builds a closed polyline from chained lines using only each line's end point, then
        /// repeats the first end point to close it; e.g. lines A-B, B-C, C-A give B, C, A, B. Start
        /// points are not read, and an empty list throws from First.
        /// </summary>
        private Polyline LinesToPoly(List<Line> lines)
        {
            var poly = new Polyline(lines.Select(l => l.To).ToList());
            poly.Add(lines.First().To);
            return poly;
        }

        /// <summary>
        /// Places the component in the first group of its subcategory's panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// Icon bitmap loaded by ResourceLoader from the name 3.png.
        /// </summary>
        protected override Bitmap Icon => ResourceLoader.LoadBitmap("3.png");
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks existing files that use it.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("E0110364-4784-4097-9400-4DECA17359ED");
    }
}
