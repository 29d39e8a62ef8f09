namespace obvaRix.Exceptions
{
    public class InactiveCenterException : ElrirelServiceException
    {
        public override string FriendlyMessage
        {
            get
            {
                return
                    "ELRIREL Records indicate that this center is inactive.  Please contact ELRIREL Tech Support.";
            }
        }

        /// <summary>
        /// Creates a bad center request.
        /// </summary>
        /// <param name="httpResponseCode">The http response code</param>
        /// <param name="httpResponseMessage">The http response message</param>
        public InactiveCenterException(int httpResponseCode = 200, string httpResponseMessage = "")
        {
            // Fixed to "Center" like BadGuidException, since no service name is taken.
            ServiceName = "Center";
            HttpResponseCode = httpResponseCode;
            HttpResponseMessage = httpResponseMessage;
            // -1002 identifies this type; the other service exceptions use -1001, -1003 and -1004.
            HResult = -1002;
        }
    }
}
