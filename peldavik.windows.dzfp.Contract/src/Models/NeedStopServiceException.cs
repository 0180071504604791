/*
 * Exception that carries only a message and adds no members of its own.
 */
using System;

namespace peldavik.windows.dzfp.Contract.Models
{
    public class NeedStopServiceException:Exception
    {
        public NeedStopServiceException(string errormsg):base(errormsg) {}
    }
}
