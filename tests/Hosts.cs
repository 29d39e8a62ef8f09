using System;
using System.Configuration;
using System.IO;
using System.Xml.Linq;
using BusinessRulesLibrary;
using elrirelEncryptedConnection;
using garmeTra;
using obvaRix.Models;
using SqlServerStandIn;

namespace EnicqTests
{
    /// <summary>
    /// Starts the SQL Server stand-in in this process, once, at the port of the App.config's connection strings,
    /// and points the connection file at it. Each test starts from an empty database.
    /// </summary>
    public static class Hosts
    {
        private static TdsServer _sql;
        private static ElrirelServicesStandIn.Registry _registry;
        private static bool _stopped;

        public static string ConnectionFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ConfigurationManager.AppSettings["ConnectionFileName"]);

        public static string ConnectionString => ConfigurationManager.ConnectionStrings["MasterConnectionString"].ConnectionString;

        public static string SqlConnectionString(int port) => ConnectionString.Replace("47133", port.ToString());

        public static Database Sql()
        {
            if (_sql == null || _stopped)
            {
                // The server object is reused after StopSql and started again on the same port,
                // because the configured connection strings name 47133.
                _sql = _sql ?? new TdsServer(new Database());
                _sql.Start(47133);
                System.Data.SqlClient.SqlConnection.ClearAllPools(); // the pools' failed state after a stop
                _stopped = false;
            }
            // The connection file is rewritten on every call, so a connection string or proxy that
            // an earlier test wrote gives way to the configured string and an empty proxy.
            WriteConnectionFile(ConnectionString);
            EncryptedXmlConfigurationManager.GetConfigurationManager(ConnectionFilePath);
            ApplicationConfiguration.ConnectionString = ConnectionString;
            // A new, empty Database goes behind the running server, so no rows carry over from an
            // earlier test. Callers that keep the returned one can seed and inspect its tables.
            return _sql.Database = new Database();
        }

        /// <summary>The registry stand-in, started once in this process on a free port.</summary>
        public static ElrirelServicesStandIn.Registry Registry()
        {
            if (_registry == null)
            {
                _registry = new ElrirelServicesStandIn.Registry();
                _registry.Start();
            }
            return _registry;
        }

        /// <summary>Stops the stand-in until the next Sql(): nothing answers at its port.</summary>
        public static void StopSql()
        {
            // Sql() must have run first; before it, _sql is null.
            _sql.Stop();
            // Pooled connections to the stopped server are cleared, so a later open tries the port
            // again rather than taking one from the pool.
            System.Data.SqlClient.SqlConnection.ClearAllPools();
            _stopped = true;
        }

        public static void WriteConnectionFile(string connectionString, string proxy = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConnectionFilePath));
            string xml = "<Configuration><Connections><Connection Name=\"eNICQ\" ConnectionString=\"" + connectionString + "\" /></Connections><Proxy Address=\"" + proxy + "\" /></Configuration>";
            File.WriteAllText(ConnectionFilePath, EnicqEncryptor.EncryptString(EncryptedXmlConfigurationManager.Passphrase, xml));
        }
    

        /// <summary>
        /// Fills the stand-in's code tables through the obvaRix.Models lists' SaveToDatabase, with the items of the
        /// example's rules folder, and value sets, countries and states made here.
        /// </summary>
        public static void SaveCodes()
        {
            Save(new obvaRix.Models.SurgeryCodes(), "surgeryCodes.xml", "surgery");
            Save(new obvaRix.Models.BirthDefects(), "birthDefects.xml", "birthDefect");
            Save(new Transfers(), "transferCodes.xml", "center");
            Save(new obvaRix.Models.BacterialPathogens(), "bacterialPathogenCodes.xml", "Infection");
            Save(new obvaRix.Models.CongenitalInfections(), "congenitalInfectionCodes.xml", "Infection");
            Save(new obvaRix.Models.InfantErrorMessages(), "ErrorMessages.xml", "error");
            Save(new obvaRix.Models.FieldRelationships(), "fieldRelationships.xml", "Relationship");
            Save(new obvaRix.Models.FieldDefinitions(), "FieldDefinitions.xml", "Field");
            Save(new ValueSets { new FieldSetValue { SetId = 1, Value = "1", Description = "Yes", Active = true } });
            Save(new Countries { new Country { Code = 1, CountryName = "United States" } });
            Save(new States { new State { Code = 50, StateName = "Vermont", StateAbbreviation = "VT", CountryId = 1 } });
        }

        /// <summary>
        /// Without a file, only the items already in the list are saved. node names the elements
        /// read from the file.
        /// </summary>
        private static void Save<T>(GenericServiceList<T> list, string file = null, string node = null) where T : ICode, new()
        {
            if (file != null)
            {
                foreach (XElement element in XElement.Load(Path.Combine(RulesTests.RulesFolder, file)).Elements(node))
                {
                    var item = new T();
                    item.ParseXml(element, BusinessFieldDefinition.DefaultNamespace);
                    if (item is ILookupValue lookup && lookup.Name == null)
                    {
                        lookup.Name = "Code " + lookup.Code; // the code files carry no descriptions, the database needs one
                    }
                    list.Add(item);
                }
            }
            list.ConnectionString = ConnectionString;
            list.SaveToDatabase();
        }
    }
}
