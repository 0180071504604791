/*
 * Contract whose single method handles a GetFpHmDmV2Param and returns nothing.
 */
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.Contract.Interfaces
{
    public interface IGetFpHmDmV2Processor
    {
        void GetHmDmV2Fun(GetFpHmDmV2Param apply);
    }
}
