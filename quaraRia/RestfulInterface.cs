/*
 * Sends JSON HTTP requests and turns their response streams into text. SendJsonQuery builds a
 * request carrying every entry in Headers, optionally writes a UTF-8 body, and then calls
 * ReadJsonResponse; both report outcomes through the Message event. On a WebException the caught
 * exception's Response is returned instead of throwing. The static helpers read a plain stream, or
 * the JSON entries of a zip stream, into one string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.IO.Compression;

namespace quaraRia
{
    public class RestfulInterface
    {
        private Dictionary<string, string> _headers;

        public event MessageHandler Message;

        protected virtual void SendMessage(string message)
        {
            Message?.Invoke(this, message);
        }
        public Dictionary<string, string> Headers
        {
            // Lazily creates the dictionary, so assigning null gives a fresh empty one on the next
            // read.
            get { return _headers ?? (_headers = new Dictionary<string, string>()); }
            set { _headers = value; }
        }

        private HttpWebRequest CreateJsonWebRequest(string requestString)
        {
            var request = (HttpWebRequest) WebRequest.Create(requestString);

            request.ContentType = "application/json";
            foreach (var header in Headers)
            {
                request.Headers[header.Key] = header.Value;
            }
            return request;
        }

        public HttpWebResponse SendJsonQuery(string jsonQuery, string method, string jsonData = null, WebProxy webProxy = null)
        {
            var request = CreateJsonWebRequest(jsonQuery);

            request.Method = method;

            if (null != webProxy)
                request.Proxy = webProxy;
            
            if (null != jsonData)
            {
                var data = Encoding.UTF8.GetBytes(jsonData);
                // The length counts UTF-8 bytes, not characters: "é" is one character but two
                // bytes.
                request.ContentLength = data.Length;

                // Only the text used in Message reports changes here, since the request already
                // holds its URL.
                jsonQuery += ":" + jsonData;
                try
                {
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                catch (WebException e)
                {
                    SendMessage(e.Message + " " + jsonQuery);
                    // The body write failed, so no response is read; the exception's response may
                    // be null when the server never answered.
                    return (HttpWebResponse)e.Response;
                }
            }

            return ReadJsonResponse(request, jsonQuery);
        }

        private HttpWebResponse ReadJsonResponse(WebRequest request, string jsonData)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
                SendMessage("Good Response From: " + jsonData);
            }
            catch (WebException e)
            {
                response = (HttpWebResponse)e.Response;
                SendMessage(e.Message + " " + jsonData);
            }
            return response;
        }

        public static string StreamToString(Stream dataStream)
        {
            var responseFromServer = string.Empty;
            using (var reader = new StreamReader(dataStream))
            {
                responseFromServer += reader.ReadToEnd();
            }
            dataStream.Close();

            return responseFromServer;
        }

        public static string ParseZipArchive(Stream dataStream)
        {
            var responseFromServer = string.Empty;
            using (ZipArchive archive = new ZipArchive(dataStream))
            {
                // A name only has to end in "json", so "a.json" and "ajson" both match; their
                // contents are joined in entry order with no separator, giving "[1][2]" for "[1]"
                // and "[2]".
                foreach (var itm in archive.Entries.Where(itm => itm.FullName.EndsWith("json")))
                {
                    responseFromServer += StreamToString(itm.Open());
                }
            }
            dataStream.Close();

            return responseFromServer;
        }
    }
}
