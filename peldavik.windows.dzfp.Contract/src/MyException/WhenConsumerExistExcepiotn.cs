/*
 * Exception that carries only a message and adds no members of its own.
 */
using System;

namespace peldavik.windows.dzfp.Contract.MyException
{
    public class WhenConsumerExistExcepiotn : Exception
    {
        public WhenConsumerExistExcepiotn(string message) : base(message) { }
    }
}
