namespace Platform.Hubs.Models
{
    /// <summary>
    /// USED FOR THE COMMANDRESULT FOR IF THE COMMAND THAT WAS SENT RETURNED SUCCESSFULLY OF NOT
    /// OK-> COMMAND SUCCESFUL
    /// BAD->FAILURE OR SOME ERROR WITH COMMAND
    /// </summary>
    public enum ResultCode
    {
        /// <summary>
        /// Ok is 0, the default, so an unset ResultCode reads as success.
        /// </summary>
        Ok,
        Bad
    }
}
