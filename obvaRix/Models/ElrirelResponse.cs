/*
 * Plain holder for a response message, its reason and an error number.
 */
namespace obvaRix.Models
{
    public class ElrirelResponse
    {
        public ElrirelResponse(string message, string reason, int elrirelErrorNumber)
        {
            Message = message;
            ElrirelErrNumner = elrirelErrorNumber;
            Reason = reason;
        }

        /// <summary>
        /// Leaves every property at its default so callers can set them one by one.
        /// </summary>
        public ElrirelResponse()
        {
        }

        public string Message { get; set; }

        public string Reason { get; set; }

        public int ElrirelErrNumner { get; set; }
    }
}
