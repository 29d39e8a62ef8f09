/*
 * Checks the security helpers one by one: licence keys, center and record tokens built on
 * EnicqEncryptor, the AES class, password hashing, parameter tokens, the cookie handler and the
 * XML cookie reader. The cookie handler runs against a hand-built HttpContext in a separate
 * AppDomain that is unloaded afterwards. Bad or missing input is checked to give defaults, null or
 * an exception as each helper does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Elrirel;
using garbeRex;
using obvaRix.Models;
using Xunit;

namespace EnicqTests
{
    /// <summary>
    /// Licence keys, tokens, encryption helpers and cookies.
    /// </summary>
    public class SecurityTests
    {
        [Fact]
        public void LicenseKeyIsMadeAndParsed()
        {
            var made = new EnicqLicenseKey("secret-passphrase", 12);
            // The key is the Base64 of the center id, a bar and the passphrase, taken as ASCII
            // bytes.
            Assert.Equal(Convert.ToBase64String(Encoding.ASCII.GetBytes("12|secret-passphrase")), made.Key);

            // A dash inserted into the key is still accepted when parsing.
            var parsed = new EnicqLicenseKey(made.Key.Insert(4, "-"));
            Assert.Equal(12, parsed.CenterId);
            Assert.Equal("secret-passphrase", parsed.ParsedKey);

            // Text that is not a key parses to center 0 instead of throwing.
            Assert.Equal(0, new EnicqLicenseKey("not a key").CenterId);
            // An empty passphrase makes no key at all.
            Assert.Null(new EnicqLicenseKey("", 12).Key);
        }

        [Fact]
        public void CenterAndRecordTokensRoundTripThroughEnicqEncryptor()
        {
            var center = new CenterAuthToken("secret", 12, "db-guid");
            // The token is wrapped in double quotes, which the parsing constructor accepts.
            var parsed = new CenterAuthToken("secret", "\"" + center.Token + "\"");
            Assert.Equal(12, parsed.ParsedCenterId);
            Assert.Equal("db-guid", parsed.ParsedDbGuid);

            var made = new RecordAuthToken("secret", 12, "db-guid", true);
            Assert.True(made.ParsedLocalPhiFlag);
            var record = new RecordAuthToken("secret", "\"" + made.Token + "\"");
            Assert.Equal(12, record.ParsedCenterId);
            Assert.True(record.ParsedLocalPhiFlag);

            // Parsing with another passphrase throws CryptographicException or a subtype.
            Assert.ThrowsAny<CryptographicException>(() => new CenterAuthToken("other key", center.Token));

            // threads encrypting at once, each with its own passphrase
            Parallel.For(0, 2000, i => Assert.Equal("text " + i, EnicqEncryptor.DecryptString("key " + i, EnicqEncryptor.EncryptString("key " + i, "text " + i))));
        }

        [Fact]
        public void AesHashAndParameterizedToken()
        {
            // Every property is set before use; the 16-character InitVector matches the 128-bit
            // block size.
            var aes = new AesEncryptionClass
            {
                Encoding = Encoding.UTF8, EncryptionPassphrase = "pass", InitVector = "0123456789ABCDEF", SaltValue = "salt value",
                KeySize = 128, BlockSize = 128, PaddingMode = PaddingMode.PKCS7
            };
            // Non-ASCII text round trips under UTF8, and the cipher differs from the plain text.
            string cipher = aes.Encrypt("Ünïcode text");
            Assert.NotEqual("Ünïcode text", cipher);
            Assert.Equal("Ünïcode text", aes.Decrypt(cipher));
            // Empty strings give empty strings both ways.
            Assert.Equal("", aes.Encrypt(""));
            Assert.Equal("", aes.Decrypt(""));
            // the padding asked for is the one used: none adds no block to text of a whole block
            aes.PaddingMode = PaddingMode.None;
            // Sixteen characters fill one 128-bit block, so with no padding the decoded cipher is
            // 16 bytes, where PKCS7 would add a whole block.
            Assert.Equal(16, Convert.FromBase64String(aes.Encrypt("sixteen chars ok")).Length);

            string hash = HashWrapper.Hash("password", 4);
            Assert.True(HashWrapper.Verify("password", hash));
            // Verification is case sensitive on the password.
            Assert.False(HashWrapper.Verify("Password", hash));

            var token = new ParameterizedToken { Parameters = new Dictionary<string, string> { ["a"] = "1", ["b"] = "x y" }, EncodingType = Encoding.UTF8 };
            // Parameters are joined with & in insertion order, and values are not URL-encoded: the
            // space stays.
            Assert.Equal("a=1&b=x y", token.ToString());
            Assert.Equal(Encoding.UTF8.GetBytes("a=1&b=x y"), token.ToByteArray());
        }

        /// <summary>
        /// Builds a localhost request with an empty query and a response that writes into a
        /// StringWriter; a given cookie goes on the request, where ReconstituteData reads it.
        /// </summary>
        private static HttpContext Context(HttpCookie cookie = null)
        {
            var context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            if (cookie != null) context.Request.Cookies.Add(cookie);
            return context;
        }

        // System.Web's machine key turns this domain's configuration to the web's (no appSettings):
        // the cookie runs in a domain of its own.
        [Fact]
        public void CookieHandlerSignsAndReadsBackCookieData()
        {
            // The new domain copies this domain's setup information.
            AppDomain web = AppDomain.CreateDomain("web", null, AppDomain.CurrentDomain.SetupInformation);
            web.DoCallBack(CookieRoundTrip);
            AppDomain.Unload(web);
        }

        private static void CookieRoundTrip()
        {
            var handler = new CookieHandler();
            var data = new CookieData
            {
                UserId = 7, EncData = "enc", SelectedIdentity = new Cog { Name = "Center A", BlindId = "B1", OrgType = 2, Services = new List<int> { 1, 3 } },
                Centers = new List<Cog> { new Cog { Name = "Center A" } }
            };
            HttpContext context = Context();
            // CreateCookie takes the context by ref and puts the cookie on the response.
            handler.CreateCookie(ref context, data);
            HttpCookie cookie = context.Response.Cookies["VONsCookie"];
            Assert.True(cookie.Expires > DateTime.Now);

            // Only the cookie's value is carried to a fresh request, as a browser would send it
            // back.
            CookieData read = handler.ReconstituteData(Context(new HttpCookie("VONsCookie", cookie.Value)));
            Assert.Equal(7, read.UserId);
            Assert.Equal("B1", read.SelectedIdentity.BlindId);
            Assert.Equal(new[] { 1, 3 }, read.SelectedIdentity.Services);
            Assert.Equal("Center A", read.Centers[0].Name);

            char last = cookie.Value[cookie.Value.Length / 2];
            // The middle character is replaced by A, or by B when it already is A, so the value
            // always changes by one character.
            string tampered = cookie.Value.Remove(cookie.Value.Length / 2, 1).Insert(cookie.Value.Length / 2, last == 'A' ? "B" : "A");
            // A changed cookie reads back as null, and so does a request with no cookie.
            Assert.Null(handler.ReconstituteData(Context(new HttpCookie("VONsCookie", tampered))));
            Assert.Null(handler.ReconstituteData(Context()));
        }

        [Fact]
        public void CookieDataFromXml()
        {
            // Each number is read from its XML element.
            var data = new obdaZa.CookieData("<CookieData><NameId>5</NameId><CenterId>12</CenterId><UserCenterId>3</UserCenterId></CookieData>");
            Assert.Equal(5, data.NameId);
            Assert.Equal(12, data.CenterId);
            Assert.Equal(3, data.UserCenterId);

            // Non-numeric NameId gives 0, and the document missing its closing tag still yields a
            // result rather than an exception.
            Assert.Equal(0, new obdaZa.CookieData("<CookieData><NameId>x</NameId>").NameId);
            // Null input gives 0 as well.
            Assert.Equal(0, new obdaZa.CookieData(null).CenterId);
        }
    }
}
