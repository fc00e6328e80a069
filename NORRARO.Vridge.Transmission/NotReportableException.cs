/*
 * Wraps another exception, keeping its message and setting it as the inner exception.
 */
using System;

namespace NORRARO.Vridge.Transmission
{
    class NotReportableException : Exception
    {
        public NotReportableException(Exception x) : base(x.Message, x) { }
    }
}
