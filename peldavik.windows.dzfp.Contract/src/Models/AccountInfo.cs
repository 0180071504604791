/*
 * Carries a user name and password pair as two settable strings.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
    public class AccountInfo
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
