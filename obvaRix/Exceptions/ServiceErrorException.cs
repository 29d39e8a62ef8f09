namespace obvaRix.Exceptions
{
    /// <summary>
    /// This exception is raised when a {Service} service returns an error response indicating a
    /// general error.
    /// </summary>
    public class ServiceErrorException : ElrirelServiceException
    {
        public override string FriendlyMessage
        {
            // With serviceName "Event" this reads "Event service encountered a technical error.";
            // a null name leaves the text starting with " service".
            get { return string.Format("{0} service encountered a technical error.", ServiceName); }
        }
        
        /// <summary>
        /// Creates a general error while calling a ELRIREL web service.
        /// </summary>
        /// <param name="serviceName">The name of the ELRIREL web service.  Ex: Event.</param>
        /// <param name="httpResponseCode">The http reponse code.</param>
        /// <param name="httpResponseMessage">The http response message.</param>
        public ServiceErrorException(string serviceName, int httpResponseCode = 200,string httpResponseMessage = "")
        {
            ServiceName = serviceName;
            HttpResponseCode = httpResponseCode;
            HttpResponseMessage = httpResponseMessage;
            // -1003 marks a general service error.
            HResult = -1003;
        }
    }
}
