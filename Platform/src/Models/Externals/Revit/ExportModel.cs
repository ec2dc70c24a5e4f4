using System.Collections.Generic;
using Models.Architecture.Common;

namespace Models.Externals.Revit
{
    /// <summary>
    /// The Revit export model; lengths are in feet.
    /// </summary>
    public class ExportModel
    {
        public MassingDefinition Massing { get; set; }
    }

    public class MassingDefinition
    {
        public List<BuildingDefinition> Buildings { get; set; }
        public List<UnitItem> Units { get; set; }
    }

    public class BuildingDefinition
    {
        public OriginDefinition Origin { get; set; }
        public List<BlockDefinition> Blocks { get; set; } = new List<BlockDefinition>();
        public List<SlabDefinitionV2> Slabs { get; set; } = new List<SlabDefinitionV2>();
        public List<WallDef2Revit> Walls { get; set; } = new List<WallDef2Revit>();
        public List<LevelDefinition> Levels { get; set; } = new List<LevelDefinition>();
    }

    /// <summary>
    /// The local frame of a building or a floor unit: its origin, with the world axes.
    /// </summary>
    public class OriginDefinition
    {
        public Position Origin { get; set; }

        public OriginDefinition DeepCopy()
        {
            return new OriginDefinition { Origin = new Position { X = Origin.X, Y = Origin.Y, Z = Origin.Z } };
        }
    }

    public class BlockDefinition
    {
        public int Id { get; set; }
        public List<FloorDefinition> Floors { get; set; } = new List<FloorDefinition>();
    }

    public class LevelDefinition
    {
        public int Id { get; set; }
        public double Elevation { get; set; }
    }

    public class LocationDefinition
    {
        public int Block { get; set; }
        public int Level { get; set; }
    }

    public class FloorDefinition
    {
        public bool IsRoof { get; set; }
        public List<FloorContourDefinition> Contours { get; set; } = new List<FloorContourDefinition>();
        public List<FloorContourDefinition> Roofs { get; set; } = new List<FloorContourDefinition>();
        public float Height { get; set; }
        public List<FloorUnit> Units { get; set; } = new List<FloorUnit>();
    }

    public class PolygonDefinition
    {
        public List<Position> Polygon { get; set; }
    }

    /// <summary>
    /// An outer polygon with optional hole polygons.
    /// </summary>
    public class FloorContourDefinition : PolygonDefinition
    {
        public List<PolygonDefinition> Openings { get; set; }
    }

    /// <summary>
    /// Places the massing unit whose Uuid matches.
    /// </summary>
    public class FloorUnit
    {
        public string Uuid { get; set; }
        public OriginDefinition Origin { get; set; }
    }

    public class SlabDefinitionV2
    {
        public int Id { get; set; }
        public bool IsRoof { get; set; }
        public LocationDefinition Location { get; set; }
        public FloorContourDefinition Geometry { get; set; }
    }

    /// <summary>
    /// Geom[0] and Geom[1] are the start and end of the wall, each at least x and y.
    /// </summary>
    public class UnitWallDef2Revit
    {
        public int Id { get; set; }
        public List<List<float>> Geom { get; set; }
        public List<UnitOpeningDefRevit> Openings { get; set; }
        public bool IsInsideGroup { get; set; }
    }

    public class WallDef2Revit : UnitWallDef2Revit
    {
        public string Type { get; set; }
        public bool IsRoof { get; set; }
        public LocationDefinition Location { get; set; }
    }

    /// <summary>
    /// CentRelatPos is the centre's fraction of the wall length from Geom[0]; Offset is the sill
    /// height above the floor.
    /// </summary>
    public class UnitOpeningDefRevit
    {
        public string Type { get; set; }
        public string AssetIdentity { get; set; }
        public float Height { get; set; }
        public float Width { get; set; }
        public float CentRelatPos { get; set; }
        public float Offset { get; set; }
    }

    /// <summary>
    /// Polygon is the unit outline in unit-local coordinates.
    /// </summary>
    public class UnitItem
    {
        public string Uuid { get; set; }
        public string Type { get; set; }
        public List<Position> Polygon { get; set; }
        public UnitDefinition Definition { get; set; }

        public bool HasBody()
        {
            return Definition != null;
        }
    }

    public class UnitDefinition
    {
        public List<UnitWallDef2Revit> Walls { get; set; }
        public List<UnitWallDef2Revit> Lines { get; set; }
    }
}
