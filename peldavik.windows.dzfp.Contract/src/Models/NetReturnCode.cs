/*
 * Integer result codes 0 and -1, exposed as static readonly fields rather than constants.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
    public class NetReturnCode
    {
        public static readonly int Success = 0;
        public static readonly int Error = -1;
    }
}
