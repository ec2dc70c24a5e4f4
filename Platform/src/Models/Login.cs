namespace Models
{
    /// <summary>
    /// Answer of the token endpoint; lifetimes are in seconds.
    /// </summary>
    public class ExportLogin
    {
        public string Access_Token { get; set; }
        public long Expires_In { get; set; }
        public string Refresh_Token { get; set; }
        public long Refresh_Expires_In { get; set; }
    }

    public class Profile
    {
        public string Id { get; set; }
        public string FirstName { get; set; }
    }
}
