/*
 * Wraps the calls a client makes against a remote service catalog and against the local SQL Server
 * database during install and at runtime. TestWebServices has to run first, because it fills
 * AvailableServices and every later service call finds its endpoint by name through GetServiceUrl.
 * Before that, those calls get null. Several calls build a JSON-like payload, encrypt it with the
 * license key's ParsedKey and wrap it with the center id in a token. All requests go through one
 * lazily created connector with the configured proxy. The connection string and proxy are reread
 * from the encrypted configuration on each access, and errors funnel into LogEnicqError.
 */
using System;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using garmeTra;
using garmeTra.Connectors;
using elrirelEncryptedConnection;
using obvaRix.Models;
using obvaRix.Exceptions;

namespace obvaRix
{
    public static class EnicqCommon
    {
        /// <summary>
        /// Sentinel for a DBGuid setting that is absent, empty or unreadable; both LogEnicqError
        /// overloads compare against it so they never stamp a log entry with it.
        /// </summary>
        public const string UnknownDbGuid = "Unknown dbGuid";
        /// <summary>
        /// Created on first use by the ElrirelConnector property and reused for every request; its
        /// ReturnMessage is read to explain a null response.
        /// </summary>
        private static ElrirelConnector _elrirelConnector;
        /// <summary>
        /// Holds the list last fetched by RetrieveVersionInfo and is replaced on each call.
        /// </summary>
        private static VersionInfoList _versionInfo;
        private static JavaScriptSerializer _serializer;
        

        /// <summary>
        /// A missing setting yields null through ?., and an empty value or any exception also maps
        /// to UnknownDbGuid, so this getter never returns null or an empty string.
        /// </summary>
        public static string LocalDbGuid  {
            get
            {
                try
                {
                    string localDbGuid = ApplicationConfiguration.GetAppSetting("DBGuid", false)?.Value;
                    return string.IsNullOrEmpty(localDbGuid) ? UnknownDbGuid : localDbGuid;
                }
                catch
                {
                    return UnknownDbGuid;
                }
            }
        }
        /// <summary>
        /// Rereads the encrypted configuration on every access and uses only the first connection;
        /// returns null when none is configured.
        /// </summary>
        public static string ConnectionString
        {
            get
            {
                var configManager = EncryptedXmlConfigurationManager.GetConfigurationManager();
                if (configManager.Connections.Count == 0)
                {
                    return null;
                }

                return configManager?.Connections[0].ConnectionString;
            }
        }

        /// <summary>
        /// Fetched fresh per call; yields null when the configuration manager is null, otherwise
        /// whatever WebProxy its proxy settings hold.
        /// </summary>
        public static WebProxy Proxy
        {
            get
            {
                return EncryptedXmlConfigurationManager.GetConfigurationManager()?.ProxySettings.WebProxy;
            }
        }

        /// <summary>
        /// Built once on first use; MaxJsonLength is raised to Int32.MaxValue so large responses
        /// such as schema change sets deserialize, and RecursionLimit 50 bounds nesting depth.
        /// </summary>
        private static JavaScriptSerializer Serializer
        {
            get { return _serializer ?? (_serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue, RecursionLimit = 50 }); }
        }

        private static ElrirelConnector ElrirelConnector
        {
            get { return _elrirelConnector ?? (_elrirelConnector = new ElrirelConnector()); }
        }

        /// <summary>
        /// Only TestWebServices sets this, replacing it with a fresh list before fetching; it is
        /// the lookup table behind every GetServiceUrl call.
        /// </summary>
        public static Services AvailableServices { get; private set; }

        /// <summary>
        /// Has three outcomes: null before any TestWebServices call, an empty string when no entry
        /// has exactly that ServiceName (string == is case-sensitive), or else the matched entry's
        /// ServiceUrl. Callers that guard use IsNullOrEmpty to cover both failure cases.
        /// </summary>
        public static string GetServiceUrl(string serviceName)
        {
            if (AvailableServices == null)
            {
                return null;
            }

            return AvailableServices.Find(f => f.ServiceName == serviceName) == null ? "" : AvailableServices.Find(f => f.ServiceName == serviceName).ServiceUrl;
        }

        /// <summary>
        /// Loads the catalog from serviceUrl into AvailableServices and returns true only for an OK
        /// response that lists at least one service.
        /// </summary>
        public static bool TestWebServices(string serviceUrl, out string returnMessage, string login = "", string dbGuid = "")
        {
            try
            {
                // Replaced before the fetch, so a failed test does not leave the previous catalog
                // in place for later lookups.
                AvailableServices = new Services();

                // We wont have a VersionInfoWebServiceUrl defined since that is retrieved via the services list.
                // Simply retrieve all the available services, if we can't retrieve our available services, something is wrong.
                AvailableServices.FetchDataFromWebService(serviceUrl);
                returnMessage = AvailableServices.ResponseMessage;
                // An empty catalog only overwrites the message and is not an error by itself; the
                // status check below still runs.
                if (AvailableServices.Count <= 0)
                {
                    returnMessage = "We were able to connect to ELRIREL but unable to find any active services.";
                }

                // first call worked we got a response
                // make sure the response was a good response
                if (AvailableServices.ResponseCode != HttpStatusCode.OK)
                {
                    // Thrown so the catch block logs it and builds the failure message with the
                    // response text.
                    throw new Exception("Service returned a Status Code other than 'OK'");
                }

                return AvailableServices.Count > 0;
            }
            catch (Exception ex)
            {
                // Logged with centerId -1, the same default LogEnicqError uses when no center is
                // known.
                LogEnicqError(ex, "EnicqCommon", login, -1, dbGuid, "");
                returnMessage = "We were unable to connect to ELRIREL or received a bad response.";
                returnMessage += Environment.NewLine;
                returnMessage += Environment.NewLine + "Response: " + AvailableServices.ResponseMessage;
                return false;
            }
        }

        /// <summary>
        /// Registers this database's DbGuid for centerId, sending the encrypted inner JSON inside
        /// an outer token that repeats centerId in clear. Returns true only for HTTP 200; a null
        /// response compares unequal to OK and gives false.
        /// </summary>
        public static bool AddCenterToGuid(int centerId, EnicqLicenseKey key)
        {
            // Doubled braces are literal braces in String.Format. For example, centerId 42 gives
            // {'CenterId':'42','DbGuid':'...'} with the local guid, or with the sentinel when none
            // is configured.
            string jsonRequestData = String.Format("{{'CenterId':'{0}','DbGuid':'{1}'}}", centerId, LocalDbGuid);
            string encrypted = EnicqEncryptor.EncryptString(key.ParsedKey, jsonRequestData);

            string token = String.Format("{{'CenterId':'{0}','Token':'{1}'}}", centerId, encrypted);
            using (var response = ElrirelConnector.MakeRequest(GetServiceUrl("Add Center"), token, Proxy))
            {
                return response?.StatusCode == HttpStatusCode.OK;
            }
        }
        /// <summary>
        /// Sends the literal 'Create DBGuid' in place of the local value. Returns the decrypted
        /// response body, or an empty string on a null or non-OK response, whose stream is closed
        /// first.
        /// </summary>
        public static string UpdateInstallType(int centerId, bool localInstall, EnicqLicenseKey key)
        {
            string jsonRequestData = String.Format("{{'CenterId':'{0}','DbGuid':'Create DBGuid', 'LocalInstall':'{1}'}}", centerId, localInstall);
            string encrypted = EnicqEncryptor.EncryptString(key.ParsedKey, jsonRequestData);
            string token = String.Format("{{'CenterId':'{0}','Token':'{1}'}}", centerId, encrypted);
            var response = ElrirelConnector.MakeRequest(GetServiceUrl("Install Type"), token, Proxy);
            if (response?.StatusCode != HttpStatusCode.OK)
            {
                response?.Close();
                return "";
            }
            // Reached only on OK; the body is decrypted below with the same ParsedKey used for the
            // request.
            string returnValue = quaraRia.RestfulInterface.StreamToString(response.GetResponseStream());
            // Removing double quotes turns a JSON string literal such as "abc" into abc.
            return EnicqEncryptor.DecryptString(key.ParsedKey, returnValue).Replace("\"", "");
        }
        /// <summary>
        /// Same request shape as AddCenterToGuid plus the ActiveDirectoryLogin flag; a bool formats
        /// as True or False inside the quotes.
        /// </summary>
        public static bool UpdateLoginType(int centerId, bool activeDirectoryLogin, EnicqLicenseKey key)
        {
            string jsonRequestData = String.Format("{{'CenterId':'{0}', 'DbGuid':'{1}', 'ActiveDirectoryLogin':'{2}'}}", centerId, LocalDbGuid, activeDirectoryLogin);
            string encrypted = EnicqEncryptor.EncryptString(key.ParsedKey, jsonRequestData);

            string token = String.Format("{{'CenterId':'{0}', 'Token':'{1}'}}", centerId, encrypted);
            using (var response = ElrirelConnector.MakeRequest(GetServiceUrl("Login Type"), token, Proxy))
            {
                return response?.StatusCode == HttpStatusCode.OK;
            }
        }
        /// <summary>
        /// Sends a null payload. A null response throws with the connector's message; otherwise the
        /// body is parsed as a flat JSON object of string keys and values.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> GetTestCenters()
        {
            var response = ElrirelConnector.MakeRequest(GetServiceUrl("Test Centers"), null, Proxy);
            if (response == null)
            {
                throw new ServiceNotRespondingException("Test Centers", 0, ElrirelConnector.ReturnMessage);
            }
            string responseText = quaraRia.RestfulInterface.StreamToString(response.GetResponseStream());
            return Serializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(responseText);
        }

        /// <summary>
        /// Checks a license key with the remote Center service and returns the center it describes.
        /// Returns null for an empty key, a key with center id 0, a status outside the handled
        /// cases, or a returned center whose id differs from the key's. Throws typed exceptions for
        /// a missing endpoint and for status 406, 403, 404 and 500.
        /// </summary>
        public static E6Center CheckLicenseKey(string licenseKey)
        {
            // If the license key is empty, do not continue.  The user may be installing the website for the
            // first time and do not know the license key, or may have deleted the key from the web config file.
            // Either way, this cannot be checked/updated until the key is valid.
            if (string.IsNullOrEmpty(licenseKey))
            {
                return null;
            }

            var key = new EnicqLicenseKey(licenseKey);
            if (key.CenterId == 0)
            {
                return null;
            }

            string dbGuid = LocalDbGuid;
            // LocalDbGuid already maps empty to UnknownDbGuid; this check keeps the payload's guid
            // part non-empty either way.
            if (string.IsNullOrEmpty(dbGuid))
            {
                dbGuid = UnknownDbGuid;
            }
            // The plaintext here is pipe-separated, not JSON: center 42 with guid G encrypts the
            // text 42|G.
            string encrypted = EnicqEncryptor.EncryptString(key.ParsedKey, key.CenterId + "|" + dbGuid);

            string token = String.Format("{{'CenterId':'{0}','Token':'{1}'}}", key.CenterId, encrypted);
            E6Center newCenter = null;
            string serviceUrl = GetServiceUrl("Center");

            // A missing Center entry (empty string) or an unloaded catalog (null) is reported as
            // 404 before any request is sent.
            if (string.IsNullOrEmpty(serviceUrl))
            {
                throw new ServiceNotRespondingException("Center", (int)HttpStatusCode.NotFound, string.Format("{0} was not found in the list of services at services.example.",
                                                                            "Center"));
            }
            var response = ElrirelConnector.MakeRequest(serviceUrl, token, Proxy);
            string returnvalue = quaraRia.RestfulInterface.StreamToString(response.GetResponseStream());
            // Each handled error status becomes its own exception type, so a bad guid (406), an
            // inactive center (403), a missing service (404) and a server error (500) can be told
            // apart. Any other status falls through with newCenter still null.
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    string decryptedValue = EnicqEncryptor.DecryptString(key.ParsedKey, returnvalue);
                    newCenter = Serializer.Deserialize<E6Center>(decryptedValue);
                    break;
                case HttpStatusCode.NotAcceptable:
                    throw new BadGuidException(dbGuid, (int)response.StatusCode, returnvalue);
                case HttpStatusCode.Forbidden:
                    throw new InactiveCenterException((int)response.StatusCode, returnvalue);
                case HttpStatusCode.NotFound:
                    throw new ServiceNotRespondingException("Center", (int)response.StatusCode, returnvalue);
                case HttpStatusCode.InternalServerError:
                    throw new ServiceErrorException("Center", (int)response.StatusCode, returnvalue);
            }

            if (newCenter == null)
            {
                return null;
            }

            // The key is attached before the final check, so a center that is returned carries the
            // key it was validated with.
            newCenter.LicenseKey = key;

            // Rejects a response for a different center: a key for center 42 with a response for
            // center 17 returns null.
            if (newCenter.CenterId == key.CenterId && key.CenterId > 0 && !string.IsNullOrEmpty(key.ParsedKey))
            {
                return newCenter;
            }

            return null;
        }
        /// <summary>
        /// Returns a status code rather than a bool: 1 for success, 0 for no connection string, 100
        /// for missing table structure, 120 for one specific HResult, and 150 for a server below
        /// major version 10. Exceptions from creating or opening the connection reach the caller.
        /// </summary>
        public static int TestSqlConnection(out string returnMessage, string login = "")
        {
            returnMessage = "";

            if (!string.IsNullOrEmpty(ConnectionString))
            {
                using (var cn = Elrirel.Common.TryCreateConnection(ConnectionString))
                {
                    try
                    {
                        cn.Open();
                        // Major version 10 is the floor here; CheckSqlServerMinVersion shows how
                        // the number is read.
                        if (CheckSqlServerMinVersion(cn, 10))
                        {
                            try
                            {
                                // Set before the read below so the DatabaseVersion lookup goes
                                // through the connection just tested; a failure in that lookup
                                // picks code 120 or 100.
                                ApplicationConfiguration.ConnectionString = ConnectionString;
                                ApplicationConfiguration.GetAppSetting("DatabaseVersion", true);
                                return 1;
                            }
                            catch (Exception ex)
                            {
                                // Only this exact HResult is reported as a stored-procedure
                                // permissions problem; any other failure is treated as missing
                                // table structure.
                                if (ex.HResult == -2146233088)
                                {
                                    returnMessage = "We were able to reach your database, but unable to execute essential stored procedures." + "\u2002" + "\u2002" + "Please review database permissions with your local IT staff and contact ELRIREL Technical Support for further assistance.";
                                    return 120;
                                }
                                else
                                {
                                    returnMessage = "We were able to reach your database, but unable to find the expected table structure." + "\u2002" + "\u2002" + "Please contact ELRIREL Technical Support for further assistance.";
                                    return 100;
                                }
                            }
                        }
                        else
                        {
                            returnMessage = "The minimum supported version of SQL Server is SQL server 2008." + "  Your SQL Server does not meet that requirement." + "  Please upgrade your SQL Server version or use the local installation option.";
                            return 150;
                        }
                    }
                    catch (System.Data.SqlClient.SqlException ex)
                    {
                        throw ex;
                    }
                }
            }
            else
            {
                returnMessage = "We were unable to retrieve a connection string from your connection file." + "  Please contact ELRIREL Technical Support for further assistance.";
                return 0;
            }
        }

        /// <summary>
        /// Returns false for a connection that is not open or for a null ServerVersion. Otherwise
        /// it parses the major number before the first dot: "10.50.1600" gives 10, which passes a
        /// minimum of 10. A non-numeric major part makes int.Parse throw.
        /// </summary>
        public static bool CheckSqlServerMinVersion(System.Data.SqlClient.SqlConnection conn, int minimumVersionNumber)
        {
            if (conn.State != System.Data.ConnectionState.Open)
            {
                return false;
            }
            var serverVer = conn.ServerVersion;
            if (serverVer == null)
            {
                return false;
            }
            return int.Parse(serverVer.Split(new[] { "." }, StringSplitOptions.None)[0]) >= minimumVersionNumber;
        }
        /// <summary>
        /// Maps a few SqlException numbers to guidance text: 53, 10061 and 11001 share a
        /// server-connection message, 4060 gets a database-access message, and any other number
        /// returns the raw exception message.
        /// </summary>
        public static string FriendlySqlErrorMessages(System.Data.SqlClient.SqlException ex)
        {
            switch (ex.Number)
            {
                case 53:
                case 10061:
                case 11001:
                    return "We were unable to establish a connection to SQL Server." + " Please check server name, database name, port, and permissions with your IT team. Please contact ELRIREL Technical Support for further assistance.";

                case 4060:
                    return "We were unable to connect to the database on SQL Server." + " Please check the database name and permissions with your IT team." + " Please contact ELRIREL Technical Support for further assistance.";

                default:
                    return ex.Message;
            }
        }

        /// <summary>
        /// Probes the SqlSchema endpoint with no payload and returns true only on OK. On other
        /// outcomes it returns false, taking the message from an exception that is built but not
        /// thrown.
        /// </summary>
        public static bool TestSchemaService(out string returnMessage)
        {
            string schemaServiceUrl = GetServiceUrl("SqlSchema");

            if (!string.IsNullOrEmpty(schemaServiceUrl))
            {
                var response = ElrirelConnector.MakeRequest(schemaServiceUrl, null, Proxy);
                if (response == null)
                {
                    returnMessage = new ServiceNotRespondingException("SqlSchema", 0, ElrirelConnector.ReturnMessage).FriendlyMessage;
                    return false;
                }
                string responseText = quaraRia.RestfulInterface.StreamToString(response.GetResponseStream());

                bool returnValue = true;
                returnMessage = "";
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        break;

                    case HttpStatusCode.NotFound:
                        var exServiceNotResponding = new ServiceNotRespondingException("SqlSchema", (int)HttpStatusCode.NotFound, responseText);
                        returnMessage = exServiceNotResponding.FriendlyMessage;
                        returnValue = false;
                        break;

                    default:
                        returnValue = false;
                        var exServiceError = new ServiceErrorException("SqlSchema", (int)response.StatusCode, responseText);
                        returnMessage = exServiceError.FriendlyMessage;
                        break;
                }
                return returnValue;
            }

            // Reached when the catalog has no SqlSchema entry or was never loaded.
            returnMessage = "Sql Schema Service is not available and install cannot be completed without it.";
            return false;
        }
        /// <summary>
        /// Fetches schema changes for centerId and dbVersion and runs them in one transaction. An
        /// empty dbVersion is read from the DatabaseVersion setting, falling back to 0.0.0 if that
        /// read throws.
        /// </summary>
        public static bool RunSchemaUpdate(int centerId, string dbVersion, EnicqLicenseKey key, out string returnMessage)
        {
            string schemaServiceUrl = GetServiceUrl("SqlSchema");

            if (!string.IsNullOrEmpty(schemaServiceUrl))
            {
                if (string.IsNullOrEmpty(dbVersion))
                {
                    try
                    {
                        ApplicationConfiguration.ConnectionString = ConnectionString;
                        dbVersion = ApplicationConfiguration.GetAppSetting("DatabaseVersion", false).Value;
                    }
                    catch (Exception)
                    {
                        dbVersion = "0.0.0";
                    }
                }
                string jsonRequestData = String.Format("{{'CenterId':'{0}', 'VersionNumber':'{1}'}}", centerId, dbVersion);
                string encrypted = EnicqEncryptor.EncryptString(key.ParsedKey, jsonRequestData);

                string token = String.Format("{{'CenterId':'{0}', 'Token':'{1}'}}", centerId, encrypted);
                var response = ElrirelConnector.MakeRequest(schemaServiceUrl, token, Proxy);
                if (response == null)
                {
                    returnMessage = new ServiceNotRespondingException("SqlSchema", 0, ElrirelConnector.ReturnMessage).FriendlyMessage;
                    return false;
                }
                string responseText = quaraRia.RestfulInterface.StreamToString(response.GetResponseStream());

                bool returnValue = true;
                returnMessage = "";
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        var sqlSchemaChanges = Serializer.Deserialize<System.Collections.Generic.List<SqlSchemaChange>>(responseText);
                        var cn = Elrirel.Common.TryCreateConnection(ConnectionString);
                        cn.Open();
                        try
                        {
                            var cmd = new System.Data.SqlClient.SqlCommand();
                            cmd.Connection = cn;

                            var trans = cn.BeginTransaction();
                            cmd.Transaction = trans;
                            cmd.CommandType = System.Data.CommandType.Text;
                            cmd.Parameters.Clear();

                            // Changes run in version order (major, minor, point) and then by
                            // SortOrder, whatever order the response lists them in.
                            foreach (var schemaChange in sqlSchemaChanges.OrderBy(f => f.MajorRev).ThenBy(f => f.MinorRev).ThenBy(f => f.PointRev).ThenBy(f => f.SortOrder))
                            {
                                // Splits each script on lines holding only GO, which is a batch
                                // separator for client tools and not a T-SQL statement, so it
                                // cannot be sent to ExecuteNonQuery. Carriage returns become
                                // spaces first because, with Multiline, $ matches only before \n,
                                // and \s* absorbs the leftover space.
                                foreach (var query in System.Text.RegularExpressions.Regex.Split(schemaChange.Query.Replace("\r", " ").Replace("\n", Environment.NewLine).Replace("\t", " "), @"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                                {
                                    // Empty fragments, such as the one before a leading GO, are
                                    // skipped.
                                    if (!string.IsNullOrEmpty(query))
                                    {
                                        cmd.CommandText = query;
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                            }
                            // Reached only after every batch succeeded; a SqlException skips the
                            // commit and the method reports failure.
                            trans.Commit();
                            returnMessage = "";
                        }
                        catch (System.Data.SqlClient.SqlException sqlex)
                        {
                            returnValue = false;
                            // Only SqlException is caught here; other exceptions propagate after
                            // the finally block closes the connection.
                            returnMessage = "Database Sql Schema Update failed for the following reason: " + Environment.NewLine + Environment.NewLine + FriendlySqlErrorMessages(sqlex);
                        }
                        finally
                        {
                            if (cn.State == System.Data.ConnectionState.Open)
                            {
                                cn.Close();
                            }
                        }
                        break;

                    case HttpStatusCode.NotFound:
                        var exServiceNotResponding = new ServiceNotRespondingException("SqlSchema", (int)HttpStatusCode.NotFound, responseText);
                        returnMessage = exServiceNotResponding.FriendlyMessage;
                        returnValue = false;
                        break;

                    default:
                        returnValue = false;
                        var exServiceError = new ServiceErrorException("SqlSchema", (int)response.StatusCode, responseText);
                        returnMessage = exServiceError.FriendlyMessage;
                        break;
                }
                return returnValue;
            }

            returnMessage = "Sql Schema Service is not available and install cannot be completed without it.";
            return false;
        }

        /// <summary>
        /// Refreshes each listed code table through UpdateFromService in this fixed order and joins
        /// their messages one per line. Returns true only when every list reported nothing. An
        /// exception from any list stops the loop and propagates.
        /// </summary>
        public static bool UpdateCodes(string webServiceUrl, out string returnMessage, string login = "", string dbGuid = "", bool serviceTest = false)
        {
            // Each name must match a case in UpdateFromService and an entry in the service
            // catalog.
            var allCodesLists = new[] {
                "Application Error Messages",
                "Transfer Codes",
                "Birth Defect Codes",
                "Surgery Codes",
                "Bacterial Pathogens",
                "Congenital Infections",
                "Country",
                "States",
                "Fields",
                "ValueSets",
                "FieldRelationships",
                "Infant Error Messages"
            };

            string result = "";
            returnMessage = "";
            try
            {
                foreach (string listType in allCodesLists)
                {
                    UpdateFromService(listType, out result, login: login, dbGuid: dbGuid, serviceTest: serviceTest);
                    // An empty result adds nothing, so returnMessage stays empty when every list
                    // loads.
                    returnMessage += result + (result.Length > 0 ? Environment.NewLine : "");
                }
                return string.IsNullOrEmpty(returnMessage);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Picks the list class by serviceName, fetches from the matching catalog endpoint and
        /// saves the result to the database. An unknown name throws ArgumentOutOfRangeException
        /// before any request is made.
        /// </summary>
        public static void UpdateFromService(string serviceName, out string returnValue, DateTime? lastUpdate = null, string login = "", string dbGuid = "", bool serviceTest = false)
        {
            // With serviceTest the payload is null, which later skips saving. Otherwise LastUpdate
            // falls back to a fixed early date and is formatted with the current culture's default
            // DateTime format.
            string jsonRequestData = !serviceTest ? string.Format("{{'LastUpdate':'{0}'}}", lastUpdate ?? new DateTime(1900, 1, 1)) : null;
            IDatabaseInteractions serviceClass;
            returnValue = "";

            switch (serviceName)
            {
                case "Transfer Codes":
                    serviceClass = new Transfers();
                    break;
                case "Birth Defect Codes":
                    serviceClass = new BirthDefects();
                    break;
                case "Surgery Codes":
                    serviceClass = new SurgeryCodes();
                    break;
                case "Country":
                    serviceClass = new Countries();
                    break;
                case "States":
                    serviceClass = new States();
                    break;
                case "Fields":
                    serviceClass = new FieldDefinitions();
                    break;
                case "ValueSets":
                    serviceClass = new ValueSets();
                    break;
                case "FieldRelationships":
                    serviceClass = new FieldRelationships();
                    break;
                case "Infant Error Messages":
                    serviceClass = new InfantErrorMessages();
                    break;
                case "Application Error Messages":
                    serviceClass = new ApplicationErrorMessages();
                    break;
                case "Bacterial Pathogens":
                    serviceClass = new BacterialPathogens();
                    break;
                case "Congenital Infections":
                    serviceClass = new CongenitalInfections();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            try
            {
                // Set before fetching so the list saves to the database that ConnectionString
                // names.
                serviceClass.ConnectionString = ConnectionString;

                string serviceUrl = GetServiceUrl(serviceName);
                if (string.IsNullOrEmpty(serviceUrl))
                {
                    returnValue = "Unable to load " + serviceName + " by web service.";
                    return;
                }
                serviceClass.FetchDataFromWebService(serviceUrl, jsonRequestData, Proxy);

                // A null payload marks a service test, so only real updates reach SaveToDatabase.
                if (jsonRequestData != null)
                {
                    serviceClass.SaveToDatabase();
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Asks the Version service about this application and version, then reads only the first
        /// record. A required update past its date returns false. A required update not yet due, or
        /// an optional one, returns true with a notice. No update returns true silently. Notices go
        /// to displayMessageMethod when one is given, and to resultMessage otherwise.
        /// </summary>
        public static bool CheckVersionInfo(string applicationName, string versionNumber, out string resultMessage, string login = "", int centerId = -1, string dbGuid = "", Action<string, string, bool> displayMessageMethod = null)
        {
            try
            {
                string niceApplicationName;
                // Only these two names get display names; anything else is shown as passed.
                switch (applicationName)
                {
                    case "EnicqBE":
                        niceApplicationName = "eNICQ database";
                        break;
                    case "EnicqFE":
                        niceApplicationName = "eNICQ application";
                        break;
                    default:
                        niceApplicationName = applicationName;
                        break;
                }

                string requestData = String.Format("{{'ApplicationName':'{0}','VersionNumber':'{1}'}}", applicationName, versionNumber);
                VersionInfoList versionResult = RetrieveVersionInfo(out resultMessage, requestData, login, dbGuid);
                // A null list and an empty list get different messages, and both return false.
                if (versionResult == null || versionResult.Count == 0)
                {
                    resultMessage = versionResult == null ? "We were unable to reach the Version Info Service on the Northwind Care Alliance web servers. Message: " + resultMessage : "Version Info Service could not find any version information available for " + niceApplicationName + ", version " + versionNumber + ".";
                    return false;
                }

                var info = versionResult[0];
                string elrirelContact = Environment.NewLine + Environment.NewLine + "For further information regarding this update, please contact Northwind Care Alliance at 555-0100 ext. 240 or support@northwind.example.";

                // DateTime.MinValue counts as no date. A required update without a date therefore
                // also misses the next branch, because MinValue is never later than now, and ends
                // at the unexpected-response message with false.
                if (info.UpdateRequired && info.DateRequired != DateTime.MinValue && info.DateRequired <= DateTime.Now)
                {
                    resultMessage = "";
                    var message = string.Format("The {0} is missing a required update.  You can continue entering data but will be unable to submit to the Northwind Care Alliance until the upgrade is complete.  Please upgrade to restore submission capability."
                                                        , niceApplicationName);
                    if (displayMessageMethod != null)
                    {
                        displayMessageMethod(message + elrirelContact, "eNICQ " + versionNumber + " Update Available", true);
                    }
                    else
                    {
                        resultMessage = message;
                    }
                    return false;
                }

                // A required update that is not yet due still returns true; the due date is
                // formatted with the current culture.
                if (info.UpdateRequired && info.DateRequired > DateTime.Now)
                {
                    resultMessage = "";
                    string message = string.Format("The {0} has a required update that will be mandatory on {1}.  Please schedule an upgrade appointment with your IT staff before this date if possible.",
                                                        niceApplicationName,
                                                        info.DateRequired);
                    if (displayMessageMethod != null)
                    {
                        displayMessageMethod(message + elrirelContact, "eNICQ " + versionNumber + " Update Available", true);
                    }
                    else
                    {
                        resultMessage = message;
                    }
                    return true;
                }

                if (!info.UpdateRequired && info.UpdateAvailable)
                {
                    resultMessage = "";
                    string message = string.Format("The {0} has an update available.  This update is not required and your application will work normally.  Please upgrade at your convenience."
                                                        , niceApplicationName);
                    if (displayMessageMethod != null)
                    {
                        displayMessageMethod(message + elrirelContact, "eNICQ " + versionNumber + " Update Available", true);
                    }
                    else
                    {
                        resultMessage = message;
                    }
                    return true;
                }

                // Nothing to report: true with an empty message and no call to
                // displayMessageMethod.
                if (!info.UpdateRequired && !info.UpdateAvailable)
                {
                    resultMessage = "";
                    return true;
                }

                resultMessage = string.Format("An unexpected response occurred while checking {0} version history.", niceApplicationName);
                return false;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Replaces the cached _versionInfo with a fresh list on every call; the out message is the
        /// service's response text.
        /// </summary>
        public static VersionInfoList RetrieveVersionInfo(out string resultMessage, string jsonRequestData = null, string login = "", string dbGuid = "")
        {
            try
            {
                _versionInfo = new VersionInfoList();
                _versionInfo.FetchDataFromWebService(GetServiceUrl("Version"), jsonRequestData, Proxy);

                resultMessage = _versionInfo.ResponseMessage;
                return _versionInfo;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns null when no Record endpoint is known; otherwise returns the raw response, which
        /// the caller owns and should close.
        /// </summary>
        public static HttpWebResponse SubmitInfantRecord(string jsonRequestData)
        {
            string record = GetServiceUrl("Record");
            if (string.IsNullOrEmpty(record))
            {
                return null;
            }
            return ElrirelConnector.MakeRequest(record, jsonRequestData, Proxy);
        }

        public static HttpWebResponse SubmitError(string jsonRequestData = null)
        {
            string errorSubmission = GetServiceUrl("Error Submission");
            if (string.IsNullOrEmpty(errorSubmission))
            {
                return null;
            }
            return ElrirelConnector.MakeRequest(errorSubmission, jsonRequestData, Proxy);
        }

        /// <summary>
        /// Wraps an exception in a log entry, filling DbGuid from configuration when the caller
        /// gave none and a real one is known, then logs it through the entry overload.
        /// </summary>
        public static string LogEnicqError(Exception ex, string application, string login = "", int centerId = -1, string dbGuid = "", string subRoutine = "")
        {
            if (string.IsNullOrEmpty(dbGuid) && LocalDbGuid != UnknownDbGuid)
            {
                dbGuid = LocalDbGuid;
            }

            var errorToLog = new obdaZa.ErrorLogEntry(ex, 0, null, null)
            {
                Login = login,
                CenterId = centerId,
                DbGuid = dbGuid,
                ExceptionType = ex.GetType().ToString(),
                Application = application,
                Subroutine = subRoutine
            };
            return LogEnicqError(errorToLog);
        }

        /// <summary>
        /// Returns the TechSupportMessage setting prefixed by two newlines, or an empty string when
        /// the setting is missing or reading it throws.
        /// </summary>
        public static string CreateTechSupportTrailer()
        {
            try
            {
                return ApplicationConfiguration.GetAppSetting("TechSupportMessage", false) == null ? "" : Environment.NewLine + Environment.NewLine + ApplicationConfiguration.GetAppSetting("TechSupportMessage", false).Value;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Writes the entry through the logger bound to the current connection string and returns
        /// its text. If the logger returns an empty string, it builds a fallback from the entry's
        /// message, application, subroutine and error code instead. The support trailer is appended
        /// in both cases.
        /// </summary>
        public static string LogEnicqError(obdaZa.ErrorLogEntry errorToLog)
        {
            if (string.IsNullOrEmpty(errorToLog.DbGuid) && LocalDbGuid != UnknownDbGuid)
            {
                errorToLog.DbGuid = LocalDbGuid;
            }
            string techSupportMessage = CreateTechSupportTrailer();
            string loggedError = obdaZa.Lumberjack.Instance(ConnectionString).Log(errorToLog);
            return (loggedError.Length > 0 ? loggedError : errorToLog.ErrorMessage + Environment.NewLine + "Application : " + errorToLog.Application + Environment.NewLine + "Subroutine : " + errorToLog.Subroutine + Environment.NewLine + "ErrorCode : " + errorToLog.ErrorCode) + techSupportMessage;
        }

        /// <summary>
        /// Event entries go to the same logger with no DbGuid fill-in and no trailer.
        /// </summary>
        public static string LogEnicqEvent(obdaZa.EventLogEntry eventToLog)
        {
            return obdaZa.Lumberjack.Instance(ConnectionString).Log(eventToLog);
        }
    }
}
