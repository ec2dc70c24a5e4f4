using MathNet.Spatial.Euclidean;
using Platform.Hubs.Models;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using SpatialUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Platform.Nemesis.DAL.Models;
using Symedor.Shared;
using Symedor.Shared.Models;

namespace Symedor.SharedRhino
{
    public class SharedRhinoInterop
    {
        private readonly SynchronizationContext _ctx;

        public SharedRhinoInterop(SynchronizationContext ctx)
        {
            _ctx = ctx;

        }

        public async Task<(string, string)>  CommandProcessor(DataMessage message)
        {
            string resultData = string.Empty;
            string resultCode = ResultCode.Ok.ToString();
            if (Platform.Hubs.Models.Helper.IsThisType(message.Command, CommandType.GetSelection))
            {
                (resultData, resultCode) = GetSelection(message);
            }
            else if (Platform.Hubs.Models.Helper.IsThisType(message.Command, CommandType.UploadSite))
            {
                (resultData, resultCode) = UploadSite(message);
            }
            else if (Platform.Hubs.Models.Helper.IsThisType(message.Command, CommandType.UploadMesh))
            {
                (resultData, resultCode) = await UploadMesh(message, false);
            }
            else if (Platform.Hubs.Models.Helper.IsThisType(message.Command, CommandType.UploadMeshAsObj))
            {
                (resultData, resultCode) = await UploadMesh(message, true);
            }
            else if (Platform.Hubs.Models.Helper.IsThisType(message.Command, CommandType.DownloadMeshAsObj))
            {
                (resultData, resultCode) = await DownloadMesh(message);
            }
            else if (Platform.Hubs.Models.Helper.IsThisType(message.Command, CommandType.UploadBuilding))
            {
                (resultData, resultCode) = UploadBuildings(message);
            }
            else if (Platform.Hubs.Models.Helper.IsThisType(message.Command, CommandType.DownloadBuilding))
            {
                (resultData, resultCode) = DownloadBuilding(message);
            }
            else if (Platform.Hubs.Models.Helper.IsThisType(message.Command, CommandType.CurrentScaleFactor ))
            {
                (resultData, resultCode) = GetCurrentScaleFactor(message);
            }
            else
            {
                resultData = $"Unknown command! [{message.Command}]";
                resultCode = ResultCode.Bad.ToString();
            }

            return (resultData, resultCode);
        }

        public List<RhinoObject> SelectMultipleRhinoObject()
        {
            var res = new List<RhinoObject>();
            _ctx.Send(state =>
            {
                
                var select = new GetObject();
                select.SetCommandPrompt("Select objects");
                select.GetMultiple(1, 0);
                for (var i = 0; i < select.ObjectCount; i++)
                {
                    res.Add(select.Object(i).Object());
                }

            }, null);

            return res;
        }

        public  List<RhinoObject> SelectMultipleRhinoObject(ObjectType filter, string message)
        {
            var res = new List<RhinoObject>();
            _ctx.Send(state =>
            {
                
                var select = new GetObject();
                select.SetCommandPrompt(message);
                // Only allow curves, surfaces and polysurfaces
                select.GeometryFilter = ObjectType.Curve | ObjectType.Surface | ObjectType.Brep;
                // do not support group select
                select.GroupSelect = false;
                // recognize subobjects
                select.SubObjectSelect = true;
                // do not deselect objects before picking
                select.DeselectAllBeforePostSelect = false;
                select.EnableClearObjectsOnEntry(true);
                select.EnableUnselectObjectsOnExit(false);
                var get_rc = select.Get();
                if (get_rc == GetResult.Object)
                {
                    for (var i = 0; i < select.ObjectCount; i++)
                    {
                        res.Add(select.Object(i).Object());
                    }
                }
            }, null);
            return res;

        }

        public  List<RhinoObject> SelectMeshableObjects(Rhino.DocObjects.ObjectType filter, string message)
        {
            var rhinoMeshes = new List<RhinoObject>();
            _ctx.Send(state =>
            {
                var meshType = MeshType.Render;
                _ = RhinoMath.UnitScale(RhinoDoc.ActiveDoc.ModelUnitSystem, UnitSystem.Meters);

                if (RhinoGet.GetMultipleObjects(message,
                    false, filter, out var rc) == Result.Success)
                {
                    foreach (var rhinoObject in rc)
                    {
                        var rhinoObj = rhinoObject.Object();
                        if (rhinoObj == null) continue;
                        if (!rhinoObj.IsMeshable(meshType)) continue;

                        RhinoApp.WriteLine($"ObjId: [{rhinoObj.Id}], ObjType: [{rhinoObj.ObjectType}]");
                        rhinoMeshes.Add(rhinoObj);

                    }

                    RhinoDoc.ActiveDoc.Objects.UnselectAll();

                    foreach (var rhinoObject in rhinoMeshes)
                    {
                        rhinoObject.Select(true);
                    }
                }
            }, null);


            return rhinoMeshes;
        }

        public  List<Mesh> SelectMeshes(Rhino.DocObjects.ObjectType filter, string message,
            bool scale)
        {
            var rhinoMeshes = new List<Mesh>();
            _ctx.Send(state =>
            {
                var meshType = MeshType.Render;
                var scaleFactor = (float) RhinoMath.UnitScale(RhinoDoc.ActiveDoc.ModelUnitSystem, UnitSystem.Meters);
                
                if (RhinoGet.GetMultipleObjects(message,
                    false, filter, out var rc) == Result.Success)
                {
                    foreach (var rhinoObject in rc)
                    {
                        var rhinoObj = rhinoObject.Object();
                        if (rhinoObj == null) continue;
                        if (!rhinoObj.IsMeshable(meshType)) continue;

                        RhinoApp.WriteLine(
                            $"ObjId: [{rhinoObj.Id}], ObjType: [{rhinoObj.ObjectType}]");


                        var meshes = rhinoObj.GetMeshes(meshType);
                        if (meshes == null || meshes.Count() == 0)
                        {
                            RhinoApp.WriteLine("No meshes! Trying to mesh...");
                            var meshingParameters = MeshingParameters.QualityRenderMesh;
                            rhinoObj.CreateMeshes(meshType, meshingParameters,
                                false);
                            meshes = rhinoObj.GetMeshes(meshType);
                        }

                        if (meshes == null || meshes.Count() == 0)
                        {
                            RhinoApp.WriteLine("No meshes returned!");
                            continue;
                        }
                        RhinoApp.WriteLine($"Meshes Length: [{meshes.Count()}]");
                        if (scale)
                        {
                            foreach (var mesh in meshes)
                            {
                                if (!SpatialUtils.Utils.Equals(
                                    scaleFactor, 1.0, 0.001))
                                {
                                    mesh.Transform(Rhino.Geometry.Transform.Scale(Point3d.Origin,
                                         scaleFactor));
                                }
                            }

                        }

                        rhinoMeshes.AddRange(meshes);
                    }
                }
            }, null);

            return rhinoMeshes;
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            var root = Path.GetFullPath(folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private (string,string) NotImplementedYet(DataMessage message)
        {
            var resultData = $"NotImplementedYet command: [{message.Command}]";
            var resultCode = ResultCode.Bad.ToString();
            return (resultData, resultCode);
        }

        public (string, string) GetCurrentScaleFactor(DataMessage message)
        {
            var resultData = "{ Error: \"Something goes wrong...\"}";
            var resultCode = ResultCode.Bad.ToString();
            double scaleFactor = 1.0;
            try
            {
                _ctx.Send(state =>
                {
                    var activeDoc = RhinoDoc.ActiveDoc;
                    var rhinoUnitSystem = activeDoc.ModelUnitSystem;
                    scaleFactor = RhinoMath.UnitScale(rhinoUnitSystem, UnitSystem.Meters);
                }, null);
                resultData = Symedor.Shared.Helper.AsJson(new
                {
                    result = scaleFactor
                });
                resultCode = ResultCode.Ok.ToString();
            }
            catch (Exception e)
            {
                resultData =
                    $"{{ Error: \"GetCurrentScaleFactor failed with exception: {e.Message}[InnerException:{e.InnerException?.Message}]\"}}";
            }

            return (resultData, resultCode);
        }

        public (string, string) DownloadBuilding(DataMessage message)
        {
            var resultData = "{ Error: \"Something goes wrong...\"}";
            var resultCode = ResultCode.Bad.ToString();
            try
            {

                #region TEST
                using (var fs = new FileStream(Path.Combine(Path.GetTempPath(), "DownloadBuilding.json"), FileMode.Create))
                {
                    var writer = new StreamWriter(fs);
                    var jsonMsg = Newtonsoft.Json.JsonConvert.SerializeObject(message.Data, Newtonsoft.Json.Formatting.None, new Newtonsoft.Json.JsonSerializerSettings
                    {
                        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                        Converters = new List<Newtonsoft.Json.JsonConverter> { new Newtonsoft.Json.Converters.StringEnumConverter() },
                        ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore
                    });

                    writer.WriteLine(jsonMsg);
                    writer.Close();
                }
                #endregion
                var buildings = Symedor.Shared.Helper.FromJson<List<Building>>(message.Data);
                if (buildings == null)
                {
                    resultData = "{ Error: \"message.Data is null or incorrect...\"}";
                    return (resultData, resultCode);
                }

                _ctx.Send(state =>
                {
                    var activeDoc = RhinoDoc.ActiveDoc;
                    var rhinoUnitSystem = activeDoc.ModelUnitSystem;
                    var scale = (float) (1.0 / RhinoMath.UnitScale(rhinoUnitSystem, UnitSystem.Meters));
                    Converters.GenerateBuildigs(buildings, activeDoc,  scale);

                }, null);

                resultData = "{ Message: \"Buildings have been generated\"}";
                resultCode = ResultCode.Ok.ToString();
            }
            catch (Exception e)
            {
                resultData =
                    $"{{ Error: \"DownloadBuilding failed with exception: {e.Message}[InnerException:{e.InnerException?.Message}]\"}}";

            }

            return (resultData, resultCode);
        }

        public (string, string) UploadBuildings(DataMessage message)
        {
            var resultData = "{ Error: \"Something goes wrong...\"}";
            var resultCode = ResultCode.Bad.ToString();
            try
            {
                var buildings = new List<Building>();
                _ctx.Send(state =>
                {
                    var activeDoc = RhinoDoc.ActiveDoc;
                    var rhinoUnitSystem = activeDoc.ModelUnitSystem;
                    var scaleFactor = (float)RhinoMath.UnitScale(rhinoUnitSystem, UnitSystem.Meters);
                    var objType = ObjectType.AnyObject;
                    if (RhinoGet.GetMultipleObjects("Select objects",
                        false, objType, out var rc) == Result.Success)
                    {
                        foreach (var objRef in rc)
                        {
                            var rhinoObj = objRef.Object();
                            var instanceObj = rhinoObj as InstanceObject;
                            if (instanceObj == null)
                            {
                                RhinoApp.WriteLine($"ObjId: [{rhinoObj.Id}], ObjType: [{rhinoObj.ObjectType}] => is not Rhino.DocObjects.InstanceObject");
                                continue;
                            }

                            var item = Converters.GenerateBuilding(scaleFactor, instanceObj);
                            if (item != null)
                            {
                                buildings.Add(item);
                            }
                        }
                    }
                }, null);

                resultData = Symedor.Shared.Helper.AsJson(buildings);
                resultCode = ResultCode.Ok.ToString();
            }
            catch (Exception e)
            {
                resultData =
                    $"{{ Error: \"DownloadBuilding failed with exception: {e.Message}[InnerException:{e.InnerException?.Message}]\"}}";

            }

            return (resultData, resultCode);
        }

        public async Task<(string, string)> DownloadMesh(DataMessage message)
        {
            var resultData = "{ Error: \"Something goes wrong...\"}";
            var returnCode = ResultCode.Bad.ToString();
            var meshData = Symedor.Shared.Helper.FromJson<MeshData>(message.Data);
            if (meshData == null)
            {
                resultData = "{ Error: \"message.Data is null or incorrect...\"}";
                return (resultData, returnCode);
            }

            var tmpFolder = FileUtils.GetTemporaryDirectory();
            var tmpFileName = Path.GetFileName(Path.GetRandomFileName());
            var fileObj = tmpFileName + ".obj";
            var fullPathObj = Path.Combine(tmpFolder, fileObj);
            if (!string.IsNullOrEmpty(meshData.Obj))
            {
                using (var stream = new FileStream(Path.Combine(tmpFolder, fileObj),  FileMode.Create))
                {
                    using (var writer = new StreamWriter(stream))
                    {
                        await writer.WriteLineAsync(meshData.Obj);
                        writer.Flush();
                        writer.Close();
                    }
                }
            }
            else if (!string.IsNullOrEmpty(meshData.ObjFileName))
            {
                var pathToObj = await APIHelper.Instance.DownloadTemporary(tmpFolder, meshData.ObjFileName, RhinoApp.WriteLine);
                if (!string.IsNullOrEmpty(pathToObj))
                {
                    File.Move(pathToObj, fullPathObj);
                    RhinoApp.WriteLine($"Obj file: {fullPathObj}");
                }
            }

            var fileMtl = tmpFileName + ".mtl";
            var fullPathMtl = Path.Combine(tmpFolder, fileMtl);
            if (!string.IsNullOrEmpty(meshData.Mtl))
            {
                using (var stream = new FileStream(fullPathMtl, FileMode.Create))
                {
                    using (var writer = new StreamWriter(stream))
                    {
                        await writer.WriteLineAsync(meshData.Mtl);
                        writer.Flush();
                        writer.Close();
                    }
                }
            }
            else if (!string.IsNullOrEmpty(meshData.MtlFileName))
            {
                var path = await APIHelper.Instance.DownloadTemporary(tmpFolder, meshData.MtlFileName, RhinoApp.WriteLine);
                if (!string.IsNullOrEmpty(path))
                {
                    File.Move(path, fullPathMtl);
                    RhinoApp.WriteLine($"Mtl file: {fullPathMtl}");
                }
            }

            foreach (var textureFile in meshData.TexturesFiles)
            {
                if (!string.IsNullOrEmpty(textureFile.DataFileName) &&
                    !string.IsNullOrEmpty(textureFile.TextureFileName))
                {
                    var fullPath = Path.GetFullPath(Path.Combine(tmpFolder, textureFile.TextureFileName));
                    if (!IsInsideFolder(tmpFolder, fullPath))
                    {
                        RhinoApp.WriteLine($"Texture file name is not valid: {textureFile.TextureFileName}");
                        continue;
                    }

                    var path = await APIHelper.Instance.DownloadTemporary(tmpFolder, textureFile.DataFileName, RhinoApp.WriteLine);
                    if (!string.IsNullOrEmpty(path))
                    {
                        File.Move(path, fullPath);
                        RhinoApp.WriteLine($"Texture file: {fullPath}");
                    }
                }
                else
                {
                    RhinoApp.WriteLine();
                }

            }
            if (string.IsNullOrEmpty(fullPathObj) || !File.Exists(fullPathObj))
            {
                resultData = "{ Error: \"meshData.Obj or meshData.ObjFileName is null or incorrect...\"}";
            }
            else
            {
                RhinoApp.WriteLine($"Importing obj file: {fullPathObj}");
                var rc = false;
                _ctx.Send(state =>
                {
                    rc =FileObj.Read(fullPathObj,
                        RhinoDoc.ActiveDoc, new FileObjReadOptions(new FileReadOptions()
                        {
                            BatchMode = true,
                            ImportMode = true,
                            ScaleGeometry = true,
                            UseScaleGeometry = true
                        }));
                }, null);

                if (!rc)
                {
                    resultData = "{ Error: \"Cannot import the obj file...\"}";
                    return (resultData, returnCode);
                }

                resultData = "{ Message: \"Meshes are imported.\"}";
                returnCode = ResultCode.Ok.ToString();

            }

            return (resultData, returnCode);
        }

        public async Task<(string, string)> UploadMesh(DataMessage message, bool asObj)
        {
            var resultData = "{ Error: \"Something goes wrong...\"}";
            var returnCode = ResultCode.Bad.ToString();
            var temporaryDir = FileUtils.GetTemporaryDirectory();

            if (asObj)
            {
                var objList = SelectMeshableObjects(ObjectType.AnyObject,
                    "Select objects");
                if (objList == null || objList.Count < 1)
                {
                    resultData = "{ Error: \"Cannot obtain meshes of selected objects...\"}";
                    return (resultData, returnCode);
                }

                var fileName = Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + ".obj";

                var fullPathObj = Path.Combine(temporaryDir, fileName);
                var options = new FileObjWriteOptions
                (
                    new FileWriteOptions
                    {
                        IncludeBitmapTable = true,
                        IncludeRenderMeshes = true,
                        SuppressDialogBoxes = true,
                        WriteSelectedObjectsOnly = true
                    }
                )
                {
                    ObjectType = FileObjWriteOptions.GeometryType.Mesh,
                    TrimCurveType = FileObjWriteOptions.CurveType.Polyline,
                    ExportMaterialDefinitions = true,
                    UseDisplayColorForMaterial = true,
                    MapZtoY = false,
                    SortObjGroups = true,
                    ExportTcs = true,
                    ExportNormals = true,
                    ExportOpenMeshes = true,
                    UseRenderMeshes = true
                };

                RhinoApp.WriteLine(RhinoDoc.ActiveDoc.Name);
                FileObj.Write(fullPathObj, RhinoDoc.ActiveDoc, options);

                if (!File.Exists(fullPathObj))
                {
                    resultData = "{ Error: \"Error during exporting meshes as obj to file...\"}";
                    return (resultData, returnCode);
                }
                var meshData = new MeshData();
                var fullPathMtl = string.Empty;
                var textures = new List<string>();
                foreach (var file in Directory.GetFiles(temporaryDir))
                {
                    var ext = Path.GetExtension(file);
                    if (".obj".Equals(ext))
                    {
                        using (var reader = new StreamReader(file, System.Text.Encoding.UTF8))
                        {
                            meshData.Obj = reader.ReadToEnd();
                        }
                    }
                    else if (".mtl".Equals(ext))
                    {
                        using (var reader = new StreamReader(file, System.Text.Encoding.UTF8))
                        {
                            meshData.Mtl = reader.ReadToEnd();
                        }

                        fullPathMtl = file;
                    }
                    else
                    {
                        textures.Add(file);
                    }
                }

                if (textures.Count > 0)
                {
                    var (rc, succeed, httpCode) = await APIHelper.Instance.UploadTemporary(textures);
                    if (!succeed)
                    {
                        resultData = "{ Error: \"Error during uploading textures to S3...\"}";
                        return (resultData, returnCode);
                    }

                    for (int i = 0; i < rc.Count; i++)
                    {
                        meshData.TexturesFiles.Add(new FileData
                        {
                            DataFileName = rc[i],
                            TextureFileName = Path.GetFileName(textures[i])
                        });
                    }
                }

                resultData = Symedor.Shared.Helper.AsJson(meshData);
                returnCode = ResultCode.Ok.ToString();
                if (resultData.Count() > ConnectionData.MaximumReceiveMessageSize)
                {
                    var newMeshData = new MeshData
                    {
                        TexturesFiles = meshData.TexturesFiles
                    };

                    var listOfFiles = new List<string>();
                    listOfFiles.Add(fullPathObj);

                    var isMtl = !string.IsNullOrEmpty(fullPathMtl);
                    if (isMtl)
                    {
                        listOfFiles.Add(fullPathMtl);
                    }

                    var (rc, succeed, httpCode) =
                        await APIHelper.Instance.UploadTemporary(listOfFiles);
                    if (!succeed)
                    {
                        resultData = "{ Error: \"Cannot upload all files to S3...\"}";
                        returnCode = ResultCode.Bad.ToString();
                    }
                    else
                    {
                        newMeshData.ObjFileName = rc[0];
                        if (isMtl)
                        {
                            newMeshData.MtlFileName = rc[1];
                        }

                        resultData = Symedor.Shared.Helper.AsJson(newMeshData);
                    }
                }
            }
            else
            {
                var meshList = SelectMeshes(ObjectType.AnyObject,
                    "Select objects", true);
                if (meshList == null || meshList.Count < 1)
                {
                    resultData = "{ Error: \"Cannot obtain meshes of selected objects...\"}";
                    return (resultData, returnCode);
                }

                var symedorMeshList =
                    meshList.Select(o => Converters.ConvertToSymedorMesh(o)).ToList();
                resultData = Symedor.Shared.Helper.AsJson(new
                {
                    meshesSymedor = symedorMeshList
                });
                if (resultData.Count() > ConnectionData.MaximumReceiveMessageSize)
                {
                    var fileName = Path.GetRandomFileName();
                    var fullPathMsh = Path.Combine(temporaryDir, fileName);
                    Symedor.Shared.FileUtils.WriteJson(symedorMeshList, fullPathMsh);
                    var (rc, succeed, httpCode) = await APIHelper.Instance.UploadTemporary(new List<string> { fullPathMsh });
                    if (!succeed)
                    {
                        resultData = "{ Error: \"Cannot upload all files to S3...\"}";
                        return (resultData, returnCode);
                    }

                    resultData = Symedor.Shared.Helper.AsJson(new MeshData<SymedorMesh>
                    {
                        meshesFileName = rc.FirstOrDefault()
                    });
                }

                returnCode = ResultCode.Ok.ToString();
            }

            return (resultData, returnCode);
        }

        private (string, string) UploadSite(DataMessage message)
        {
            var resultData = "{}";
            var returnCode = ResultCode.Bad.ToString();
            var activeDoc = RhinoDoc.ActiveDoc;
            var rhinoUnitSystem = activeDoc.ModelUnitSystem;
            var scaleFactor =
                RhinoMath.UnitScale(rhinoUnitSystem, UnitSystem.Meters);
            
            var rhinoObject = SelectMultipleRhinoObject(ObjectType.Curve | ObjectType.Surface | ObjectType.Brep, 
                "Select curve, or polygon")
                .Where(o => o != null).FirstOrDefault();
            var listOfPoints = new List<Point2D>();
            if (rhinoObject != null )
            {
                if (rhinoObject.ObjectType == ObjectType.Curve)
                {
                    listOfPoints = new ObjRef(rhinoObject).Curve().ToPolyline(0.0, 0.0, 0.0, 0.0).ToPolyline().Select(
                            o => new Point2D(scaleFactor * o.X, scaleFactor * o.Y))
                        .ToList();
                    if (listOfPoints.First().Equals(listOfPoints.Last(), 0.001))
                    {
                        listOfPoints.Remove(listOfPoints.Last());
                    }
                }
                else if (rhinoObject.ObjectType == ObjectType.Surface
                         || rhinoObject.ObjectType == ObjectType.Brep)
                {
                    listOfPoints = new ObjRef(rhinoObject).Brep().Edges.Select(o => o.EdgeCurve).Select(o =>
                    {
                        var l = o.ToPolyline(0.0, 0.0, 0.0, 0.0).ToPolyline().Select(
                                oo => new Point2D(scaleFactor * oo.X, scaleFactor * oo.Y))
                            .ToList();
                        if (l.First().Equals(l.Last(), 0.001))
                        {
                            l.Remove(l.Last());
                        }

                        return l;
                    }).SelectMany(o => o).Distinct().ToList();
                }

                resultData = Symedor.Shared.Helper.AsJson(new
                {
                    objId = rhinoObject?.Id,
                    footPrint = listOfPoints
                });
                returnCode = ResultCode.Ok.ToString();
            }

            return (resultData, returnCode);
        }

        public (string, string) GetSelection(DataMessage message)
        {
            var resultData = "[]";
            var returnCode = ResultCode.Bad.ToString();
            var selection = SelectMultipleRhinoObject();
            if (selection.Count >= 0)
            {
                resultData = Symedor.Shared.Helper.AsJson(selection.Where(o => o != null)
                    .Select(o => new
                    {
                        objId = o.Id,
                        ObjectType = o.ObjectType
                    }).ToArray());
                returnCode = ResultCode.Ok.ToString();
            }

            return (resultData, returnCode);
        }

    }
}
