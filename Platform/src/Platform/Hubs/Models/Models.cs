/*
 * Data shapes exchanged over the hub as JSON, plus case-insensitive string matching against enum
 * names. ConnectionData describes one connection and uses IsValid to decide whether it carries a
 * usable company and token. DataMessage pairs a command name with a string payload. The Import and
 * Export classes carry per-command arguments and results. Helper tests a type or code string
 * against an enum member's name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Platform.Hubs.Models;

#region HUB Model Classes

public class ClientSubscribeMessagePayload
{
    public List<string> SubscribeToSharedOptionIds { get; set; }
}

public class ConnectionData
{
    /// <summary>
    /// 10485760 equals 10 × 1024 × 1024.
    /// </summary>
    public static long MaximumReceiveMessageSize = 10485760;

    public string? ConnectionId { get; set; }

    public string? Type { get; set; }

    public long? Company { get; set; }

    public string? CompanyName { get; set; }

    public string? BindTo { get; set; }

    public string? Version { get; set; }

    public string? AccessToken { get; set; }

    /// <summary>
    /// Company must be set and at least 0, and AccessToken must be non-empty; e.g. Company 0 with
    /// any non-empty token passes, while Company -1 or null fails whatever the token.
    /// </summary>
    public bool IsValid()
    {
        if (Company is null || Company <= -1)
            return false;
        return string.IsNullOrEmpty(AccessToken) == false;
    }
}

public sealed class DataMessage
{
    /// <summary>
    /// Structured payloads travel as serialized JSON inside this string, as the CommandResult
    /// replies built with AsJson show; the null! initializers only silence nullable warnings.
    /// </summary>
    public string Data { get; set; } = null!;

    public string Command { get; set; } = null!;
}

public class ReceivedMessage
{
    public object? Data { get; set; }

    public Guid CorrelationId { get; set; }

    public string? Message { get; set; }

    public string? Code { get; set; }
}

public class ConnectionMessage
{
    public long? Company { get; set; }

    public string? AccessToken { get; set; }
}

public sealed class ExportingBuildingData
{
}

public sealed class ImportTerrainData
{
    /// <summary>
    /// global:: starts lookup at the root namespace, since inside Platform.Hubs.Models a bare
    /// Models would resolve to this enclosing namespace.
    /// </summary>
    public List<global::Models.Architecture.Common.Position>? Points { get; set; }
    public bool IsAsking { get; set; }
}

public sealed class ImportBuildingData
{
    [Obsolete] public string ProjectId { get; set; } = string.Empty;

    [Obsolete] public string OptionId { get; set; } = string.Empty;

    public string ProjectName { get; set; } = string.Empty;
    public long? CompanyId { get; set; }
    /// <summary>
    /// JToken keeps the exported model as raw JSON of any shape instead of binding it to a type.
    /// </summary>
    public JToken? ExportModel { get; set; }
    public string? Token { get; set; }
}

public sealed class ImportRevitModelData
{
    public string pathForDebugModel { get; set; } = string.Empty;
    public JToken? ExportModel { get; set; }
}

public class ExportTemplatesData
{
    public List<string> TemplateNames { get; set; } = null!;
}

public class ExportBaseData
{
    public bool IsGeneratingMeshes { get; set; }
    public bool IsAsking { get; set; }
    public bool? IsInFeet { get; set; }
}

public sealed class ExportUnitsData : ExportBaseData
{
    public bool IsNonSelectGroups { get; set; }

    public List<string> Units { get; set; } = new();
}

public sealed class MeshData
{
    public string Obj { get; set; } = string.Empty;
    public string ObjFileName { get; set; } = string.Empty;
    public string Mtl { get; set; } = string.Empty;
    public string MtlFileName { get; set; } = string.Empty;
    public List<FileData> TexturesFiles { get; set; } = new();
}

public sealed class FileData
{
    public string TextureFileName { get; set; } = string.Empty;
    public string DataFileName { get; set; } = string.Empty;
}

public sealed class MeshData<T> where T : class
{
    public List<T> meshes { get; set; } = new();
    public string meshesFileName { get; set; } = string.Empty;
}

public static class Helper
{
    /// <summary>
    /// Lowers both sides before comparing and returns false for null or empty input; e.g. "WEB"
    /// matches ConnectionType.Web, "" matches nothing.
    /// </summary>
    public static bool IsWeb(this string? connectionType)
    {
        return string.IsNullOrEmpty(connectionType) == false && connectionType.ToLower()
            .Equals(ConnectionType.Web.ToString().ToLower());
    }

    public static bool IsThisType(this string? connectionType, ConnectionType type)
    {
        return string.IsNullOrEmpty(connectionType) == false && connectionType.ToLower()
            .Equals(type.ToString().ToLower());
    }

    /// <summary>
    /// These overloads differ only in the enum type; this one is how reply Code strings such as
    /// "Ok" are checked against ResultCode.
    /// </summary>
    public static bool IsThisType(this string? connectionType, ResultCode type)
    {
        return string.IsNullOrEmpty(connectionType) == false && connectionType.ToLower()
            .Equals(type.ToString().ToLower());
    }

    public static bool IsThisType(this string? connectionType, CommandType type)
    {
        return string.IsNullOrEmpty(connectionType) == false && connectionType.ToLower()
            .Equals(type.ToString().ToLower());
    }
}

#endregion
