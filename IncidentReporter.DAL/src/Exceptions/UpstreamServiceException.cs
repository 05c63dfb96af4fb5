/*
 * Exception with the three usual constructor shapes (none, a message, or a message and an inner
 * exception), each passing its arguments to Exception.
 */
using System;

namespace IncidentReporter.DAL.Exceptions
{
    public class UpstreamServiceException : Exception
    {
        public UpstreamServiceException() : base()
        {

        }

        public UpstreamServiceException(string msg) : base(msg)
        {

        }

        public UpstreamServiceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
