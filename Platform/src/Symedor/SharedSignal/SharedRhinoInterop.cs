/*
 * Routes incoming command messages to handlers that prompt the user to pick objects in the active
 * Rhino document, or that import data into it, and answers each with a message string and an Ok or
 * Bad result code. CommandProcessor picks the handler. Most handlers run prompts and document work
 * inside SynchronizationContext.Send on the context given to the constructor, and Send blocks
 * until that work finishes. Lengths are converted between model units and meters with
 * RhinoMath.UnitScale. Mesh handlers stage files in a temporary folder, and when a reply would
 * exceed ConnectionData.MaximumReceiveMessageSize they upload files through APISignalHelper and
 * return only the stored file names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MathNet.Spatial.Euclidean;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Platform.Hubs.Models;
using Platform.Nemesis.DAL.Models;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Symedor.Shared;
using Symedor.Shared.Models;
using Symedor.SharedRhino;
using Converters = Symedor.SharedRhino.Converters;

namespace Symedor.SharedSignal
{
    /// <summary>
    /// Holds no state besides the synchronization context, so the handlers do not depend on being
    /// called in any particular order.
    /// </summary>
    public class SharedRhinoInterop
    {
        /// <summary>
        /// Send runs the delegate on this context and blocks the caller until it returns, so locals
        /// assigned inside the lambdas can be read right after each Send call.
        /// </summary>
        private readonly SynchronizationContext _ctx;

        /// <summary>
        /// The context must be one where Rhino prompts and document edits may run. A null value
        /// fails with a NullReferenceException at the first Send.
        /// </summary>
        public SharedRhinoInterop(SynchronizationContext ctx)
        {
            this._ctx = ctx;
        }

        /// <summary>
        /// Calls the first handler whose CommandType matches through IsThisType and passes its
        /// tuple through unchanged. UploadMesh serves both upload commands, and its bool chooses
        /// between OBJ export (true) and converted mesh JSON (false).
        /// </summary>
        public async Task<(string returnMessage, string returnCode)> CommandProcessor(DataMessage message)
        {
            // Every branch below assigns both values, so this Ok default is always replaced.
            string resultMessage = string.Empty;
            string resultCode = ResultCode.Ok.ToString();

            if (message.Command.IsThisType(CommandType.GetSelection))
            {
                (resultMessage, resultCode) = this.GetSelection(message);
            }
            else if (message.Command.IsThisType(CommandType.UploadSite))
            {
                (resultMessage, resultCode) = this.UploadSite(message);
            }
            else if (message.Command.IsThisType(CommandType.UploadMesh))
            {
                (resultMessage, resultCode) = await this.UploadMesh(message, false);
            }
            else if (message.Command.IsThisType(CommandType.UploadMeshAsObj))
            {
                (resultMessage, resultCode) = await this.UploadMesh(message, true);
            }
            else if (message.Command.IsThisType(CommandType.DownloadMeshAsObj))
            {
                (resultMessage, resultCode) = await this.DownloadMesh(message);
            }
            else if (message.Command.IsThisType(CommandType.UploadBuilding))
            {
                (resultMessage, resultCode) = this.UploadBuildings(message);
            }
            else if (message.Command.IsThisType(CommandType.DownloadBuilding))
            {
                (resultMessage, resultCode) = this.DownloadBuilding(message);
            }
            else if (message.Command.IsThisType(CommandType.CurrentScaleFactor))
            {
                (resultMessage, resultCode) = this.GetCurrentScaleFactor(message);
            }
            else
            {
                // Unlike the handler replies, this text is not JSON, and the Bad code is what
                // marks it as a failure.
                resultMessage = "Unknown command! [" + message.Command + "]";
                resultCode = ResultCode.Bad.ToString();
            }

            return (returnMessage: resultMessage, returnCode: resultCode);
        }

        /// <summary>
        /// Prompts for objects with no type filter. GetMultiple(1, 0) asks for at least one object
        /// with no upper limit, and the list holds whatever the getter reports once the prompt
        /// ends.
        /// </summary>
        public List<RhinoObject> SelectMultipleRhinoObject()
        {
            var res = new List<RhinoObject>();

            // Because Send blocks until the prompt is finished, res is fully filled before it is
            // returned.
            _ctx.Send(state =>
            {
                var go = new GetObject();
                go.SetCommandPrompt("Select objects");
                go.GetMultiple(1, 0);

                for (var i = 0; i < go.ObjectCount; i++)
                {
                    // go.Object(i) is an ObjRef, and Object() resolves it to the document object.
                    // Callers such as GetSelection and UploadSite drop null entries from the
                    // result.
                    res.Add(go.Object(i).Object());
                }
            }, null);

            return res;
        }

        /// <summary>
        /// Prompts once with the given text. The geometry filter set below is curves, surfaces and
        /// Breps, and sub-object picks such as a single face are accepted.
        /// </summary>
        public List<RhinoObject> SelectMultipleRhinoObject(ObjectType filter, string message)
        {
            var res = new List<RhinoObject>();

            _ctx.Send(state =>
            {
                var go = new GetObject();
                go.SetCommandPrompt(message);

                go.GeometryFilter = ObjectType.Curve | ObjectType.Surface | ObjectType.Brep;
                go.GroupSelect = false;
                go.SubObjectSelect = true;
                // Already selected objects stay selected when the user picks more. Picked objects
                // also remain selected after the prompt, because unselect on exit is turned off.
                go.DeselectAllBeforePostSelect = false;
                go.EnableClearObjectsOnEntry(true);
                go.EnableUnselectObjectsOnExit(false);

                // Get() takes a single pick. Any result other than an object, such as a cancel,
                // returns with res empty, which UploadSite treats as having nothing to report.
                if (go.Get() != GetResult.Object) return;

                for (var i = 0; i < go.ObjectCount; i++)
                {
                    res.Add(go.Object(i).Object());
                }
            }, null);

            return res;
        }

        /// <summary>
        /// Lets the user pick objects of the given type and keeps only those that can produce
        /// render meshes. The document selection is then reset to exactly those objects. UploadMesh
        /// depends on this, because its OBJ export writes selected objects only.
        /// </summary>
        public List<RhinoObject> SelectMeshableObjects(ObjectType filter, string message)
        {
            var rhinoMeshes = new List<RhinoObject>();

            _ctx.Send(state =>
            {
                var mt = MeshType.Render;

                // The false argument means an empty pick does not count as success. On a cancel or
                // an empty pick the returned list stays empty.
                if (RhinoGet.GetMultipleObjects(message, false, filter, out var objRefs) == Result.Success)
                {
                    foreach (var item in objRefs)
                    {
                        var rhinoObject = item.Object();

                        // Null objects and objects that cannot yield a render mesh are skipped, so
                        // they are neither returned nor reselected.
                        if (rhinoObject is not {} || !rhinoObject.IsMeshable(mt)) 
                            continue;

                        RhinoApp.WriteLine($"ObjId: [{rhinoObject.Id}], ObjType: [{rhinoObject.ObjectType}]");

                        rhinoMeshes.Add(rhinoObject);
                    }

                    // Clearing the selection first and then selecting the kept objects makes the
                    // selection match the returned list, which drops anything the user picked that
                    // was skipped above.
                    RhinoDoc.ActiveDoc.Objects.UnselectAll();
                    foreach (var rhinoObject in rhinoMeshes)
                    {
                        rhinoObject.Select(true);
                    }
                }
            }, null);

            return rhinoMeshes;
        }

        /// <summary>
        /// Returns the render meshes of the picked objects, meshing any object that has none, and
        /// scales them into meters when scale is true. Example: a millimeter model gives UnitScale
        /// 0.001, so a 2000 mm edge becomes 2 m. In a meter model the factor is 1 and no transform
        /// is applied.
        /// </summary>
        public List<Mesh> SelectMeshes(ObjectType filter, string message, bool scale)
        {
            var rhinoMeshes = new List<Mesh>();

            _ctx.Send(state =>
            {
                var mt = MeshType.Render;
                
                // This factor turns model-unit lengths into meters. It is cast to float before it
                // is used in the scale transform and the near-one comparison.
                var scaleFactor = (float)RhinoMath.UnitScale(RhinoDoc.ActiveDoc.ModelUnitSystem, UnitSystem.Meters);
                
                if (RhinoGet.GetMultipleObjects(message, false, filter, out var objRefs) == Result.Success)
                {
                    foreach (var item in objRefs)
                    {
                        var rhinoObject = item.Object();

                        if (rhinoObject is {} && rhinoObject.IsMeshable(mt))
                        {
                            RhinoApp.WriteLine($"ObjId: [{rhinoObject.Id}], ObjType: [{rhinoObject.ObjectType}]");

                            // GetMeshes returns only render meshes that already exist. An object
                            // without them yields nothing here and is meshed below.
                            var objectMeshes = rhinoObject.GetMeshes(mt);

                            if (objectMeshes is null || !objectMeshes.Any())
                            {
                                RhinoApp.WriteLine("No meshes! Trying to mesh...");

                                var mp = MeshingParameters.QualityRenderMesh;
                                // Builds render meshes with the quality preset. The false argument
                                // (ignoreCustomParameters) keeps any meshing settings specific to
                                // the object.
                                rhinoObject.CreateMeshes(mt, mp, false);

                                // Read a second time.
                                objectMeshes = rhinoObject.GetMeshes(mt);
                            }

                            // If meshing still produced nothing, only this object is skipped and
                            // the rest of the selection is still processed.
                            if (objectMeshes is null || !objectMeshes.Any())
                            {
                                RhinoApp.WriteLine("No meshes returned!");
                                continue;
                            }

                            RhinoApp.WriteLine($"Meshes Length: [{objectMeshes.Count()}]");

                            if (scale)
                            {
                                foreach (var geometryBase in objectMeshes)
                                {
                                    // The scale is about the world origin, so positions move as
                                    // well as sizes. The 1E-3 tolerance skips a transform whose
                                    // factor is effectively one.
                                    if (!SpatialUtils.Utils.Equals(scaleFactor, 1D, precision: 1E-3))
                                        geometryBase.Transform(Transform.Scale(Point3d.Origin, scaleFactor));
                                }
                            }

                            // One object can contribute several meshes, so the list can be longer
                            // than the number of picked objects.
                            rhinoMeshes.AddRange(objectMeshes);
                        }
                    }
                }
            }, null);

            return rhinoMeshes;
        }

        /// <summary>
        /// Builds a Bad reply naming the command. Its message is plain text rather than JSON.
        /// </summary>
        private (string message, string returnCode) NotImplementedYet(DataMessage message)
        {
            var outputLabelMessage = $@"NotImplementedYet command: [{message.Command}]";
            var outputLabelResultCode = ResultCode.Bad.ToString();

            return (message: outputLabelMessage, returnCode: outputLabelResultCode);
        }

        /// <summary>
        /// Replies with the model-to-meter factor under a ScaleFactor property. A millimeter model
        /// gives 0.001, a centimeter model 0.01 and a meter model 1.
        /// </summary>
        public (string returnMessage, string returnCode) GetCurrentScaleFactor(DataMessage message)
        {
            // Both the success path and the catch path overwrite this message. The Bad code
            // survives only on the catch path.
            string outputLabelMessage = @"{ Error: ""Something goes wrong...""}";
            string outputLabelResultCode = ResultCode.Bad.ToString();

            double scaleFactor = 1.0;

            try
            {
                _ctx.Send(state =>
                {
                    var us = RhinoDoc.ActiveDoc.ModelUnitSystem;
                    scaleFactor = RhinoMath.UnitScale( us, UnitSystem.Meters);
                }, null);

                outputLabelMessage = new { ScaleFactor = scaleFactor }.AsJson();
                outputLabelResultCode = ResultCode.Ok.ToString();
            }
            catch (Exception e)
            {
                outputLabelMessage = @"{ Error: ""GetCurrentScaleFactor failed with exception: " + e.Message +
                                     "[InnerException:" + (e.InnerException?.Message) + "]\"}";
            }

            return (returnMessage: outputLabelMessage, returnCode: outputLabelResultCode);
        }

        /// <summary>
        /// Parses a list of buildings from message.Data and has Converters.GenerateBuildigs create
        /// them in the active document, scaling meters into model units. Before parsing, the data
        /// is serialized and written to DownloadBuilding.json in the temp folder, and each call
        /// replaces that file. Example: a centimeter model has UnitScale 0.01, so the factor is 1 /
        /// 0.01 = 100, and 5 m becomes 500 cm.
        /// </summary>
        public (string returnMessage, string returnCode) DownloadBuilding(DataMessage message)
        {
            string outputLabelMessage = @"{ Error: ""Something goes wrong...""}";
            string outputLabelResultCode = ResultCode.Bad.ToString();

            try
            {
                // Write the received json to a fixed file in the temporary folder
                {
                    using StreamWriter writer = new StreamWriter(new FileStream(Path.Combine(Path.GetTempPath(), "DownloadBuilding.json"), FileMode.Create));
                        // These settings (camelCase names, enums as strings, reference loops
                        // ignored) shape only the dump file, not the parsing below.
                        string jsonData = JsonConvert.SerializeObject(message.Data, Formatting.None, new JsonSerializerSettings()
                        {
                            ContractResolver = new CamelCasePropertyNamesContractResolver(),
                            Converters = new List<JsonConverter> {new StringEnumConverter()},
                            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                        });

                    writer.WriteLine(jsonData);
                    // The using declaration disposes the writer when the inner braces end. Close
                    // only ends it slightly earlier, and the file is complete before parsing
                    // starts.
                    writer.Close();
                }

                // A null result returns Bad before the document is touched. The dump file has
                // already been written by that point.
                var buildings = Symedor.Shared.Helper.FromJson<List<Building>>(message.Data);
                if (buildings is null)
                {
                    outputLabelMessage = @"{ Error: ""message.Data is null or incorrect...""}";
                    return (returnMessage: outputLabelMessage, returnCode: outputLabelResultCode);
                }

                _ctx.Send(state =>
                {
                    var rhinoDoc = RhinoDoc.ActiveDoc;
                    var us = RhinoDoc.ActiveDoc.ModelUnitSystem;
                    // This is the inverse of the upload factor, converting meters into model
                    // units.
                    float scaleFactor =(float)(1D / RhinoMath.UnitScale(us, UnitSystem.Meters));

                    Converters.GenerateBuildigs(buildings, rhinoDoc, scaleFactor);
                }, null);

                // Send has returned by this point, so success is reported only after generation
                // has run.
                outputLabelMessage = @"{ Message: ""Buildings have been generated""}";
                outputLabelResultCode = ResultCode.Ok.ToString();
            }
            catch (Exception e)
            {
                outputLabelMessage = @"{ Error: ""DownloadBuilding failed with exception: " + e.Message +
                                     "[InnerException:" + (e.InnerException?.Message) + "]\"}";
            }

            return (returnMessage: outputLabelMessage, returnCode: outputLabelResultCode);
        }

        /// <summary>
        /// Lets the user pick any objects and turns each block instance (InstanceObject) into a
        /// Building through Converters.GenerateBuilding, scaling model units to meters.
        /// Non-instances are logged and skipped, and null results are dropped. The reply is the
        /// JSON list, which comes back with Ok even when it is empty.
        /// </summary>
        public (string returnMessage, string returnCode) UploadBuildings(DataMessage message)
        {
            string outputLabelMessage = @"{ Error: ""Something goes wrong...""}";
            string outputLabelResultCode = ResultCode.Bad.ToString();

            try
            {
                var buildingsList = new List<Building>();

                _ctx.Send(state =>
                {
                    var rhinoDoc = RhinoDoc.ActiveDoc;
                    var us = RhinoDoc.ActiveDoc.ModelUnitSystem;
                    float scaleFactor = (float) RhinoMath.UnitScale(us, UnitSystem.Meters);

                    ObjectType filter = ObjectType.AnyObject;
                    if (RhinoGet.GetMultipleObjects("Select objects", false, filter, out var objRefs) == Result.Success)
                    {
                        foreach (ObjRef item in objRefs)
                        {
                            RhinoObject ro = item.Object();

                            if (ro is not InstanceObject instanceObject)
                            {
                                RhinoApp.WriteLine($"ObjId: [{ro.Id}], ObjType: [{ro.ObjectType}] => is not Rhino.DocObjects.InstanceObject");
                                continue;
                            }

                            // create a custom type of building based on the instanceObject
                            var building = Converters.GenerateBuilding(scaleFactor, instanceObject);
                            if (building is not null)
                            {
                                buildingsList.Add(building);
                            }
                        }
                    }
                }, null);

                // When the user cancels or picks no block instances, this serializes an empty
                // list.
                outputLabelMessage = buildingsList.AsJson();
                outputLabelResultCode = ResultCode.Ok.ToString();
            }
            catch (Exception e)
            {
                outputLabelMessage = @"{ Error: ""DownloadBuilding failed with exception: " + e.Message +
                                     "[InnerException:" + (e.InnerException?.Message) + "]\"}";
            }

            return (returnMessage: outputLabelMessage, returnCode: outputLabelResultCode);
        }

        /// <summary>
        /// Rebuilds an OBJ model from MeshData in a temporary folder and imports it into the active
        /// document. The OBJ and MTL arrive either as inline text (Obj, Mtl) or as stored names to
        /// download (ObjFileName, MtlFileName), and textures are always downloaded. The OBJ and MTL
        /// share one random base name. Only a missing OBJ file or a failed import returns Bad.
        /// </summary>
        public async Task<(string returnMessage, string returnCode)> DownloadMesh(DataMessage message)
        {
            string outputLabelMessage = @"{ Error: ""Something goes wrong...""}";
            string returnCode = ResultCode.Bad.ToString();

            var meshData = Symedor.Shared.Helper.FromJson<MeshData>(message.Data);

            if (meshData == null)
            {
                outputLabelMessage = @"{ Error: ""message.Data is null or incorrect...""}";
                return (returnMessage: outputLabelMessage, returnCode: returnCode);
            }

            // Every file staged for this import goes into the folder returned by
            // FileUtils.GetTemporaryDirectory.
            var tmpFolder = FileUtils.GetTemporaryDirectory();

            // GetFileName keeps the random extension, so the staged files are named random.ext.obj
            // and random.ext.mtl.
            var tmpFileName = Path.GetFileName(Path.GetRandomFileName());

            var nameObj = tmpFileName + ".obj";
            var fullPathObj = Path.Combine(tmpFolder, nameObj);

            // When both are set, the inline text takes precedence over the stored file name.
            if (!string.IsNullOrEmpty(meshData.Obj))
            {
                using var innerStream = new FileStream(Path.Combine(tmpFolder, nameObj), FileMode.Create);
                using var writer = new StreamWriter(innerStream);

                await writer.WriteLineAsync(meshData.Obj);
                writer.Flush();
                writer.Close();
            }
            else if (!string.IsNullOrEmpty(meshData.ObjFileName))
            {
                // DownloadTemporary returns the local path or an empty string. On an empty result
                // nothing is moved, and the File.Exists check further down reports the missing
                // OBJ.
                var fullPath = await APISignalHelper.Instance.DownloadTemporary(tmpFolder, meshData.ObjFileName, RhinoApp.WriteLine);

                if (!string.IsNullOrEmpty(fullPath))
                {
                    // The downloaded file is renamed to the shared base name so that the OBJ and
                    // MTL sit side by side.
                    File.Move(fullPath, fullPathObj);

                    RhinoApp.WriteLine("Obj file: " + fullPathObj);
                }
            }

            var nameMtl = tmpFileName + ".mtl";
            var fullPathMtl = Path.Combine(tmpFolder, nameMtl);

            if (!string.IsNullOrEmpty(meshData.Mtl))
            {
                using var innerStream = new FileStream(fullPathMtl, FileMode.Create);
                using var writer = new StreamWriter(innerStream);

                await writer.WriteLineAsync(meshData.Mtl);
                writer.Flush();
                writer.Close();
            }
            else if (!string.IsNullOrEmpty(meshData.MtlFileName))
            {
                var fullPath = await APISignalHelper.Instance.DownloadTemporary(tmpFolder, meshData.MtlFileName, RhinoApp.WriteLine);

                if (!string.IsNullOrEmpty(fullPath))
                {
                    File.Move(fullPath, fullPathMtl);

                    RhinoApp.WriteLine("Mtl file: " + fullPathMtl);
                }
            }

            // Each texture is downloaded and given its TextureFileName, which UploadMesh records
            // from the exported file's own name. The texture therefore lands under the name it had
            // when it was exported.
            foreach (var textureFile in meshData.TexturesFiles)
            {
                if (!string.IsNullOrEmpty(textureFile.DataFileName) &&
                    !string.IsNullOrEmpty(textureFile.TextureFileName))
                {
                    // Path.Combine returns the second argument unchanged when that argument is
                    // rooted. The check below is what keeps such names out.
                    var fullPathText = Path.Combine(tmpFolder, textureFile.TextureFileName);

                    // Names that resolve outside the temp folder, such as ..\x.png or an absolute
                    // path, are logged and skipped.
                    if (!IsInsideFolder(tmpFolder, fullPathText))
                    {
                        RhinoApp.WriteLine("Texture file name is not valid: " + textureFile.TextureFileName);
                        continue;
                    }

                    var fullPath = await APISignalHelper.Instance.DownloadTemporary(tmpFolder, textureFile.DataFileName, RhinoApp.WriteLine);

                    if (!string.IsNullOrEmpty(fullPath))
                    {
                        File.Move(fullPath, fullPathText);

                        RhinoApp.WriteLine("Texture file: " + fullPathText);
                    }
                }
                else
                {
                    // An entry missing either name only writes an empty console line and is
                    // skipped.
                    RhinoApp.WriteLine();
                }
            }

            // The OBJ is the only required file. A missing MTL or missing textures do not stop the
            // import.
            if (!File.Exists(fullPathObj))
            {
                outputLabelMessage = @"{ Error: ""meshData.Obj or meshData.ObjFileName is null or incorrect...""}";
                return (returnMessage: outputLabelMessage, returnCode: returnCode);
            }

            RhinoApp.WriteLine("Importing obj file: " + fullPathObj);

            var imported = false;
            _ctx.Send(state =>
            {
                // This runs inside Send because it changes the document. ImportMode adds the
                // geometry to the open document, BatchMode suppresses dialogs, and ScaleGeometry
                // with UseScaleGeometry scales the file's units to the model's units.
                imported = FileObj.Read(fullPathObj, RhinoDoc.ActiveDoc, new FileObjReadOptions(new FileReadOptions
                {
                    BatchMode = true,
                    ImportMode = true,
                    ScaleGeometry = true,
                    UseScaleGeometry = true
                }));
            }, null);

            if (!imported)
            {
                outputLabelMessage = @"{ Error: ""Cannot import the obj file...""}";
                return (returnMessage: outputLabelMessage, returnCode: returnCode);
            }

            outputLabelMessage = @"{ Message: ""Meshes are imported.""}";
            returnCode = ResultCode.Ok.ToString();

            return (returnMessage: outputLabelMessage, returnCode: returnCode);
        }

        /// <summary>
        /// Normalizes both paths with GetFullPath and checks the prefix, comparing ordinally and
        /// ignoring case.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            var basePath = Path.GetFullPath(baseFolder);
            // The trailing separator stops a sibling folder from passing. Example: C:\tmp\ab2\x
            // would otherwise match the base C:\tmp\ab.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;

            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sends the selected geometry. With asObj set, it exports the selected render meshes as
        /// OBJ, MTL and texture files and returns their text in MeshData. Otherwise it converts the
        /// meshes, scaled to meters, to SymedorMesh JSON. In both paths a reply longer than the
        /// receive limit is replaced by the names of uploaded files.
        /// </summary>
        public async Task<(string returnMessage, string returnCode)> UploadMesh(DataMessage message, bool asObj)
        {
            string outputLabelMessage = @"{ Error: ""Something goes wrong...""}";
            string returnCode = ResultCode.Bad.ToString();

            string tmpFolder = FileUtils.GetTemporaryDirectory();

            if (asObj)
            {
                // SelectMeshableObjects also leaves exactly these objects selected, which the
                // WriteSelectedObjectsOnly export relies on.
                List<RhinoObject> rObjList = SelectMeshableObjects(ObjectType.AnyObject, "Select objects");
                if (rObjList is null || rObjList.Count < 1)
                {
                    outputLabelMessage = @"{ Error: ""Cannot obtain meshes of selected objects...""}";
                    return (returnMessage: outputLabelMessage, returnCode: returnCode);
                }

                // Here the random extension is stripped, so the file is random.obj.
                var tempFileName = Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + ".obj";
                string fullPathObj = Path.Combine(tmpFolder, tempFileName);

                // Exports render meshes only, writes materials to an MTL, and includes texture
                // coordinates, normals and open meshes. MapZtoY is false, so Z stays Z, and
                // dialogs are suppressed.
                var fileObjWriteOptions = new FileObjWriteOptions(new FileWriteOptions
                {
                    IncludeBitmapTable = true,
                    IncludeRenderMeshes = true,
                    SuppressDialogBoxes = true,
                    WriteSelectedObjectsOnly = true
                })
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
                // Whatever the export writes into the temp folder is sorted by extension below.
                FileObj.Write(fullPathObj, RhinoDoc.ActiveDoc, fileObjWriteOptions);

                if (!File.Exists(fullPathObj))
                {
                    outputLabelMessage = @"{ Error: ""Error during exporting meshes as obj to file...""}";
                    return (returnMessage: outputLabelMessage, returnCode: returnCode);
                }

                var meshData = new MeshData();

                string fullPathMtl = string.Empty;
                List<string> texturesList = new List<string>();

                // Each file in the folder is sorted into one of three groups: .obj text goes to
                // Obj, .mtl text goes to Mtl, and anything else counts as a texture.
                var files = Directory.GetFiles(tmpFolder);
                foreach (var fileData in files)
                {
                    var fileExtension = Path.GetExtension(fileData);

                    // The extension comparison is case-sensitive, so an .OBJ or .MTL file would be
                    // counted as a texture.
                    if (".obj".Equals(fileExtension))
                    {
                        using var fileContentReader = new StreamReader(fileData, Encoding.UTF8);
                        meshData.Obj = fileContentReader.ReadToEnd();
                    }
                    else if (".mtl".Equals(fileExtension))
                    {
                        using var fileContentReader = new StreamReader(fileData, Encoding.UTF8);
                        meshData.Mtl = fileContentReader.ReadToEnd();
                        fullPathMtl = fileData;
                    }
                    else
                    {
                        texturesList.Add(fileData);
                    }
                }

                if (texturesList.Count > 0)
                {
                    // All textures are uploaded in one call. The loop below pairs filesNames[ii]
                    // with texturesList[ii] by index.
                    var (filesNames, success, statusCode) = await APISignalHelper.Instance.UploadTemporary(texturesList, CancellationToken.None); 

                    if (!success)
                    {
                        outputLabelMessage = @"{ Error: ""Error during uploading textures to S3...""}";
                        return (returnMessage: outputLabelMessage, returnCode: returnCode);
                    }

                    // Each entry keeps both the stored name and the local file name, and
                    // DownloadMesh restores the texture under the local name.
                    for (int ii = 0; ii < filesNames.Count; ii++)
                    {
                        meshData.TexturesFiles.Add(new FileData {
                            DataFileName = filesNames[ii],
                            TextureFileName = Path.GetFileName(texturesList[ii])
                        });
                    }
                }

                // Ok is set here, and the oversized path below resets it only if its upload fails.
                outputLabelMessage = meshData.AsJson();
                returnCode = ResultCode.Ok.ToString();

                // Large content
                if (outputLabelMessage.Count() > ConnectionData.MaximumReceiveMessageSize)
                {
                    // The limit check above counts characters, not bytes. The replacement keeps
                    // the texture entries but leaves Obj and Mtl empty, so the receiver must
                    // download by ObjFileName and MtlFileName, as DownloadMesh does.
                    var meshDataWithFileNames = new MeshData
                    {
                        TexturesFiles = meshData.TexturesFiles
                    };

                    List<string> objMtlFiles = new List<string> { fullPathObj };

                    // An empty fullPathMtl means the export produced no MTL, so only the OBJ is
                    // uploaded.
                    bool isMtl = !string.IsNullOrEmpty(fullPathMtl);
                    if (isMtl)
                        objMtlFiles.Add(fullPathMtl);

                    var (filesNames, success, statusCode) = await APISignalHelper.Instance.UploadTemporary(objMtlFiles, CancellationToken.None);

                    // When the upload fails, the Ok set above is reset to Bad, and the inline JSON
                    // is discarded in favour of the error message.
                    if (!success)
                    {
                        outputLabelMessage = @"{ Error: ""Cannot upload all files to S3...""}";
                        returnCode = ResultCode.Bad.ToString();
                    }
                    else
                    {
                        // Index 0 is the OBJ and index 1 the MTL, because objMtlFiles was built in
                        // that order.
                        meshDataWithFileNames.ObjFileName = filesNames[0];

                        if (isMtl)
                            meshDataWithFileNames.MtlFileName = filesNames[1];

                        outputLabelMessage = meshDataWithFileNames.AsJson();
                    }
                }
            }
            else
            {
                // Passing true converts the meshes from model units into meters.
                List<Mesh> meshableList = SelectMeshes(ObjectType.AnyObject, "Select objects", true);
                if (meshableList is null || meshableList.Count < 1)
                {
                    outputLabelMessage = @"{ Error: ""Cannot obtain meshes of selected objects...""}";
                    return (returnMessage: outputLabelMessage, returnCode: returnCode);
                }

                List<SymedorMesh> symedorMeshes = meshableList.Select(o => o.ConvertToSymedorMesh()).ToList();
                // If this JSON is longer than the receive limit (counted in characters), the
                // meshes are written to a file, uploaded, and only the stored name is returned.
                outputLabelMessage = new { meshes = symedorMeshes }.AsJson();

                // Large content
                if (outputLabelMessage.Count() > ConnectionData.MaximumReceiveMessageSize)
                {
                    // The file gets a random name in the same temp folder and has no .json
                    // extension.
                    var newFileName = Path.GetRandomFileName();
                    string fullPathSymedorMeshes = Path.Combine(tmpFolder, newFileName);

                    FileUtils.WriteJson(symedorMeshes, fullPathSymedorMeshes);

                    var (filesNames, success, statusCode) = await APISignalHelper.Instance.UploadTemporary(new List<string> { fullPathSymedorMeshes }, CancellationToken.None);

                    if (!success)
                    {
                        outputLabelMessage = @"{ Error: ""Cannot upload all files to S3...""}";
                        return (returnMessage: outputLabelMessage, returnCode: returnCode);
                    }

                    // If no names come back, FirstOrDefault yields null and meshesFileName is
                    // null.
                    outputLabelMessage = (new MeshData<SymedorMesh>
                    {
                        meshesFileName = filesNames.FirstOrDefault()
                    }).AsJson();
                }

                // Ok covers both the inline reply and the uploaded reply.
                returnCode = ResultCode.Ok.ToString();
            }

            return (returnMessage: outputLabelMessage, returnCode: returnCode);
        }

        /// <summary>
        /// Lets the user pick one curve, surface or Brep and returns its id plus an outline as 2D
        /// points in meters, dropping Z. A curve becomes a polyline. For a surface or Brep, every
        /// edge is turned into a polyline and the points are merged. When nothing is picked the
        /// reply is {} with Bad.
        /// </summary>
        private (string returnMessage, string returnCode) UploadSite(DataMessage message)
        {
            string outputLabelMessage = "{}";
            string returnCode = ResultCode.Bad.ToString();

            var us = RhinoDoc.ActiveDoc.ModelUnitSystem;
            double scaleFactor = RhinoMath.UnitScale(us, UnitSystem.Meters);

            // Only the first non-null object is used, even if the pick returns several.
            var obj = this
                .SelectMultipleRhinoObject(ObjectType.Curve | ObjectType.Surface | ObjectType.Brep, "Select curve, or polygon")
                .Where(o => o is not null)
                .FirstOrDefault();

            var cornerPoint2Ds = new List<Point2D>();

            if (obj is not null)
            {
                if (obj.ObjectType == ObjectType.Curve)
                {
                    // ToPolyline(...) yields a PolylineCurve, and its own ToPolyline() gives the
                    // vertex list, which is scaled into meter coordinates.
                    cornerPoint2Ds = new ObjRef(obj)
                        .Curve()
                        .ToPolyline(0.0, 0.0, 0.0, 0.0)
                        .ToPolyline()
                        .Select(o =>
                            new Point2D(scaleFactor * o.X, scaleFactor * o.Y)
                        ).ToList();

                    // A closed curve repeats its start point at the end. Within 0.001 m that
                    // repeat is removed. Example: a square 0,0 → 10,0 → 10,10 → 0,10 → 0,0 becomes
                    // four points.
                    if (cornerPoint2Ds.First().Equals(cornerPoint2Ds.Last(), 0.001))
                    {
                        cornerPoint2Ds.Remove(cornerPoint2Ds.Last());
                    }
                }
                else if (obj.ObjectType == ObjectType.Surface || obj.ObjectType == ObjectType.Brep)
                {
                        // Each edge is turned into a polyline and scaled the same way, then all
                        // points are flattened in edge order. Distinct removes repeats under
                        // Point2D equality. Example: a rectangular face's four straight edges give
                        // eight points, and the shared corners reduce them to four.
                        cornerPoint2Ds = new ObjRef(obj).Brep().Edges
                        .Select(o => o.EdgeCurve)
                        .Select(o =>
                        {
                            var edgePoints = o.ToPolyline(0.0, 0.0, 0.0, 0.0).ToPolyline()
                                .Select(oo => new Point2D(scaleFactor * oo.X, scaleFactor * oo.Y))
                                .ToList();

                            // Only an edge that returns to its own start, such as a closed circle
                            // edge, loses its repeated last point here.
                            if (edgePoints.First().Equals(edgePoints.Last(), 0.001))
                            {
                                edgePoints.Remove(edgePoints.Last());
                            }

                            return edgePoints;
                        })
                        .SelectMany(o => o)
                        .Distinct()
                        .ToList();
                }

                // rid is the id of the Rhino object, so the receiver can link the outline back to
                // it.
                outputLabelMessage = new
                {
                    rid = obj.Id,
                    siteBuildingOutlinePolygon = cornerPoint2Ds
                }.AsJson();

                returnCode = ResultCode.Ok.ToString();
            }

            return (returnMessage: outputLabelMessage, returnCode: returnCode);
        }

        /// <summary>
        /// Prompts for any objects and returns an array of their ids and object types, with nulls
        /// dropped. When the user selects nothing, the array is empty and the code is still Ok.
        /// </summary>
        public (string returnMessage, string returnCode) GetSelection(DataMessage message)
        {
            string outputLabelMessage = "[]";
            string returnCode = ResultCode.Bad.ToString();

            List<RhinoObject> rObjList = SelectMultipleRhinoObject();
            if (rObjList.Count >= 0)
            {
                outputLabelMessage = rObjList
                    .Where(o => o is not null)
                    .Select(o => new { o.Id, o.ObjectType })
                    .ToArray()
                    .AsJson();
                
                returnCode = ResultCode.Ok.ToString();
            }

            return (returnMessage: outputLabelMessage, returnCode: returnCode);
        }
    }
}
