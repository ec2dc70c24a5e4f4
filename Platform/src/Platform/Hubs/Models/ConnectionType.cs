namespace Platform.Hubs.Models
{
    /// <summary>
    /// THIS IS A LIST OF CLIENTS THAT CAN CONNECT TO THE HUB
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// Web is 0, so an unset ConnectionType reads as Web.
        /// </summary>
        Web,
        Revit,
        Rhino,
        Grasshopper,
        Sketchup
    }
}
