namespace obvaRix.Exceptions
{
    /// <summary>
    /// This exception is raised when the ELRIREL web service is either not running or not responding.
    /// </summary>
    public class ServiceNotRespondingException : ElrirelServiceException
    {
        public override string FriendlyMessage
        {
            // With serviceName "Event" this reads "Unable to find Event service. Service is down
            // or not responding."
            get { return string.Format("Unable to find {0} service. Service is down or not responding.", ServiceName); }
        }
        
        /// <summary>
        /// Creates a service not responding exception.
        /// </summary>
        /// <param name="serviceName">The name of the ELRIREL web service.  Ex: Event.</param>
        public ServiceNotRespondingException(string serviceName, int httpResponseCode = 200, string httpResponseMessage = "")
        {
            ServiceName = serviceName;
            HttpResponseCode = httpResponseCode;
            HttpResponseMessage = httpResponseMessage;
            // -1004 marks an unreachable service.
            HResult = -1004;
        }
    }
}
