/*
 * Base error carrying a user-facing message, the service name and HTTP response details.
 */
using System;

namespace obvaRix.Exceptions
{
    public abstract class ElrirelServiceException : Exception
    {
        public abstract string FriendlyMessage { get; }
        public string ServiceName;
        public int HttpResponseCode;
        public string HttpResponseMessage;
    }
}
