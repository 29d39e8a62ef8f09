namespace obvaRix.Exceptions
{
    /// <summary>
    /// This exception is used to indicate a mismatch between ELRIREL Records and the local
    /// GUID for the center.
    /// </summary>
    public class BadGuidException : ElrirelServiceException
    {
        public string LocalGuid;

        public override string FriendlyMessage
        {
            get
            {
                return
                    "ELRIREL Records indicate that this center is registered to another database.  Please contact ELRIREL Tech Support.";
            }
        }

        /// <summary>
        /// Creates a bad center request.
        /// </summary>
        /// <param name="localGuid"> The local guid.</param>
        /// <param name="httpResponseCode">The http response code</param>
        /// <param name="httpResponseMessage">The http response message</param>
        public BadGuidException(string localGuid, int httpResponseCode = 200, string httpResponseMessage = "")
        {
            // Keeps the local GUID so the caller can report which value ELRIREL rejected.
            LocalGuid = localGuid;
            ServiceName = "Center";
            HttpResponseCode = httpResponseCode;
            HttpResponseMessage = httpResponseMessage;
            // -1001 sets this type apart from the other service exceptions, which use -1002, -1003
            // and -1004. HttpResponseCode stays 200 unless the caller passes another code.
            HResult = -1001;
        }
    }
}
