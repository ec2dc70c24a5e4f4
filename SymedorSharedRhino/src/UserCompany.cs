/*
 * Holds one company record as read from the account service's companies endpoint.
 */
namespace Symedor.SharedRhino
{
    public class UserCompany
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public bool HasLogo { get; set; }
    }
}
