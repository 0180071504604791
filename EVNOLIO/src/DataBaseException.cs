/*
 * Exception that carries, besides its message, the Fpxx it was raised for, exposed read-only
 * through Fp.
 */
using System;
using EVNOLIO.Print;

namespace EVNOLIO
{
    public class DataBaseException : Exception
    {
        private Fpxx fp;

        public Fpxx Fp
        {
            get { return fp; }
        }

        public DataBaseException(string message, Fpxx fp) : base(message)
        {
            this.fp = fp;
        }
    }
}
