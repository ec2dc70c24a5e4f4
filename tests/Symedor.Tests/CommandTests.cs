/*
 * Runs the plug-in's command processor against real Rhino documents and checks the JSON answers,
 * the document contents and the host's command-line log. Each test makes a new document with
 * NewDoc and sends a DataMessage through SymedorCommand's interop, or through a second
 * SharedRhinoInterop bound to the host's UI context. Most documents are in millimetres, while
 * answers are compared in metres rounded to six decimals. Tests that go past the hub's size limit
 * move files through the server at host.Url using the current access token, so they call
 * host.EnsureConnected first. Shared state that a test changes is put back in a finally block: the
 * size limit, the token, a blocking folder and a busy UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Platform.Hubs.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Symedor.RhinoPlugin;
using Symedor.Shared;
using Symedor.SharedRhino;
using Xunit;

namespace Symedor.Tests
{
    /// <summary>
    /// xUnit passes every test in the "Host" collection the same Host fixture, and the tests in one
    /// collection do not run in parallel. This matters because they share the static size limit,
    /// the access token and the UI thread.
    /// </summary>
    [Collection("Host")]
    public class CommandTests
    {
        // A 6 m x 4 m unit on a 3 m floor of a building placed at x = 10 m (README's example).
        private static readonly string BuildingsJson = (
            "[{'uuid':'#1','name':'B','position':{'x':10,'y':0,'z':0}," +
            "'blocks':[{'uuid':'#2','position':{'x':0,'y':0,'z':0},'floors':[{'uuid':'#3','height':3}]}]," +
            "'units':[{'uuid':'#4','name':'U','contour':[{'x':0,'y':0},{'x':6,'y':0},{'x':6,'y':4},{'x':0,'y':4}]}]," +
            "'layoutGroups':[{'uuid':'#5','variants':[{'uuid':'#6','name':'V','units':[{'sourceUnitId':'#4'}]}]}]," +
            "'layoutContainers':[{'blockId':'#2','layoutId':'#5','blockToFloorToLayoutVarianMap':{'#2':{'#3':'#6'}}}]}]")
            .Replace("#", "00000000-0000-0000-0000-00000000000");

        private readonly Host host;

        public CommandTests(Host host)
        {
            this.host = host;
        }

        /// <summary>
        /// A string is sent as Data unchanged; any other object is serialized. With no data, Data
        /// becomes "{}". A literal such as "null" therefore reaches the command as the text null,
        /// not as an empty payload.
        /// </summary>
        private static DataMessage Message(string command, object data = null) => new DataMessage
        {
            Command = command,
            Data = data as string ?? JsonConvert.SerializeObject(data ?? new { })
        };

        /// <summary>
        /// Calls the processor directly rather than over the hub, so the answer is the (message,
        /// code) pair the plug-in would send back.
        /// </summary>
        private static Task<(string returnMessage, string returnCode)> Send(string command, object data = null) =>
            SymedorCommand.Instance.SharedRhinoInterop.CommandProcessor(Message(command, data));

        /// <summary>The other version of the interop, in 005.</summary>
        private SharedRhinoInterop Interop005 => new SharedRhinoInterop(host.Ui);

        /// <summary>
        /// Fails with the returned message as the assertion text when the code is not "Ok", then
        /// parses the message as JSON for the caller.
        /// </summary>
        private static async Task<JToken> SendOk(string command, object data = null)
        {
            var (message, code) = await Send(command, data);
            Assert.True(code == "Ok", message);
            return JToken.Parse(message);
        }

        /// <summary>Sends with the hub's maximum message size lowered to a few bytes.</summary>
        private static async Task<T> PastMaximumSize<T>(Func<Task<T>> send)
        {
            // The limit is static, so it is saved and put back in finally, even when send throws.
            // Otherwise every later test would also see the 50-byte limit.
            long saved = ConnectionData.MaximumReceiveMessageSize;
            ConnectionData.MaximumReceiveMessageSize = 50;
            try
            {
                return await send();
            }
            finally
            {
                ConnectionData.MaximumReceiveMessageSize = saved;
            }
        }

        /// <summary>
        /// The assertions read from the document made here.
        /// DownloadBuildingPlacesLayoutBlocksScaledToTheDocumentUnits makes a second one before its
        /// checked command, so the tests assume commands act on the document created last.
        /// </summary>
        private static RhinoDoc NewDoc(UnitSystem units = UnitSystem.Millimeters) => RhinoDoc.Create(units, "t");

        /// <summary>
        /// The fifth point repeats the first, so the curve is closed and has four corners.
        /// </summary>
        private static PolylineCurve Outline(double x, double y) =>
            new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(x, 0, 0), new Point3d(x, y, 0), new Point3d(0, y, 0), new Point3d(0, 0, 0) });

        /// <summary>
        /// The true argument caps the extrusion, giving a closed box from the outline at the given
        /// height.
        /// </summary>
        private static Extrusion Box(double x, double y, double height) => Extrusion.Create(Outline(x, y), height, true);

        /// <summary>
        /// One quad face over four corners in counter-clockwise order starting at the origin;
        /// UploadMesh answers it as two triangles.
        /// </summary>
        private static Mesh Square(double size)
        {
            var mesh = new Mesh();
            mesh.AddVertex(0, 0, 0);
            mesh.AddVertex(size, 0, 0);
            mesh.AddVertex(size, size, 0);
            mesh.AddVertex(0, size, 0);
            mesh.AddFace(0, 1, 2, 3);
            return mesh;
        }

        /// <summary>
        /// Rounding to six decimals lets values converted from millimetres, such as 6000 × 0.001,
        /// compare exactly with 6.
        /// </summary>
        private static double[][] Points(IEnumerable<JToken> points, params string[] axes) =>
            points.Select(p => axes.Select(a => Math.Round((double)p[a], 6)).ToArray()).ToArray();

        /// <summary>
        /// Same corner order as Outline and Square, with no closing point: (0,0), (x,0), (x,y),
        /// (0,y).
        /// </summary>
        private static double[][] Rectangle(double x, double y) =>
            new[] { new[] { 0.0, 0 }, new[] { x, 0 }, new[] { x, y }, new[] { 0, y } };

        /// <summary>The same polygon, whichever corner it starts at.</summary>
        private static void SamePolygon(double[][] expected, IEnumerable<JToken> contour)
        {
            // Rotates the answer so it starts at expected[0]. For example,
            // [(6,0),(6,4),(0,4),(0,0)] gives start 3 and becomes [(0,0),(6,0),(6,4),(0,4)]. A
            // reversed winding still fails, and if the first corner is missing, FindIndex gives -1
            // and the list is compared unrotated.
            var actual = Points(contour, "x", "y");
            int start = Array.FindIndex(actual, p => p.SequenceEqual(expected[0]));
            Assert.Equal(expected, actual.Skip(start).Concat(actual.Take(start)));
        }

        private string Download(string name)
        {
            using (var http = new HttpClient())
            {
                // Sends the token the plug-in currently holds; the server accepts only tokens it
                // issued. GetStringAsync throws on a 404, so a missing stored file fails the test.
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", SymedorSettings.AccessToken);
                return http.GetStringAsync(host.Url + "api/common/temp/" + name).Result;
            }
        }

        /// <summary>
        /// mark is the log length taken just before a command, so only that command's lines are
        /// searched.
        /// </summary>
        private string LogSince(int mark) => host.CommandLine.Substring(mark);

        /// <summary>
        /// Single throws unless exactly one line starts with the prefix, so this also checks that
        /// the path was logged only once.
        /// </summary>
        private static string LoggedPath(string log, string prefix) =>
            log.Split('\n').Select(l => l.Trim()).Single(l => l.StartsWith(prefix)).Substring(prefix.Length);

        [Fact]
        public async Task GetSelectionAnswersIdAndTypeOfEachPickedObject()
        {
            var doc = NewDoc();
            // An empty document answers an empty array rather than Bad.
            Assert.Equal("[]", (await SendOk("GetSelection")).ToString(Formatting.None));
            var ids = new[] { doc.Objects.Add(Outline(1, 1)), doc.Objects.Add(Square(1)), doc.Objects.Add(Box(1, 1, 1)) };
            var answer = await SendOk("GetSelection");
            // Objects come back in the order they were added, and their types in the same order.
            Assert.Equal(ids, answer.Select(o => (Guid)o["id"]));
            Assert.Equal(new[] { "Curve", "Mesh", "Extrusion" }, answer.Select(o => (string)o["objectType"]));
        }

        [Fact]
        public async Task UploadSiteAnswersTheCurveCornersInMetresWithItsId()
        {
            var doc = NewDoc();
            // The mesh is there to show that UploadSite passes over it and answers the curve's id.
            doc.Objects.Add(Square(1));
            var id = doc.Objects.Add(Outline(6000, 4000));
            var answer = await SendOk("UploadSite");
            Assert.Equal(id, (Guid)answer["rid"]);
            SamePolygon(Rectangle(6, 4), answer["siteBuildingOutlinePolygon"]);
        }

        [Fact]
        public async Task UploadSiteTakesEachBrepCornerOnceAndAnswersBadWhenNothingIsPickable()
        {
            var doc = NewDoc();
            doc.Objects.Add(Square(1));
            // With only a mesh there is nothing to use as a site: the answer is Bad with an empty
            // object.
            Assert.Equal(("{}", "Bad"), await Send("UploadSite"));
            // Take(4) drops the closing point, so the face has four distinct corners. A repeated
            // corner in the answer would break the four-point comparison.
            var face = Outline(2000, 3000).ToPolyline().Take(4).ToList();
            var id = doc.Objects.Add(new Brep(new[] { face }));
            var answer = await SendOk("UploadSite");
            Assert.Equal(id, (Guid)answer["rid"]);
            SamePolygon(Rectangle(2, 3), answer["siteBuildingOutlinePolygon"]);
        }

        [Fact]
        public async Task UploadMeshAnswersTheRenderMeshesOfMeshableObjectsInMetres()
        {
            var doc = NewDoc();
            doc.Objects.Add(Square(2000));
            doc.Objects.Add(Outline(1000, 1000));
            doc.Objects.Add(Box(1000, 1000, 500));
            var meshes = (await SendOk("UploadMesh"))["meshes"];
            // The curve has no render mesh, so only the square mesh and the box are answered, in
            // the order they were added.
            Assert.Equal(2, meshes.Count());
            Assert.Equal(Rectangle(2, 2).Select(p => new[] { p[0], p[1], 0 }), Points(meshes[0]["vertices"], "x", "y", "z"));
            Assert.Equal("[[0,1,2],[0,2,3]]", meshes[0]["faces"].ToString(Formatting.None));
            var box = Points(meshes[1]["vertices"], "x", "y", "z");
            // Only the box's maximum corner is checked: 1000 × 1000 × 500 mm gives 1, 1, 0.5 m.
            Assert.Equal(new[] { 1, 1, 0.5 }, Enumerable.Range(0, 3).Select(a => box.Max(p => p[a])));
            Assert.NotEmpty(meshes[1]["faces"]);
        }

        [Fact]
        public async Task UploadMeshPastTheMaximumSizeUploadsTheMeshesAndAnswersTheStoredName()
        {
            host.EnsureConnected();
            NewDoc().Objects.Add(Square(2000));
            var answer = await PastMaximumSize(() => SendOk("UploadMesh"));
            // Past the limit the meshes are not sent inline; they are read back from the uploaded
            // file named in meshesFileName.
            Assert.Empty(answer["meshes"]);
            var stored = JToken.Parse(Download((string)answer["meshesFileName"]));
            Assert.Equal(Rectangle(2, 2).Select(p => new[] { p[0], p[1], 0 }), Points(stored[0]["vertices"], "x", "y", "z"));

            // An upload the API refuses is answered as a failure.
            string token = SymedorSettings.AccessToken;
            // "refused" was never issued by the server, so the upload is rejected. Both interops
            // must then answer Bad rather than an empty success.
            SymedorSettings.AccessToken = "refused";
            try
            {
                Assert.Equal("Bad", (await PastMaximumSize(() => Send("UploadMesh"))).returnCode);
                Assert.Equal("Bad", (await PastMaximumSize(() => Interop005.UploadMesh(Message("UploadMesh"), false))).Item2);
            }
            finally
            {
                SymedorSettings.AccessToken = token;
            }
        }

        [Fact]
        public async Task UploadMeshAsObjAnswersObjAndMtlOfTheMeshableObjects()
        {
            var doc = NewDoc();
            doc.Objects.Add(Outline(1000, 1000));
            doc.Objects.Add(Square(2000));
            var answer = await SendOk("UploadMeshAsObj");
            var lines = ((string)answer["obj"]).Split('\n');
            // Unlike UploadMesh, the OBJ keeps model units: the 2000 mm corner appears as 2000,
            // not 2.
            Assert.Equal(4, lines.Count(l => l.StartsWith("v ")));
            Assert.Contains("v 2000 2000 0", lines.Select(l => l.Trim()));
            // The curve adds no geometry: only the square's four vertices and its one face are
            // written.
            Assert.Single(lines, l => l.StartsWith("f "));
            Assert.Contains("newmtl ", (string)answer["mtl"]);
            Assert.Empty(answer["texturesFiles"]);
        }

        [Fact]
        public async Task UploadMeshAsObjPastTheMaximumSizeUploadsObjAndMtlAndAnswersTheirNames()
        {
            host.EnsureConnected();
            NewDoc().Objects.Add(Square(2000));
            var answer = await PastMaximumSize(() => SendOk("UploadMeshAsObj"));
            Assert.Equal("", (string)answer["obj"]);
            Assert.Equal("", (string)answer["mtl"]);
            Assert.Contains("v 2000 2000 0", Download((string)answer["objFileName"]));
            Assert.Contains("newmtl ", Download((string)answer["mtlFileName"]));
        }

        [Fact]
        public async Task DownloadMeshAsObjImportsTheInlineObjAsAMeshOnTheUiThread()
        {
            var doc = NewDoc();
            // While the UI thread is busy, the import waits for it.
            var busy = new ManualResetEventSlim();
            // This keeps the UI thread blocked until busy is set. The command runs on a pool
            // thread so the test can watch it wait.
            host.Ui.Post(_ => busy.Wait(), null);
            var reply = Task.Run(() => SendOk("DownloadMeshAsObj", new { obj = "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n" }));
            try
            {
                // The reply must still be pending after one second and the document still empty,
                // which shows the import is queued on the UI thread.
                Assert.NotSame(reply, await Task.WhenAny(reply, Task.Delay(1000)));
                Assert.Empty(doc.Objects.InOrder);
            }
            finally
            {
                // Released in finally so a failed assertion does not leave the UI thread blocked
                // for later tests.
                busy.Set();
            }
            await reply;
            var mesh = (Mesh)doc.Objects.InOrder.Single().Geometry;
            Assert.Equal(3, mesh.Vertices.Count);
            Assert.Single(mesh.Faces);

            // Neither an inline OBJ nor a stored name: nothing to import.
            Assert.Equal("Bad", (await Send("DownloadMeshAsObj")).returnCode);
            Assert.Single(doc.Objects.InOrder);
        }

        [Fact]
        public async Task DownloadMeshAsObjDownloadsStoredFilesAndOnlyTexturesInsideItsFolder()
        {
            host.EnsureConnected();
            var doc = NewDoc();
            string folder = FileUtils.GetTemporaryDirectory();
            File.WriteAllText(Path.Combine(folder, "m.obj"), "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nf 1 2 3 4\n");
            File.WriteAllText(Path.Combine(folder, "t.png"), "texture");
            var (names, ok, _) = await APIHelper.Instance.UploadTemporary(new List<string> { Path.Combine(folder, "m.obj"), Path.Combine(folder, "t.png") });
            // The local files are deleted so the command can only get them by downloading the
            // stored names (names[0] is the OBJ, names[1] the PNG).
            Directory.Delete(folder, true);
            Assert.True(ok);
            // A fresh name each run keeps a file left over from an earlier run from satisfying the
            // File.Exists check below.
            string escaping = "t2-" + Guid.NewGuid().ToString("N") + ".png";
            int mark = host.CommandLine.Length;
            await SendOk("DownloadMeshAsObj", new
            {
                objFileName = names[0],
                texturesFiles = new[]
                {
                    new { textureFileName = "../" + escaping, dataFileName = names[1] },
                    new { textureFileName = "tex.png", dataFileName = names[1] }
                }
            });
            Assert.Equal(4, ((Mesh)doc.Objects.InOrder.Single().Geometry).Vertices.Count);
            string log = LogSince(mark);
            Assert.Contains("Texture file name is not valid: ../" + escaping, log);
            // The "../" name is rejected and logged. This checks it was also not written one
            // folder up, in the system temporary folder.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), escaping)));
            // Exactly one texture is logged: the valid one, saved under its textureFileName beside
            // the downloaded OBJ and holding the uploaded bytes.
            string texture = LoggedPath(log, "Texture file: ");
            Assert.Equal("texture", File.ReadAllText(texture));
            Assert.Equal(Path.GetDirectoryName(LoggedPath(log, "Obj file: ")), Path.GetDirectoryName(texture));
            Assert.Equal("tex.png", Path.GetFileName(texture));
        }

        [Fact]
        public async Task UploadBuildingConvertsBlockInstancesInMetresAndSkipsOtherObjects()
        {
            var doc = NewDoc();
            int definition = doc.InstanceDefinitions.Add("house", "", Point3d.Origin, new GeometryBase[] { Box(6000, 4000, 3000) });
            var curve = doc.Objects.Add(Outline(1000, 1000));
            // Rotation about z by a quarter turn first, then a shift of (10000, 2000, 0) mm, since
            // the right-hand transform applies first.
            var place = Transform.Translation(new Vector3d(10000, 2000, 0)) * Transform.Rotation(Math.PI / 2, new Vector3d(0, 0, 1), Point3d.Origin);
            var id = doc.Objects.AddInstanceObject(definition, place);
            int mark = host.CommandLine.Length;
            var building = (await SendOk("UploadBuilding")).Single();
            // The curve is logged as skipped and does not appear among the answered buildings.
            Assert.Contains($"ObjId: [{curve}], ObjType: [Curve] => is not Rhino.DocObjects.InstanceObject", LogSince(mark));
            Assert.Equal(id, (Guid)building["uuid"]);
            Assert.Equal(new[] { 10.0, 2, 0 }, Points(new[] { building["position"] }, "x", "y", "z")[0]);
            var rotation = building["rotation"];
            // Only the sum of the x and z components is checked, so the quarter turn may be
            // answered in either one.
            Assert.Equal(Math.PI / 2, (double)rotation["x"] + (double)rotation["z"], 6);
            var floor = building["blocks"].Single()["floors"].Single();
            Assert.Equal(3, (double)floor["height"], 4);
            // The contour comes from the block's own geometry, 6000 × 4000 mm, so it is unrotated:
            // 6 × 4 m.
            SamePolygon(Rectangle(6, 4), floor["contour"]["contour"]);
        }

        [Fact]
        public async Task DownloadBuildingPlacesLayoutBlocksScaledToTheDocumentUnits()
        {
            var doc = NewDoc();
            // A machine where d:\ cannot be written: a folder takes that place.
            string blocked = Path.GetFullPath(@"d:\DownloadBuilding.json");
            File.Delete(blocked);
            Directory.CreateDirectory(blocked);
            try
            {
                Assert.Equal("Ok", Interop005.DownloadBuilding(Message("DownloadBuilding", BuildingsJson)).Item2);
                // A new document, so the objects checked below come only from the SendOk call, not
                // from the first interop.
                doc = NewDoc();
                await SendOk("DownloadBuilding", BuildingsJson);
            }
            finally
            {
                Directory.Delete(blocked);
            }
            var layout = (InstanceObject)doc.Objects.InOrder.Single();
            // Each unit's brep corners are moved first by the unit's placement inside the layout,
            // then by the layout's placement in the document.
            var corners = layout.InstanceDefinition.GetObjects().Cast<InstanceObject>().SelectMany(unit =>
                Brep.TryConvertBrep(unit.InstanceDefinition.GetObjects().Single().Geometry).Vertices.Select(v =>
                {
                    var p = v.Location;
                    p.Transform(unit.InstanceXform);
                    p.Transform(layout.InstanceXform);
                    return p;
                })).ToList();
            // The building at x = 10 m and the 6 × 4 m unit on a 3 m floor give corners from
            // (10000, 0, 0) to (16000, 4000, 3000) in millimetres.
            Assert.Equal(new[] { 10000.0, 0, 0 }, new[] { corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z) }.Select(v => Math.Round(v, 3)));
            Assert.Equal(new[] { 16000.0, 4000, 3000 }, new[] { corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z) }.Select(v => Math.Round(v, 3)));
        }

        [Fact]
        public async Task DownloadBuildingAnswersAnErrorWithBadOnInvalidJson()
        {
            var doc = NewDoc();
            // One is truncated JSON and the other is a literal null. Each must answer Bad with an
            // error text and add nothing to the document.
            foreach (var data in new[] { "[{'uuid':", "null" })
            {
                var (message, code) = await Send("DownloadBuilding", data);
                Assert.Equal("Bad", code);
                Assert.Contains("Error", message);
            }
            Assert.Empty(doc.Objects.InOrder);
        }

        [Fact]
        public async Task BuildingsRoundTripKeepsContoursHeightsAndPosition()
        {
            NewDoc();
            await SendOk("DownloadBuilding", BuildingsJson);
            // Uploads what DownloadBuilding just placed, so the building id, position, floor
            // height and contour must survive both conversions.
            var building = (await SendOk("UploadBuilding")).Single();
            Assert.Equal(new[] { 10.0, 0, 0 }, Points(new[] { building["position"] }, "x", "y", "z")[0]);
            var floor = building["blocks"].Single()["floors"].Single();
            Assert.Equal(3, (double)floor["height"], 4);
            SamePolygon(Rectangle(6, 4), floor["contour"]["contour"]);
        }

        [Fact]
        public async Task CurrentScaleFactorAnswersMetresPerModelUnit()
        {
            NewDoc();
            // Metres per model unit: 0.001 for millimetres and 0.3048 for feet, checked to 12
            // decimals.
            Assert.Equal(0.001, (double)(await SendOk("CurrentScaleFactor"))["scaleFactor"], 12);
            NewDoc(UnitSystem.Feet);
            Assert.Equal(0.3048, (double)(await SendOk("CurrentScaleFactor"))["scaleFactor"], 12);
        }
    }
}
