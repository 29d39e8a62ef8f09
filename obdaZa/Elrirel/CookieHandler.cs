/*
 * Stores user identity data in a protected browser cookie and reads it back. CreateCookie turns
 * CookieData into JSON, protects the bytes with MachineKey using the cookie name as purpose,
 * URL-token-encodes them and sets a 30-minute cookie. ReconstituteData undoes the same steps in
 * reverse order, and both share one lazily created JavaScriptSerializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Security;

namespace Elrirel
{
    [Serializable]
    public class Cog
    {
        public string Name { get; set; }
        public string BlindId { get; set; }
        public int OrgType { get; set; }
        public IList<int> Services { get; set; }
    }

    [Serializable]
    public class CookieData
    {
        public int UserId { get; set; }
        public Cog SelectedIdentity { get; set; }
        public List<Cog> Groups { get; set; }
        public List<Cog> Centers { get; set; }
        public string EncData { get; set; }
    }

    /// <summary>
    /// Handler between host and user data.
    /// </summary>
    public class CookieHandler
    {
        private const string cookieName = "VONsCookie";

        private static JavaScriptSerializer _serializer;

        public static JavaScriptSerializer Serializer
        {
            get
            {
                if (_serializer == null)
                {
                    _serializer = new JavaScriptSerializer();
                    // Raising the length limit keeps large group or center lists from failing to
                    // serialize at the default limit.
                    _serializer.MaxJsonLength = Int32.MaxValue;
                    _serializer.RecursionLimit = 500;
                }
                return _serializer;
            }
        }

        public void CreateCookie(ref HttpContext context, CookieData cookieData)
        {
            string json = Serializer.Serialize(cookieData);
            // The purpose string must match the one passed to Unprotect, or reading the cookie
            // back yields null.
            byte[] protectedBytes = MachineKey.Protect(Encoding.UTF8.GetBytes(json), cookieName);
            // UrlTokenEncode yields a URL-safe Base64 form that can sit in a cookie value
            // unescaped.
            var cookie = new HttpCookie(cookieName)
            {
                Expires = DateTime.Now.AddMinutes(30.0),
                Value = HttpServerUtility.UrlTokenEncode(protectedBytes)
            };
            context.Response.Cookies.Add(cookie);
        }

        /// <summary>
        /// Deserialises the userdata from a JSON cookie.
        /// </summary>
        public CookieData ReconstituteData(HttpContext context)
        {
            var cookie = context.Request.Cookies[cookieName];

            // A missing cookie and an empty value are treated alike and give null.
            if (string.IsNullOrEmpty(cookie?.Value))
                return null;

            // Malformed, tampered or unparsable values all end as null, so callers see them as no
            // cookie.
            try
            {
                byte[] protectedBytes = HttpServerUtility.UrlTokenDecode(cookie.Value);
                if (protectedBytes == null)
                    return null;
                byte[] jsonBytes = MachineKey.Unprotect(protectedBytes, cookieName);
                if (jsonBytes == null)
                    return null;
                return Serializer.Deserialize<CookieData>(Encoding.UTF8.GetString(jsonBytes));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
