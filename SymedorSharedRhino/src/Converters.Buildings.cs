/*
 * Converts Rhino block references, breps, meshes and footprint curves into Building, Block and
 * Floor records, and turns stored buildings back into Rhino instance definitions and placed
 * objects. Import walks a reference's definition and sends each brep, extrusion, mesh or nested
 * reference to a converter. Each floor's height comes from the vertex Z range and its outline from
 * the top upward face, while placement is read from InstanceXform and the insertion point. Export
 * runs through GetUniqueData, unit definitions, layout definitions built from unit references, and
 * then placement in GetBlocks or GetBlock, where GetTransform composes translation, Z rotation and
 * flip. Definitions are named by record id, so later steps find earlier ones with
 * InstanceDefinitions.Find, and coordinates are multiplied by the scale factor on the way in and
 * out.
 */
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Platform.Nemesis.DAL.Models;
using Newtonsoft.Json.Linq;
using Symedor.Shared;
using SpatialUtils;
using Rhino;
using System.Drawing;

namespace Symedor.SharedRhino
{
    public static partial class Converters
    {

        #region Generate buildings
        /// <summary>
        /// Generate a building from rhino block references representing blocks
        /// </summary>
        public static Building GenerateBuilding(float scFactor, InstanceObject iref)
        {
            // Stays null when the definition is missing or nothing in it converts.
            Building building = null;

            var definition = iref.InstanceDefinition;
            // Non-uniform scale of the outer reference, passed down so nested geometry gets the
            // same stretch.
            var scaling0 = GetNotRigidTransforming(iref, scFactor);

            if (definition != null)
            {
                // GetObjects returns the definition's own objects in definition coordinates; the
                // outer reference's placement is not applied to them but recorded separately
                // through GetPosRotFlip.
                var objects = definition.GetObjects();
                var blocks = new List<Block>();
                for (int i = 0; i < objects.Length; i++)
                {
                    var o = objects[i];
                    // Every object is logged before it is classified, so a skipped object shows up
                    // twice on the command line: here and again with IGNORED.
                    RhinoApp.WriteLine("Object {0} = {1}, {2}", i, o.Id, o.ObjectType);
                    // Only breps, extrusions, meshes and nested references are converted; other
                    // object types are logged and skipped.
                    if (o.ObjectType == ObjectType.Brep || o.ObjectType == ObjectType.Extrusion)
                    {
                        // Brep and extrusion objects become one block each with a single floor; a
                        // null comes back when TryConvertBrep fails.
                        blocks.Add(ConvertBrepToBlock(o, scaling0, scFactor));
                        continue;
                    }
                    if (o.ObjectType == ObjectType.Mesh)
                    {
                        blocks.Add(ConvertMeshToBlock(o, scaling0, scFactor));
                        continue;
                    }

                    if (o.ObjectType == ObjectType.InstanceReference)
                    {
                        // A nested reference becomes a block whose floors are the nested
                        // definition's breps and meshes, scaled by the product of both references'
                        // scales.
                        blocks.Add(ConvertInstanceRefToBlock(o, scaling0, scFactor));
                        continue;
                    }

                    RhinoApp.WriteLine("Object {0} = {1}, {2} IGNORED!!!", i, o.Id, o.ObjectType);
                }

                // The count includes nulls added by failed conversions; they are removed only in
                // the initializer below, so a definition whose objects all fail still yields a
                // building, with an empty block list.
                if (blocks.Count > 0)
                {
                    // The outer reference's insertion point and rotation become the building's;
                    // the blocks inside keep positions relative to the definition.
                    var (pos, rot) = GetPosRotFlip(iref, scFactor, 0.0001);

                    // Null conversions are dropped and blocks are sorted bottom to top by position
                    // Z.
                    building = new Building()
                    {
                        Blocks = blocks.Where(o => o != null).OrderBy(o => o.Position.Z).ToList(),
                        Uuid = iref.Id,
                        Name = iref.Name,
                        Position = pos,
                        Rotation = rot,
                        UserData = new Dictionary<string, object>(),
                        LayoutContainers = new List<RawLayoutContainer>(),
                        LayoutGroups = new List<RawLayoutPack>()
                    };
                }
            }

            return building;

        }

        #endregion

        #region InstanceReference

        /// <summary>
        /// Nested scale is the product of the outer and this reference's per-axis scale. For
        /// example (2,1,1) times (1,3,1) gives (2,3,1).
        /// </summary>
        public static Block ConvertInstanceRefToBlock(RhinoObject rawBlock, Vector3d scaling0, float scFactor)
        {
            // The cast relies on the caller having checked ObjectType.InstanceReference; any other
            // object makes iref null, and the next line then throws.
            var iref = rawBlock as InstanceObject;
            var definition = iref.InstanceDefinition;
            // This reference's own scale is measured separately from the outer one so the two can
            // be multiplied per axis.
            var scaling = GetNotRigidTransforming(iref, scFactor);
            var scaling1 = new Vector3d(scaling0.X * scaling.X, scaling0.Y * scaling.Y, scaling0.Z * scaling.Z);
            // Position and Rotation are left unset here and are filled only when the definition
            // exists.
            Block block = new Block()
            {
                Floors = new List<Floor>(),
                Uuid = rawBlock.Id,
                Name = rawBlock.Name,
                UserData = new Dictionary<string, object>()
            };
            if (definition != null)
            {
                var objects = definition.GetObjects();
                for (int i = 0; i < objects.Length; i++)
                {
                    var o = objects[i];
                    RhinoApp.WriteLine("Object {0} = {1}, {2}", i, o.Id, o.ObjectType);
                    // Only breps, extrusions and meshes become floors; a reference nested one
                    // level further is logged as ignored, so conversion goes at most two reference
                    // levels deep.
                    if (o.ObjectType == ObjectType.Brep || o.ObjectType == ObjectType.Extrusion)
                    {
                        block.Floors.Add(ConvertBrepToFloor(o, scaling1, scFactor));
                        continue;
                    }

                    if (o.ObjectType == ObjectType.Mesh)
                    {
                        block.Floors.Add(ConvertMeshToFloor(o, scaling1, scFactor));
                        continue;
                    }

                    RhinoApp.WriteLine("Object {0} = {1}, {2} IGNORED!!!", i, o.Id, o.ObjectType);
                }

                // Failed conversions leave nulls, which are removed before floors are sorted by
                // height.
                block.Floors = block.Floors.Where(o => o != null).OrderBy(o => o.Position.Z).ToList();
                // Uses the nested reference's placement inside the outer definition, scaled by
                // scFactor.
                var (pos, rot) = GetPosRotFlip(iref, scFactor, 0.0001);
                block.Position = pos;
                block.Rotation = rot;
            }
            return block;
        }
        #endregion
        #region Brep

        public static Block ConvertBrepToBlock(RhinoObject block, Vector3d scaling, float scFactor)
        {
            
            // TryConvertBrep accepts both brep and extrusion geometry, which is why the caller
            // routes both object types here.
            var brep = Brep.TryConvertBrep(block.Geometry);
            if (brep == null)
            {
                RhinoApp.WriteLine("Object {0}, {1} cannot be converted to BREP!", block.Id, block.ObjectType);
                return null;
            }

            // Delegates to the geometry overload, passing the object along for its id, name and
            // placement.
            return ConvertBrepToBlock(brep, block, scaling, scFactor);
        }
        private static Floor ConvertBrepToFloor(RhinoObject block, Vector3d scaling, float scFactor)
        {
            var brep = Brep.TryConvertBrep(block.Geometry);
            if (brep == null)
            {
                RhinoApp.WriteLine("Object {0}, {1} cannot be converted to BREP!", block.Id, block.ObjectType);
                return null;
            }

            return ConvertBrepToFloor(brep, block, scaling, scFactor);
        }

        /// <summary>
        /// Height comes from the scaled vertex Z range. The contour is the outer loop of the first
        /// upward-facing face at the top Z, within 0.0001.
        /// </summary>
        private static Block ConvertBrepToBlock(Brep brep, RhinoObject block, Vector3d scaling, float scFactor)
        {
            // Each vertex is scaled per axis by the reference scale and the unit factor; a brep
            // with no vertices makes Min below throw.
            var vertices = brep.Vertices.Select(o => new Point3DDB()
            {
                X = scaling.X * scFactor * o.Location.X,
                Y = scaling.Y * scFactor * o.Location.Y,
                Z = scaling.Z * scFactor * o.Location.Z,
            }).ToList();

            // Example: for scaled vertices at Z 2 and 5, the height is 3 and the block position is
            // raised by 2.
            var minZ = vertices.Min(o => o.Z);
            var maxZ = vertices.Max(o => o.Z);
            var height = maxZ - minZ;

            // For a plain brep this overload returns zero position and rotation, so pos ends as
            // (0, 0, minZ); for a reference it is the scaled insertion point.
            var (pos, rot) = GetPosRotFlip(block, scFactor);
            // Position is raised to the brep's base, so the floor is stored relative to the
            // block's bottom.
            pos.Z += minZ;

            // NormalAt(0,0) samples one spot per face. IsParallelTo > 0 keeps faces facing up, so
            // bottom faces are excluded.
            var polylinePoints = brep.Faces.Select(o => new
            {
                Face = o,
                Normal = o.NormalAt(0, 0),
            }).Where(o => o.Normal.IsParallelTo(Vector3d.ZAxis) > 0)
                .Select(o => o.Face.OuterLoop.To3dCurve().ToPolyline(0,0, 0, 0).ToPolyline()).Select(o =>
            o.Select(oo => new Point3DDB()
            {
                X = scaling.X * scFactor * oo.X,
                Y = scaling.Y * scFactor * oo.Y,
                Z = scaling.Z * scFactor * oo.Z,
            }).ToList()).Where(o => Utils.Equals(maxZ, o.First().Z, 0.0001)).FirstOrDefault()
            ?? new List<Point3DDB>();

            // The closed loop repeats its first point; it is dropped so the contour holds each
            // vertex once.
            if (polylinePoints != null && polylinePoints.Count > 0 &&
                polylinePoints.First().Equals(polylinePoints.Last(), 0.0001))
            {
                polylinePoints.Remove(polylinePoints.Last());
            }

            // In a block, the floor sits at the block origin: position and rotation belong to the
            // block.
            var floor = new Floor()
            {
                Uuid = Guid.NewGuid(),
                Name = "First Dummy Floor",
                Position = new Point3DDB(),
                Rotation = new Rotation3DDB(),
                Height = (float) height,
                Contour = new RawLayoutContour()
                {
                    Contour = polylinePoints.Select(o => new Point2DDB()
                    {
                        X = o.X,
                        Y = o.Y
                    }).ToList(),
                    Holes = new List<List<Point2DDB>>(),
                },
                UserData = new Dictionary<string, object>()
            };

            // The block carries the placement and base offset; its one floor sits at the block
            // origin with the full brep height.
            return new Block()
            {
                Uuid = block.Id,
                Name = block.Name,
                Position = pos,
                Rotation = rot,
                UserData = new Dictionary<string, object>(),
                Floors = new List<Floor>()
                {
                    floor
                }
            };
        }

        /// <summary>
        /// Unlike the block version, the floor itself carries the position and rotation.
        /// </summary>
        private static Floor ConvertBrepToFloor(Brep brep, RhinoObject block, Vector3d scaling, float scFactor)
        {
            // Same scaling and Z range as the block version; each call gives the floor a fresh
            // Guid, so repeated conversion never reuses floor ids.
            var vertices = brep.Vertices.Select(o => new Point3DDB()
            {
                X = scaling.X * scFactor * o.Location.X,
                Y = scaling.Y * scFactor * o.Location.Y,
                Z = scaling.Z * scFactor * o.Location.Z,
            }).ToList();

            var minZ = vertices.Min(o => o.Z);
            var maxZ = vertices.Max(o => o.Z);
            var height = maxZ - minZ;


            // Objects reaching here are breps, extrusions or meshes, not references, so pos is (0,
            // 0, minZ); that base Z is what ConvertInstanceRefToBlock sorts floors by.
            var (pos, rot) = GetPosRotFlip(block, scFactor);
            pos.Z += minZ;

            // Only the first upward face whose loop starts at the top Z is used; when none
            // qualifies, the fallback is an empty list and the floor gets an empty contour.
            var polylinePoints = brep.Faces.Select(o => new
            {
                Face = o,
                Normal = o.NormalAt(0, 0),
            }).Where(o => o.Normal.IsParallelTo(Vector3d.ZAxis) > 0)
                .Select(o => o.Face.OuterLoop.To3dCurve().ToPolyline(0,0, 0, 0).ToPolyline()).Select(o =>
            o.Select(oo => new Point3DDB()
            {
                X = scaling.X * scFactor * oo.X,
                Y = scaling.Y * scFactor * oo.Y,
                Z = scaling.Z * scFactor * oo.Z,
            }).ToList()).Where(o => Utils.Equals(maxZ, o.First().Z, 0.0001)).FirstOrDefault()
            ?? new List<Point3DDB>();

            // After the fallback above the list is never null; Count > 0 is the test that keeps
            // First from throwing on an empty contour.
            if (polylinePoints != null && polylinePoints.Count > 0 &&
                polylinePoints.First().Equals(polylinePoints.Last(), 0.0001))
            {
                polylinePoints.Remove(polylinePoints.Last());
            }

            // Contour X and Y stay in the definition's coordinates, scaled; only Z is moved into
            // Position.
            var floor = new Floor()
            {
                Uuid = Guid.NewGuid(),
                Name = "First Dummy Floor",
                Position = pos,
                Rotation = rot,
                Height = (float)height,
                Contour = new RawLayoutContour()
                {
                    Contour = polylinePoints.Select(o => new Point2DDB()
                    {
                        X = o.X,
                        Y = o.Y
                    }).ToList(),
                    Holes = new List<List<Point2DDB>>(),
                },
                UserData = new Dictionary<string, object>()
            };

            return floor;
        }

        #endregion

        #region Mesh
        public static Block ConvertMeshToBlock(RhinoObject block, Vector3d scaling, float scFactor)
        {
            // The as-cast yields null for non-mesh geometry, which is handled by the log-and-null
            // return.
            var mesh = block.Geometry as Mesh;
            if (mesh == null)
            {
                RhinoApp.WriteLine("Object {0}, {1} cannot be converted to MESH!", block.Id, block.ObjectType);
                return null;
            }

            // Normals and compaction first, so the mesh can be converted to a brep;
            // MergeCoplanarFaces then joins triangles into flat faces to find the top loop.
            mesh.FaceNormals.ComputeFaceNormals();
            mesh.Compact();
            // The second argument makes mesh triangles become trimmed planar faces instead of
            // being dropped.
            var brep = Brep.CreateFromMesh(mesh, true);
            if (brep == null)
            {
                RhinoApp.WriteLine("Object {0}, {1} cannot convert MESH to BREP!", block.Id, block.ObjectType);
                return null;
            }

            // 0.01 is the tolerance for treating neighbouring faces as coplanar; without merging,
            // each top triangle would be its own face and the chosen outer loop would be a single
            // triangle.
            brep.MergeCoplanarFaces(0.01);
            return ConvertBrepToBlock(brep, block, scaling, scFactor);

        }
        private static Floor ConvertMeshToFloor(RhinoObject block, Vector3d scaling, float scFactor)
        {
            var mesh = block.Geometry as Mesh;
            if (mesh == null)
            {
                RhinoApp.WriteLine("Object {0}, {1} cannot be converted to MESH!", block.Id, block.ObjectType);
                return null;
            }

            mesh.FaceNormals.ComputeFaceNormals();
            mesh.Compact();
            var brep = Brep.CreateFromMesh(mesh, true);
            if (brep == null)
            {
                RhinoApp.WriteLine("Object {0}, {1} cannot convert MESH to BREP!", block.Id, block.ObjectType);
                return null;
            }

            brep.MergeCoplanarFaces(0.01);
            // Same preparation as ConvertMeshToBlock, then the floor overload, so a mesh inside a
            // nested reference yields a floor.
            return ConvertBrepToFloor(brep, block, scaling, scFactor);

        }

        #endregion

        #region Util
        /// <summary>
        /// Returns only the scale part of a non-rigid affine transform. Rigid or non-affine
        /// transforms, and a zero-length scale, give (1,1,1).
        /// </summary>
        public static Vector3d GetNotRigidTransforming(InstanceObject block, float scFactor, double eps = 0.0001)
        {
            // InstanceXform maps definition space to model space; only its scale part is extracted
            // here.
            var tr = block.InstanceXform;
            // Uniform scaling also counts as not rigid, so a reference scaled by 2 in every axis
            // yields (2, 2, 2).
            if (tr.IsRigid(eps) == TransformRigidType.NotRigid && tr.IsAffine)
            {
                // Only the last output, the diagonal scale, is returned; translation and rotation
                // are read separately by GetPosRotFlip.
                tr.DecomposeAffine(out Vector3d p, out Transform r, out Transform s, out Vector3d t);
                if (Utils.Equals(t.Length, 0, eps)) t = new Vector3d(1, 1, 1);
                return t;
            }

            return new Vector3d(1, 1, 1);
        }

        /// <summary>
        /// Wraps one footprint curve into a building with one block and one floor. The building's Z
        /// is the lowest curve point times scFactor.
        /// </summary>
        public static Building GenerateBuilding(Curve floorPrint, double scFactor, double floor_height, int floors_num)
        {
            // Three fresh ids per call, so converting the same curve twice gives unrelated
            // buildings.
            Guid bId = Guid.NewGuid();
            Guid blId = Guid.NewGuid();
            Guid flId = Guid.NewGuid();

            // ToPolyline with zero tolerances approximates the curve as a polyline; the points
            // keep their model Z, and the lowest of these becomes the building level.
            var polylinePoints = floorPrint.ToPolyline(0, 0, 0, 0).ToPolyline();
            // Example: for points at Z 10 and 12 with scFactor 0.001, the building sits at Z 0.01
            // while the floor contour stays flat.
            var initialLevel = scFactor * polylinePoints.Min(o => o.Z);
            return new Building()
            {
                Blocks = new List<Block>()
                {
                    new Block()
                    {
                        // Height is kept in UserData rather than the Height field; GetBlock reads
                        // it from there.
                        Floors = new List<Floor>
                        {
                            new Floor
                            {
                                // The floor and block keep default position and rotation; only the
                                // building carries the level.
                                Uuid = flId,
                                Name = "Floor[" + flId.ToString() + "]",
                                Position = new Point3DDB(),
                                Rotation = new Rotation3DDB(),
                                Contour = new RawLayoutContour()
                                {
                                    Contour = polylinePoints.Select(o => new Point2DDB()
                                    {
                                        X = scFactor * o.X,
                                        Y = scFactor * o.Y
                                    }).ToList(),
                                    Holes = new List<List<Point2DDB>>(),
                                },
                                UserData = new Dictionary<string, object>()
                                {
                                    { "height", floor_height }
                                }
                            }
                        },
                        Uuid = blId,
                        Name = "Block[" + blId.ToString() + "]",
                        Position = new Point3DDB(),
                        Rotation = new Rotation3DDB(),
                        UserData = new Dictionary<string, object>()
                    }
                },
                Uuid = bId,
                Name = "Building[" + bId.ToString() + "]",
                Position = new Point3DDB() { X = 0, Y = 0, Z = initialLevel },
                Rotation = new Rotation3DDB(),
                UserData = new Dictionary<string, object>()
            };
        }

        /// <summary>
        /// Unit definitions get random colours. Definitions are made before placement, because
        /// GetBlocks looks them up by id.
        /// </summary>
        public static void GenerateBuildigs(List<Building> buildings, RhinoDoc doc, float scaleFactor)
        {
            // Buildings are processed independently; each contributes its own definitions, and
            // definitions whose ids already exist are reused rather than recreated.
            for (var index = 0; index < buildings.Count; index++)
            {
                var building = buildings[index];
                // GetUniqueData picks only the units and layout variants that some container
                // actually maps to a floor.
                var (unitDefs, layoutDefs, scaling) = GetUniqueData(building);
                // A new Random per building; the upper bound is exclusive, so channels range from
                // 0 to 254.
                Random rnd = new Random();
                // ToList forces each definition to be created now, because Select alone is lazy
                // and would add nothing to the document. Units are built before layouts because
                // GenerateLayoutBlockDefs looks unit definitions up by id.
                var unitBlockDefs = unitDefs.Select(o => GenerateUnitBlockDefs(doc, o, scaleFactor, Color.FromArgb(rnd.Next(0, 255), rnd.Next(0, 255), rnd.Next(0, 255))))
                    .Where(o => o != null).ToList();
                var layoutBlockDefs = layoutDefs.Select(o => GenerateLayoutBlockDefs(doc, o, scaleFactor))
                    .Where(o => o != null).ToList();

                var prefix = $"[{building.Name}][{index}]-";

                GetBlocks(doc, prefix, building, scaleFactor);
            }

            // One redraw after all buildings rather than one per object.
            doc.Views.Redraw();
        }

        /// <summary>
        /// For each layout container, places a layout block per mapped floor. Missing blocks,
        /// floors or definitions are logged and skipped.
        /// </summary>
        public static List<Guid> GetBlocks(RhinoDoc doc, string prefix, Building building, float scFac)
        {
            // The building transform is outermost; block and container transforms are multiplied
            // on its right, so they act first on the placed geometry.
            var bTr = GetTransform(building, scFac);
            var newLayoutBlockLst = new List<Guid>();
            for (var j = 0; j < building.LayoutContainers.Count; j++)
            {
                var lc = building.LayoutContainers[j];
                // The container attaches to a block through Uuid, while the map keys below are
                // compared through GetId.
                var block = building.Blocks.FirstOrDefault(o => o.Uuid == lc.BlockId);
                if (block != null)
                {
                    // Container transform is applied inside the block transform, and both inside
                    // the building's.
                    var currentBottomTransform = bTr * GetTransform(block, scFac) * GetTransform(lc, scFac);
                    // The map goes from block id to floor id to layout variant id. The variant id
                    // string is the definition name given by GenerateLayoutBlockDefs, so Find
                    // matches by name.
                    foreach (var blRefId in lc.BlockToFloorToLayoutVarianMap)
                    {
                        var bl = building.Blocks.FirstOrDefault(o => o.GetId().Equals(blRefId.Key));
                        if (bl != null)
                        {
                            // Floor heights are offset by the mapped block's elevation over the
                            // container's block.
                            var blockBottom = (float)(bl.Position.Z - block.Position.Z);
                            foreach (var flRefId in blRefId.Value)
                            {
                                var fl = bl.Floors.FirstOrDefault(o => o.GetId().Equals(flRefId.Key));
                                if (fl != null)
                                {
                                    var layoutBlockDef = doc.InstanceDefinitions.Find(flRefId.Value);
                                    if (layoutBlockDef != null)
                                    {
                                        // Example: mapped block at Z 6, container's block at Z 0,
                                        // floor Z 3, scFac 1: the layout is lifted by 9 inside the
                                        // container's frame.
                                        var currentTopTransform = currentBottomTransform * GetFloorTransform(fl, blockBottom, scFac);
                                        // Layout definitions are built with unit height, so
                                        // scaling Z by floor height stretches them to the floor.
                                        // This happens after placement, in local coordinates.
                                        var scaleTr = Transform.Scale(Plane.WorldXY, 1, 1, fl.Height);
                                        currentTopTransform = currentTopTransform * scaleTr;// Height scaling of the Layout block
                                        // Passing true ignores deleted definitions;
                                        // AddInstanceObject needs this index rather than the
                                        // definition id.
                                        var initialLayoutIndex = doc.InstanceDefinitions.InstanceDefinitionIndex(layoutBlockDef.Id, true);
                                        // The new object's id is collected, and this list is the
                                        // method's result.
                                        newLayoutBlockLst.Add(doc.Objects.AddInstanceObject(initialLayoutIndex, currentTopTransform));
                                    }
                                    else
                                    {
                                        RhinoApp.WriteLine("GetBlocks: Layout block definition {0} does not exist", flRefId.Value);
                                    }
                                }
                                else
                                {
                                    RhinoApp.WriteLine("GetBlocks: building.Block.FLoor.Uuid[{0}] does not exist", flRefId.Key);
                                }
                            }
                        }
                        else
                        {
                            RhinoApp.WriteLine("GetBlocks: building.Block.Uuid[{0}] does not exist", blRefId);
                        }
                    }
                }
                else
                {
                    RhinoApp.WriteLine("GetBlocks: building.LayoutContainers[i].BlockId=[{0}] does not exist", lc.BlockId);
                }

            }

            // Only successfully placed references are listed; skipped entries leave no
            // placeholder.
            return newLayoutBlockLst;
        }

        /// <summary>
        /// Places each floor's layout block from UserData["layout"]. Without one, a contour
        /// extrusion is added instead, 3 units tall unless UserData["height"] is set. All results
        /// are grouped under the prefix.
        /// </summary>
        public static List<Guid> GetBlock(RhinoDoc doc, string prefix, Block block, Transform bTr, float scFac)
        {
            // The block transform sits inside the building transform bTr supplied by the caller.
            var bltr = GetTransform(block, scFac);
            var currentBottomTransform = bTr * bltr;
            var newLayoutBlockLst = new List<Guid>();
            for (var i = 0; i < block.Floors.Count; i++)
            {
                var fl = block.Floors[i];
                // Unlike GetBlocks, the floor's full transform (translation, rotation, flip) is
                // used, with no block elevation offset.
                var currentTopTransform = currentBottomTransform * GetTransform(fl, scFac);
                // A layout stored as anything other than a JObject reads as null and falls through
                // to the extrusion.
                var layoutJson = fl.UserData.ContainsKey("layout") ? fl.UserData["layout"] as JObject : null;
                var layoutDef = Symedor.Shared.Helper.IsNullOrEmpty(layoutJson) ? null : layoutJson.ToObject<PositionObject>();
                var layoutBlockDef = layoutDef == null ? null : doc.InstanceDefinitions.Find(layoutDef.GetId());
                if (layoutBlockDef != null)
                {
                    // The layout's own placement is applied innermost, after the floor's.
                    currentTopTransform = currentTopTransform * GetTransform(layoutDef, scFac);
                    var initialLayoutIndex = doc.InstanceDefinitions.InstanceDefinitionIndex(layoutBlockDef.Id, true);
                    newLayoutBlockLst.Add(doc.Objects.AddInstanceObject(initialLayoutIndex, currentTopTransform));
                }
                else
                {
                    RhinoApp.WriteLine("GetBlock: Layout block definition {0} does not exist", layoutDef?.GetId());
                    // Fallback: an outline extruded from Z 0 in floor-local coordinates and then
                    // moved by the full transform chain.
                    var contour = new Rhino.Geometry.Polyline();
                    foreach (var nbody in fl.Contour.Contour) { contour.Add(new Point3d(nbody.X * scFac, nbody.Y * scFac, 0)); }
                    // Repeating the first point closes the polyline; an empty contour makes First
                    // throw.
                    contour.Add(contour.First());
                    var panelCurve = contour.ToPolylineCurve();

                    // Example: scFac 0.001 with no stored height gives 0.003; a stored "3.2" gives
                    // 0.0032.
                    float height = 3 * scFac;
                    // float.Parse uses the current culture, so the stored height text must match
                    // it.
                    if (fl.UserData.ContainsKey("height")) height = scFac * float.Parse(fl.UserData["height"].ToString());
                    // True caps both ends, so a closed planar outline becomes a closed solid.
                    var panelBrep = Extrusion.Create(panelCurve, height, true).ToBrep();

                    // The brep is transformed in place before it is added, whereas the layout
                    // branch passes the transform to the instance.
                    panelBrep.Transform(currentTopTransform);

                    newLayoutBlockLst.Add(doc.Objects.Add(panelBrep));
                }
            }
            // All placed objects, layout references and fallback solids alike, are grouped under
            // the prefix name.
            doc.Groups.Add(prefix, newLayoutBlockLst);
            return newLayoutBlockLst;
        }

        /// <summary>
        /// Returns the existing definition when the id is taken. Units whose source definition is
        /// missing are skipped, so a layout can end up with fewer units or none.
        /// </summary>
        public static InstanceDefinition GenerateLayoutBlockDefs(RhinoDoc doc, RawLayoutVariant layoutDef, float scFac)
        {
            // Find with a string matches the definition name; layout definitions are named with
            // the variant id, so a second call for the same variant returns the first definition.
            var existingLayoutBlockDef = doc.InstanceDefinitions.Find(layoutDef.GetId());
            if (existingLayoutBlockDef != null)
            {
                RhinoApp.WriteLine("GenerateLayoutBlockDefs: Layout block definition {0} already exists",
                    layoutDef.GetId());
                return existingLayoutBlockDef;
            }

            var objects = new List<GeometryBase>();
            foreach (var layoutUnit in layoutDef.Units)
            {
                // Unit definitions are also named by unit id, so they must already exist, which
                // GenerateBuildigs ensures by creating them first.
                var unitDef = doc.InstanceDefinitions.Find(layoutUnit.SourceUnitId.GetId());
                if (unitDef == null)
                {
                    RhinoApp.WriteLine("GenerateLayoutBlockDefs: Unit block definition {0} does not exist", layoutUnit.GetId());
                    continue;
                }

                // Each unit's placement inside the layout is scaled by scFac; the unit is
                // referenced by definition id rather than by copying its solid.
                var transform = GetTransform(layoutUnit, scFac);
                
                var inst = new InstanceReferenceGeometry(unitDef.Id, transform);
                objects.Add(inst);
            }

            // The id becomes the definition name and the readable label its description; the base
            // point is the origin, so units keep their layout coordinates.
            var initialLayoutIndex = doc.InstanceDefinitions.Add(layoutDef.GetId(), "Layout: [" + layoutDef.Name + "]",
                new Point3d(), objects);

            // A negative index means the document did not accept the definition.
            if (initialLayoutIndex < 0)
            {
                RhinoApp.WriteLine("Unable to create Layout block definition {0}", layoutDef.GetId());
                return null;
            }

            return doc.InstanceDefinitions[initialLayoutIndex];
        }

        /// <summary>
        /// Unit solids are one unit tall (times scFac) so layout placement can scale them to each
        /// floor's height.
        /// </summary>
        public static InstanceDefinition GenerateUnitBlockDefs(RhinoDoc doc, RawUnit unitDef, float scFac, Color color)
        {
            // Example: scFac 0.001 gives a solid 0.001 tall; placement later scales Z by the floor
            // height.
            float height = scFac * 1;
            var existingUnitBlockDef = doc.InstanceDefinitions.Find(unitDef.GetId());
            if (existingUnitBlockDef != null)
            {
                RhinoApp.WriteLine("GenerateUnitBlockDefs: Unit block definition {0} already exists", unitDef.GetId());
                return existingUnitBlockDef;
            }

            var contour = new Rhino.Geometry.Polyline();
            // Contour points are scaled and flattened to Z 0, then closed by repeating the first
            // point.
            foreach (var nbody in unitDef.Contour) { contour.Add(new Point3d(nbody.X * scFac, nbody.Y * scFac, 0)); }
            contour.Add(contour.First());
            var panelCurve = contour.ToPolylineCurve();

            // Ajust the direction of the surface
            panelCurve.TryGetPlane(out Plane plane);
            // The normal is flipped toward +Z so the extrusion goes upward. A failed TryGetPlane
            // leaves an unset plane.
            if (Math.Abs(Vector3d.VectorAngle(plane.Normal, Vector3d.ZAxis)) > 0.01)
            {
                // VectorAngle returns radians, so any normal more than 0.01 rad off +Z, including
                // a downward one, gets reversed.
                panelCurve.Reverse();
            }


            // Extruded by height along the curve plane's normal and capped at both ends.
            var panelBrep = Extrusion.Create(panelCurve, height, true).ToBrep();

            // The definition name is the unit id and the description is the unit name; the
            // one-element attributes array pairs with the single brep to give it the chosen
            // colour.
            var initialUnitIndex = doc.InstanceDefinitions.Add(unitDef.GetId(), unitDef.Name,
               new Point3d(), new[] { (GeometryBase)panelBrep }, new ObjectAttributes[]{ new ObjectAttributes()
                {
                    ObjectColor = color,
                    ColorSource = ObjectColorSource.ColorFromObject
                } });

            if (initialUnitIndex < 0)
            {
                RhinoApp.WriteLine("Unable to create Unit block definition {0}", unitDef.GetId());
                return null;
            }

            return doc.InstanceDefinitions[initialUnitIndex];
        }
        
        /// <summary>
        /// Collects layout variants in use and, for each, the smallest floor height among floors
        /// mapped to it. Also returns the distinct units they reference and the overall minimum, or
        /// 0 when none.
        /// </summary>
        public static (List<RawUnit> unitDefs, List<RawLayoutVariant> layoutDefs, float scaling) GetUniqueData(Building building)
        {
            // Containers whose block is missing are dropped first, as in GetBlocks. Example:
            // floors of heights 3 and 2.5 mapped to variant A and one of height 4 to B give A 2.5,
            // B 4, and an overall scaling of 2.5.
            var layoutVariantContainer = building.LayoutContainers.Where(o => building.Blocks.FirstOrDefault(b => b.Uuid == o.BlockId) != null).Select(o =>
                {
                    return new
                    {
                        LayoutId = o.LayoutId,
                        BlockFLoorsHeights = o.BlockToFloorToLayoutVarianMap.Select(oo =>
                        {
                            var bl = building.Blocks.FirstOrDefault(b => b.GetId().Equals(oo.Key));
                            // A missing mapped block drops that whole block entry.
                            if (bl == null) return null;
                            return oo.Value.Select(ooo =>
                        {
                            var fl = bl.Floors.FirstOrDefault(f => f.GetId().Equals(ooo.Key));
                            // A missing floor gives a null id, which the filter below removes.
                            if (fl == null) return (null, 0);
                            return (ooo.Value, fl.Height);
                        }).Where(ooo => !string.IsNullOrEmpty(ooo.Item1)).ToList();
                        }).Where(oo => oo != null).SelectMany(oo => oo).Where(oo => !string.IsNullOrEmpty(oo.Item1)).GroupBy(oo => oo.Item1).Select(oo =>
                        {
                            return new
                            {
                                LayoutVariantId = oo.Key,
                                ScaleHeight = oo.Select(ppp => ppp.Height).Min()
                            };
                        }).ToList()
                    };
                }).GroupBy(o => o.LayoutId).Select(o =>
                 {
                     // Containers sharing a LayoutId are merged, and the per-variant minimum
                     // height is taken again across them.
                     return new
                     {
                         LayoutId = o.Key,
                         LayoutVariantScale = o.SelectMany(oo => oo.BlockFLoorsHeights).GroupBy(oo => oo.LayoutVariantId).Select(oo =>
                         {
                             return new
                             {
                                 LayoutVariantId = oo.Key,
                                 ScaleHeight = oo.Select(ppp => ppp.ScaleHeight).Min()
                             };
                         }).ToList()
                     };
                 }).ToList();
            var layoutVariants = layoutVariantContainer.Select(o =>
            {
                // Containers whose LayoutId matches no layout group contribute nothing.
                var lp = building.LayoutGroups.FirstOrDefault(p => p.Uuid == o.LayoutId);
                if (lp == null) return null;
                return o.LayoutVariantScale.Select(oo =>
                {
                    // Variants are matched by id inside the layout group with the container's
                    // LayoutId.
                    var var = (lp.Variants ?? new List<RawLayoutVariant>()).FirstOrDefault(pp => pp.GetId() == oo.LayoutVariantId);
                    if (var == null) return (null, 0f);
                    return (var, oo.ScaleHeight);
                }).Where(oo => oo.var != null).ToList();
            }).Where(o => o != null).SelectMany(o => o).Where(o => o.var != null).ToList();

            // Stays 0 rather than throwing when no variant resolves, since Min on an empty list
            // throws.
            var scaling = layoutVariants.Count == 0 ? 0 : layoutVariants.Min(o => o.ScaleHeight);

            // Units are deduplicated by source id and resolved against building.Units; ids with no
            // matching unit are dropped.
            return (
            layoutVariants.SelectMany(o => o.var.Units).Select(o => o.SourceUnitId).Distinct().Select(o => building.Units.FirstOrDefault(oo => oo.Uuid == o)).Where(o => o != null).ToList(),
            layoutVariants.Select(o => o.var).ToList(),
            scaling);
        }

        public static (Point3DDB pos, Rotation3DDB rot) GetPosRotFlip(RhinoObject block, float scFactor)
        {
            // Non-reference objects, such as breps inside a definition, have no placement of their
            // own and get zero position and rotation.
            var iref = block as InstanceObject;
            if (iref != null)
            {
                return (GetPosRotFlip(iref, scFactor, 0.0001));
            }

            return (new Point3DDB(), new Rotation3DDB());
        }
        /// <summary>
        /// Position is the insertion point times scFactor. Rotation is ZYZ Euler angles from the
        /// affine decomposition, stored as phi, psi, theta.
        /// </summary>
        public static (Point3DDB pos, Rotation3DDB rot) GetPosRotFlip(InstanceObject block, float scFactor, double eps = 0.0001)
        {
            // InstanceXform is read only for rotation; position comes from InsertionPoint.
            var tr = block.InstanceXform;
            if (tr.IsAffine)
            {
                tr.DecomposeAffine(out Vector3d p, out Transform r, out Transform s, out Vector3d t);
                // Angles come from the rotation factor of the decomposition, so scale in the
                // transform does not distort them.
                r.GetEulerZYZ(out var theta, out var psi, out var phi);
                return (new Point3DDB()
                {
                    X = block.InsertionPoint.X * scFactor,
                    Y = block.InsertionPoint.Y * scFactor,
                    Z = block.InsertionPoint.Z * scFactor
                }, new Rotation3DDB()
                {
                    X = phi,
                    Y = psi,
                    Z = theta,
                });
            }

            // For non-affine transforms, angles are read from matrix entries and rounded to 5
            // decimals.
            var x = Math.Atan2(-tr.M21, tr.M22);
            // Math.Asin returns NaN when M20 lies outside the range -1 to 1.
            var y = Math.Asin(tr.M20);
            var z = Math.Atan2(tr.M10, tr.M00);
            return (new Point3DDB()
            {
                X = block.InsertionPoint.X * scFactor,
                Y = block.InsertionPoint.Y * scFactor,
                Z = block.InsertionPoint.Z * scFactor
            }, new Rotation3DDB()
            {
                X = Math.Round(x, 5),
                Y = Math.Round(y, 5),
                Z = Math.Round(z, 5),
            });
        }

        /// <summary>
        /// Order t*r*fl: flip first, then rotation, then translation.
        /// </summary>
        public static Transform GetTransform(ILocalCS localCS, float scFactor)
        {
            // Example: position (1, 0, 0), scFactor 2, rotation Z of π/2 radians and no flip:
            // local (1, 0, 0) rotates to (0, 1, 0) and then moves to (2, 1, 0).
            var t = GetTranslation(localCS.Position, scFactor);
            var r = GetRotation(localCS.Rotation);
            var fl = GetFlip(localCS.Flip);

            return t * r * fl;
        }
        public static Transform GetFloorTransform(ILocalCS localCS, float topOffset, float scFactor)
        {
            // Only Z is used; topOffset adds the block's elevation difference before scaling.
            if (localCS.Position == default) return Transform.Identity;
            // Subtracting the default point turns the target point into a translation vector.
            // Example: scFactor 2, offset 6 and floor Z 3 give a lift of 18.
            return Transform.Translation(new Point3d(0, 0, scFactor * (topOffset + localCS.Position.Z)) - default(Point3d));
        }

        public static Transform GetTranslation(Point3DDB position, float scFactor)
        {
            // A default position means no translation; otherwise each coordinate is multiplied by
            // scFactor.
            if (position == default) return Transform.Identity;
            return Transform.Translation(new Point3d(scFactor * position.X, scFactor * position.Y, scFactor * position.Z) - default(Point3d));
        }
        public static Transform GetRotation(Rotation3DDB rotation)
        {
            // Angles are in radians, as Transform.Rotation expects.
            if (rotation == default) return Transform.Identity;
            // Only the Z rotation is applied, about the origin; X and Y rotations are ignored.
            return Transform.Rotation(rotation.Z, Vector3d.ZAxis, default(Point3d));
        }

        public static Transform GetFlip(FlipObject flip)
        {
            // A default flip returns this identity unchanged.
            var tr = Transform.Identity;
            if (flip == default) return tr;
            // Flipping both axes, or neither, gives identity.
            if (flip.X && !flip.Y) tr = Transform.Mirror(new Plane(Point3d.Origin, Vector3d.XAxis));
            else if (!flip.X && flip.Y) tr = Transform.Mirror(new Plane(Point3d.Origin, Vector3d.YAxis));
            return tr;
        }
        #endregion
    }
}
