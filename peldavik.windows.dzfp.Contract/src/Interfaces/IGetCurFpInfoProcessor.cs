/*
 * Contract whose single method takes a GetCurFpInfoParam and returns a bool.
 */
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.Contract.Interfaces
{
    public interface IGetCurFpInfoProcessor
    {
       bool GetCurFpInfoFun(GetCurFpInfoParam apply);
    }
}
