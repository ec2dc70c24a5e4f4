namespace Platform.Hubs.Models
{
    /// <summary>
    /// This contains all the commands that can be sent and recieved by the signalR hub
    /// USER SENDS COMMAND -> SERVER RECIEVES COMMAND -> CHUNKED FILES OF DATA FORWARDED TO GROUP
    /// RESULTCOMMAND -> BETWEEN SENDER AND SERVER
    /// </summary>
    public enum CommandType
    {
        /// <summary>
        /// JUST FOR TESTING
        /// </summary>
        Test,
        /// <summary>
        /// THIS ONE SIMPLE COMMAND TO RETURN ALL INFO ON CONNECTED CLIENTS
        /// </summary>
        Info,

        /// <summary>
        /// THIS ONE COMMAND TO UPLOAD A .JSON THAT REPRESENTS THE COMPONENTS OF A BUILDING
        /// </summary>
        UploadBuilding,

        /// <summary>
        /// THIS ONE COMMAND TO UPLOAD A .JSON THAT REPRESENTS THE COMPONENTS OF A SITE
        /// </summary>
        UploadSite,

        /// <summary>
        /// THIS ONE COMMAND TO UPLOAD A .JSON THAT REPRESENTS THE MESH
        /// </summary>
        UploadMesh,

        /// <summary>
        /// THIS GETS THE SELECTED OBJECTS AS THE BUILDING STRUCTURE MODULE
        /// </summary>
        GetSelection,

        /// <summary>
        /// A COMMAND TO SAY THAT A CLIENT HAS LEAVE THE HUB (THIS WILL BE SENT TO SERVER AND FORWARED TO CONNECTED CLIENT)
        /// </summary>
        Disconnected,
        /// <summary>
        /// A COMMAND THAT IS SENT BETWEEN A CLIENT AND SERVER TO IDENTIFY THAT A COMMAND RESULT IS BEING SENT
        /// </summary>
        CommandResult,
        /// <summary>
        /// These members carry no explicit values, so each takes its position as its number,
        /// counting from Test as 0. Adding or moving a member anywhere but the end renumbers every
        /// later one.
        /// </summary>
        UploadMeshAsObj,
        DownloadMeshAsObj,
        DownloadBuilding,
        CurrentScaleFactor,

        /// <summary>
        /// If commands travel as numbers, a client built against a different member order reads
        /// them as other commands. Peers must share this exact order.
        /// </summary>
        RevitImportBuilding,
        RevitExportUnitsPresetCreate,
        RevitExportSelectedUnits,
        RevitExportGetUnitsPreset,
        RevitExportPutUnitsPreset,
        RevitExportUnitsUploadFiles,
        RevitExportGetUnitsMeshes,
        RevitExportUnitsPresetExport,
        RevitViewActivatedEvent,
        /// <summary>
        /// InitToken sits among the Revit commands, so its number depends on every member above it.
        /// </summary>
        InitToken,
        RevitGetNamesMapper,
        RevitPutNamesMapper,
        RevitCheckTemplates,
        RevitProgressMessage,
        RevitExportBuilding,
        RevitExportConstructionSite,
        RevitExportTerrain,
        RevitImportTerrain,
        RevitSaveDoc,
        RevitDataCentersExportUnitsPresetCreate,
        RevitDataCentersExportSelectedUnits,
        RevitExportRevitModel,
        RevitImportRevitModel,
        RevitExportMaterialData,

        /// <summary>
        /// Append new commands after this one to keep the existing numbers stable.
        /// </summary>
        RevitDataCentersImportRawModel
    }
}
