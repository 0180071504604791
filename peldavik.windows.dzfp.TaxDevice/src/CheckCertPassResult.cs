/*
 * Six outcome codes for a password check: five error kinds plus Password_Success.
 */
namespace peldavik.windows.dzfp.TaxDevice
{
    public enum CheckCertPassResult
    {
        Empty_Error,
        Skpkl_Error,
        CertPass_Error,
        BWSvrKey_Error,
        Error_Unkonwn,
        Password_Success
    }
}
