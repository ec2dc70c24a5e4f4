using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Models.Architecture.Common;
using Models.Externals.Revit;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using SpatialUtils;
using Symedor.GrasshopperPlugin;
using Xunit;
using Outputs = System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.IList>>;

namespace Symedor.Tests
{
    [Collection("Host")]
    public class GrasshopperTests
    {
        private const double Ft = 304.8;
        private const string F0 = "{0;0;0;0}", S0 = "{0;0;0;0;0}";
        private readonly Host host;

        public GrasshopperTests(Host host)
        {
            this.host = host;
        }

        private static JObject Sample() =>
            JObject.Parse(File.ReadAllText(Path.Combine(Host.Root, "stubs", "SymedorServer", "Data", "1_project1_option1.json")));

        private static JToken Building(JObject model) => model["massing"]["buildings"][0];

        // As the host's Grasshopper command, in a fresh Millimeters document.
        private Outputs Solve(string model)
        {
            Outputs outputs = null;
            host.Run(() =>
            {
                RhinoDoc.Create(UnitSystem.Millimeters, "t");
                outputs = new REMGeomentryComponent().Solve(new object[] { model })
                    .ToDictionary(o => o.Key, o => o.Value.ToDictionary(b => b.Key.ToString(), b => b.Value));
            });
            return outputs;
        }

        private static string Shape(Outputs outputs) =>
            string.Join(" ", outputs.Select(o => o.Key + ":" + string.Join(",", o.Value.Select(b => b.Key + "=" + b.Value.Count))));

        private static void AssertFeet(IList items, params double[] feet) =>
            ConverterTests.AssertPoints(items.Cast<object>().SelectMany(o => o is Line l ? new[] { l.From, l.To } : ((Polyline)o).ToArray()), Ft, feet);

        [Fact]
        public void SampleModelGivesTwentyOneTreesInMillimetres()
        {
            var o = Solve(Sample().ToString());
            string op = "{0;0;0;0;0}=1,{0;0;0;0;1}=0", uop = "{0;0;0;0;0;0}=0";
            Assert.Equal($"Errors:{{0}}=0 Heights:{F0}=1 Slabs:{S0}=1 Walls:{F0}=2 WallTypes:{F0}=2 Openings:{op} OpeningTypes:{op} "
                + $"OpeningNames:{op} OpeningHeights:{op} UnitContours:{F0}=1 UnitTypes:{F0}=1 UnitWalls:{S0}=1 UnitOpenings:{uop} "
                + $"UnitOpeningTypes:{uop} UnitOpeningNames:{uop} UnitOpeningHeights:{uop} SlabIds:{S0}=1 WallIds:{F0}=2 "
                + $"UnitWallIds:{S0}=1 Roofs: RoofIds:", Shape(o));
            Assert.Equal(10 * Ft, (double)o["Heights"][F0][0], 2);
            AssertFeet(o["Slabs"][S0], 0, 0, 0, 30, 0, 0, 30, 30, 0, 0, 30, 0, 0, 0, 0);
            Assert.Equal(1, o["SlabIds"][S0][0]);
            AssertFeet(o["Walls"][F0], 0, 0, 0, 30, 0, 0, 30, 0, 0, 30, 30, 0);
            Assert.Equal(new[] { "Exterior Wall", "Exterior Wall" }, o["WallTypes"][F0].Cast<string>());
            Assert.Equal(new[] { 1, 2 }, o["WallIds"][F0].Cast<int>());
            AssertFeet(o["Openings"][S0], 13, 0, 3, 17, 0, 3);
            Assert.Equal("Window", o["OpeningTypes"][S0][0]);
            Assert.Equal("Window 4x5", o["OpeningNames"][S0][0]);
            Assert.Equal(5 * Ft, (double)o["OpeningHeights"][S0][0], 2);
            AssertFeet(o["UnitContours"][F0], 0, 0, 0, 15, 0, 0, 15, 15, 0, 0, 15, 0, 0, 0, 0);
            Assert.Equal("Apartment", o["UnitTypes"][F0][0]);
            AssertFeet(o["UnitWalls"][S0], 0, 0, 0, 15, 0, 0);
            Assert.Equal(11, o["UnitWallIds"][S0][0]);
        }

        [Fact]
        public void EmptyOrInvalidModelGivesOnlyAnError()
        {
            foreach (var model in new[] { "{}", "{'massing':{'buildings':[]}}", "{'massing':" })
            {
                var o = Solve(model);
                Assert.Single(o["Errors"]["{0}"]);
                Assert.All(o.Skip(1), t => Assert.Empty(t.Value));
            }
            Assert.Equal("Revit Export Model is null or empty!", Solve("{}")["Errors"]["{0}"][0]);
            // No input sets no output.
            Assert.All(Solve(null), t => Assert.Empty(t.Value));
        }

        private static JToken J(string json) => JToken.Parse(json);

        private static void Add(JToken array, string json) => ((JArray)array).Add(J(json));

        [Fact]
        public void FloorWithoutLevelOrWithUnknownUnitGivesAnErrorForItsPathAndOtherFloorsComeOut()
        {
            var m = Sample();
            var b = Building(m);
            Add(b["levels"], "{'id':2,'elevation':10.0}");
            foreach (var (z, unit) in new[] { ("10.002", "u1"), ("10.0005", "unknown") })
            {
                Add(b["blocks"][0]["floors"], "{'height':3,'contours':[{'polygon':[{'x':0,'y':0,'z':" + z + "}]}],'units':[{'uuid':'" + unit
                    + "','origin':{'origin':{'x':0,'y':0,'z':0}}}]}");
            }
            var o = Solve(m.ToString());
            var errors = o["Errors"]["{0}"].Cast<string>().ToList();
            Assert.Equal(2, errors.Count);
            Assert.StartsWith("Path[0,0,0,1] cannot find a level with floorElevation", errors[0]);
            Assert.StartsWith("Path[0,0,0,2] failed:", errors[1]);
            // Floor 2 matches level 2 within 0.001 ft.
            Assert.Equal(new[] { F0, "{0;0;0;2}" }, o["Heights"].Keys);
            Assert.Equal(new[] { F0 }, o["UnitContours"].Keys);
        }

        [Fact]
        public void OpeningsLieAlongTheirWallAtFloorElevationPlusOffset()
        {
            var m = Sample();
            var b = Building(m);
            b["origin"]["origin"] = J("{'x':1,'y':2,'z':0}");
            b["levels"][0]["elevation"] = 10;
            b["blocks"][0]["floors"][0]["contours"][0]["polygon"] = J("[{'x':0,'y':0,'z':10}]");
            b["blocks"][0]["floors"][0]["units"][0]["origin"]["origin"] = J("{'x':5,'y':5,'z':99}");
            b["walls"][0]["geom"] = J("[[0,0],[30,40]]");
            b["walls"][0]["openings"] = J("[{'width':5,'offset':2,'centRelatPos':0.2}]");
            m["massing"]["units"][0]["definition"]["walls"][0]["openings"] = J("[{'type':'Door','assetIdentity':'D1','width':3,'height':7,'offset':1,'centRelatPos':0.5}]");
            var o = Solve(m.ToString());
            Assert.Empty(o["Errors"]["{0}"]);
            AssertFeet(o["Walls"][F0], 1, 2, 10, 31, 42, 10, 31, 2, 10, 31, 32, 10);
            // Centre at 0.2 of the 50 ft wall, (6, 8); 2.5 ft each side along (0.6, 0.8); 10 + 2 ft up.
            AssertFeet(o["Openings"][S0], 5.5, 8, 12, 8.5, 12, 12);
            // Unit wall (0,0)-(15,0), unit at (5,5), building at (1,2).
            const string u = "{0;0;0;0;0;0}";
            AssertFeet(o["UnitOpenings"][u], 12, 7, 11, 15, 7, 11);
            Assert.Equal("Door", o["UnitOpeningTypes"][u][0]);
            Assert.Equal("D1", o["UnitOpeningNames"][u][0]);
            Assert.Equal(7 * Ft, (double)o["UnitOpeningHeights"][u][0], 2);
        }

        [Fact]
        public void SlabRingsCloseAndHolesFollowTheOuterRingAndRoofSlabsGoToRoofs()
        {
            var m = Sample();
            var b = Building(m);
            b["slabs"][0]["geometry"]["openings"] = J("[{'polygon':[{'x':10,'y':10,'z':0},{'x':20,'y':10,'z':0},{'x':20,'y':20,'z':0}]}]");
            Add(b["levels"], "{'id':2,'elevation':10.0}");
            var roof = "{'polygon':[{'x':0,'y':0,'z':10},{'x':30,'y':0,'z':10},{'x':30,'y':30,'z':10}]}";
            Add(b["blocks"][0]["floors"], "{'isRoof':true,'roofs':[" + roof + "]}");
            Add(b["slabs"], "{'id':5,'isRoof':true,'location':{'block':1,'level':2},'geometry':" + roof + "}");
            var o = Solve(m.ToString());
            Assert.Empty(o["Errors"]["{0}"]);
            Assert.Equal(new[] { S0 }, o["Slabs"].Keys);
            // Closed rings, the hole after the outer one.
            AssertFeet(o["Slabs"][S0], 0, 0, 0, 30, 0, 0, 30, 30, 0, 0, 30, 0, 0, 0, 0, 10, 10, 0, 20, 10, 0, 20, 20, 0, 10, 10, 0);
            AssertFeet(o["Roofs"]["{0;0;0;1;0}"], 0, 0, 10, 30, 0, 10, 30, 30, 10, 0, 0, 10);
            Assert.Equal(5, o["RoofIds"]["{0;0;0;1;0}"][0]);
            // The first line runs from the last point to the first.
            var cs = new OriginDefinition { Origin = new Position() }.GetCS();
            var ring = ConvertersRem.GetSlabs(cs, new List<SlabDefinitionV2> { b["slabs"][0].ToObject<SlabDefinitionV2>() }, (float)Ft)[0].contours[0];
            AssertFeet(new[] { ring[0] }, 0, 30, 0, 0, 0, 0);
        }
    }
}
