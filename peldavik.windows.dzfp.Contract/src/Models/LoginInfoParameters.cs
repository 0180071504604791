/*
 * Carries a user code, a password and a default password, plus two booleans for remembering the
 * user code and password.
 */
namespace peldavik.windows.dzfp.Contract.Models
{

    public class LoginInfoParameters
    {
        public string UserCode { get; set; }
        public string Password { get; set; }
        public string DefaultPassword { get; set; }
        public bool rememberUserCode { get; set; }
        public bool rememberPassword { get; set; }
    }
}
