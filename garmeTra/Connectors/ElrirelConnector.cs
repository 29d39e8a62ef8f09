/*
 * Wraps a RestfulInterface to send JSON queries. It keeps the last message that the interface
 * raises through its Message event, so callers can read ReturnMessage after a request.
 */
using System.Net;
using quaraRia;

namespace garmeTra.Connectors 
{
    public class ElrirelConnector
    {
        private readonly RestfulInterface _elrirelWebServiceInterface;
        public string ReturnMessage { get; set; }

        public ElrirelConnector() {
            _elrirelWebServiceInterface = new RestfulInterface();
            _elrirelWebServiceInterface.Message += CollectReturnMessage;
        }

        private void CollectReturnMessage(object sender, string message) {
            ReturnMessage = message;
        }

        public HttpWebResponse MakeRequest(string service, string jsonRequest = null, WebProxy webProxy = null) {
            // A non-empty body selects POST, while a null or empty body sends a GET with no body.
            string method = !string.IsNullOrEmpty(jsonRequest) ? "POST" : "GET";
            return _elrirelWebServiceInterface.SendJsonQuery(service, method, jsonRequest, webProxy);
        }
    }
}
