/*
 * Contract for token strategies; each reports success as a bool.
 */
namespace peldavik.windows.dzfp.GatherEinvoice
{
    public abstract class TokenAbstract
    {
        public abstract bool GetToken();
        public abstract bool GetTokenFromTax();
    }
}
