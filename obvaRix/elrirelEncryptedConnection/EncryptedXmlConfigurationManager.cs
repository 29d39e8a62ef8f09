using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using obvaRix.Models;

namespace elrirelEncryptedConnection
{
    public class Connection
    {
        public string Name { get; set; }
        public string ConnectionString { get; set; }
    }

    public class ProxySettings
    {
        /// <summary>
        /// The proxy to send web requests through, null when none is set.
        /// </summary>
        public WebProxy WebProxy { get; set; }
    }

    /// <summary>
    /// Reads the connection file: an XML document of connections and proxy settings, kept encrypted with
    /// EnicqEncryptor under the passphrase below and stored base64 encoded.
    /// &lt;Configuration&gt;
    ///   &lt;Connections&gt;&lt;Connection Name="eNICQ" ConnectionString="..." /&gt;&lt;/Connections&gt;
    ///   &lt;Proxy Address="http://host:port" /&gt;
    /// &lt;/Configuration&gt;
    /// </summary>
    public class EncryptedXmlConfigurationManager
    {
        public const string Passphrase = "eNICQ6 Connection File";

        /// <summary>
        /// Holds the last file loaded. A call with an explicit path replaces it, so later calls
        /// without a path return that file's settings.
        /// </summary>
        private static EncryptedXmlConfigurationManager _current;

        public List<Connection> Connections { get; private set; }
        public ProxySettings ProxySettings { get; private set; }

        /// <summary>
        /// Loads the connection file at path; with no path, the one loaded before, else the default file
        /// (CommonApplicationData and the appSetting ConnectionFileName). Bad base64 throws FormatException, bad XML XmlException.
        /// </summary>
        public static EncryptedXmlConfigurationManager GetConfigurationManager(string path = null)
        {
            if (path == null)
            {
                if (_current != null) return _current;
                // If the ConnectionFileName setting is missing, Path.Combine throws
                // ArgumentNullException.
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ConfigurationManager.AppSettings["ConnectionFileName"]);
            }

            // Surrounding whitespace is trimmed here, and DecryptString strips double quotes.
            XElement root = XElement.Parse(EnicqEncryptor.DecryptString(Passphrase, File.ReadAllText(path).Trim()));
            // With no Proxy element or an empty Address, WebProxy stays null. A malformed Address
            // makes WebProxy throw UriFormatException.
            string address = (string)root.Element("Proxy")?.Attribute("Address");

            _current = new EncryptedXmlConfigurationManager
            {
                Connections = root.Elements("Connections").Elements("Connection")
                    .Select(c => new Connection { Name = (string)c.Attribute("Name"), ConnectionString = (string)c.Attribute("ConnectionString") })
                    .ToList(),
                ProxySettings = new ProxySettings { WebProxy = string.IsNullOrEmpty(address) ? null : new WebProxy(address) }
            };
            return _current;
        }
    }
}
