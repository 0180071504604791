/*
 * T is declared out, so for reference types an ITaxResultParser<Derived> converts to
 * ITaxResultParser<Base>.
 */
namespace peldavik.windows.dzfp.Contract.Interfaces
{
    public interface ITaxResultParser<out T>
    {
        T DoParser(string content);
    }
}
