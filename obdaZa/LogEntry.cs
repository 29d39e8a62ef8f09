/*
 * Defines error and event log entries that can serialize themselves to JSON and turn their fields
 * into SQL parameters, plus a single shared logger that saves each entry through a stored
 * procedure chosen by the entry's exact runtime type. Lumberjack.Log takes a lock, puts the entry
 * into Entries, opens a connection and runs the procedure. If that fails, it adds an ErrorLogEntry
 * describing the exception and appends the JSON of every held entry to a dated file. If the file
 * write also fails, it adds one more entry and throws an exception whose message joins all their
 * JSON. CookieData stands apart: it rebuilds three ids from an XML string.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Elrirel;

namespace obdaZa
{
    [Serializable]
    public abstract class AbstractLogEntry
    {
        /// <summary>
        /// Each subclass builds the parameters for its own stored procedure; Lumberjack.Log turns
        /// the list into an array for the call.
        /// </summary>
        internal abstract List<SqlParameter> ParamList();

        [DataMember]
        public int? CenterId { get; set; }

        [DataMember]
        public string Login { get; set; }

        /// <summary>
        /// The serializer is built for GetType(), the runtime subclass, so the subclass's
        /// DataMember properties are written too. Position is reset to 0 so a reader starts at the
        /// JSON. Each access creates a new stream.
        /// </summary>
        public MemoryStream SerialStream
        {
            get
            {
                var ser = new DataContractJsonSerializer(GetType());
                var stream = new MemoryStream();
                ser.WriteObject(stream, this);
                stream.Position = 0;
                return stream;
            }
        }

        public override string ToString()
        {
            // ToArray copies the whole buffer whatever the Position is, giving the JSON text.
            // LastResortException joins these strings into its message.
            return Encoding.UTF8.GetString(SerialStream.ToArray());
        }
    }

    public class CookieData
    {
        public int NameId { get; set; }
        public int CenterId { get; set; }
        public int UserCenterId { get; set; }

        public CookieData()
        {
        }
        /// <summary>
        /// A null or empty string leaves all three ids at 0. Malformed XML, or XML with a DTD (DTD
        /// processing is prohibited and no resolver is set), throws inside the try and also leaves
        /// the zero defaults.
        /// </summary>
        public CookieData(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return;
            }
            var serializer = new XmlSerializer(GetType());
            var stringReader = new StringReader(xml);
            CookieData cookieData;
            try
            {
                using (var xmlReader = XmlReader.Create(stringReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    cookieData = (CookieData)serializer.Deserialize(xmlReader);
                }
            }
            catch (Exception)
            {
                return;
            }
            // A constructor cannot replace this, so the deserialized copy's values are copied over
            // field by field.
            if (cookieData != null)
            {
                NameId = cookieData.NameId;
                CenterId = cookieData.CenterId;
                UserCenterId = cookieData.UserCenterId;
            }
            stringReader.Close();
        }
    }

    [Serializable]
    [DataContract]
    public class ErrorLogEntry : AbstractLogEntry
    {
        [DataMember]
        public int ErrorId { get; set; }

        [DataMember]
        public string DbGuid { get; set; }

        [DataMember]
        public string ErrorDetails { get; set; }

        [DataMember]
        public int ErrorCode { get; set; }

        [DataMember]
        public string ExceptionType { get; set; }

        [DataMember]
        public bool TestMode { get; set; }

        [DataMember]
        public string SqlServerName { get; set; }

        [DataMember]
        public string SqlServerEdition { get; set; }

        [DataMember]
        public string SqlServerVersion { get; set; }

        [DataMember]
        public string SqlServerCollation { get; set; }

        [DataMember]
        public string DbCollationValue { get; set; }

        [DataMember]
        public bool ActiveDirectoryMode { get; set; }

        [DataMember]
        public DateTime? Submitted { get; set; }

        [DataMember]
        public DateTime? AttemptedSubmissionDate { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public string AdditionalNotes { get; set; }

        [DataMember]
        public int ErrorCount { get; set; }

        [DataMember]
        public string Application { get; set; }

        [DataMember]
        public string Subroutine { get; set; }

        [DataMember]
        public int Severity { get; set; }

        [DataMember]
        public int? SqlErrorCode { get; set; }

        [DataMember]
        public int? InfantId { get; set; }

        [DataMember]
        public string FriendlyMessage { get; set; }

        [DataMember]
        public DateTime? Received { get; set; }

        [DataMember]
        public string IpAddress { get; set; }

        /// <summary>
        /// These initializers run for every constructor, so each entry records the creation time,
        /// OS, machine, culture and application version of the process that builds it. The long
        /// constructor then overwrites them with the values passed in.
        /// </summary>
        [DataMember]
        public DateTime Created { get; set; } = DateTime.Now;

        [DataMember]
        public string ClientPcWindowsVersion { get; set; } = Environment.OSVersion.ToString();

        [DataMember]
        public string ClientPcMachineName { get; set; } = Environment.MachineName;

        [DataMember]
        public string ClientCulture { get; set; } = CultureInfo.CurrentCulture.DisplayName;

        [DataMember]
        public string ApplicationVersion { get; set; } = Common.ApplicationVersion();

        public ErrorLogEntry() { }

        /// <summary>
        /// Rebuilds an entry from stored values; every field is passed explicitly, and InfantId
        /// defaults to -1 when omitted.
        /// </summary>
        public ErrorLogEntry(int id, int centerId, string dbGuid, string errorMsg, string app, string subroutine, int errorCode, string errorDetails, string exceptionType, DateTime created, bool testMode, string sqlServerName, string sqlServerEdition, string sqlServerVersion, string sqlServerCollation, string dbCollationValue, string clientPcMachineName, string clientPcWindowsVersion, string clientCulture, bool activeDirectoryMode, string login, DateTime? submitted, DateTime? attemptedSubmissionDate, string additionalNotes, string applicationVersion, int errorCount, int severity, int? sqlErrorCode = null, int infantId = -1)
        {
            ErrorId = id;
            CenterId = centerId;
            DbGuid = dbGuid;
            ErrorCode = errorCode;
            ErrorDetails = errorDetails;
            ExceptionType = exceptionType;
            Created = created;
            TestMode = testMode;
            SqlServerName = sqlServerName;
            SqlServerEdition = sqlServerEdition;
            SqlServerVersion = sqlServerVersion;
            SqlServerCollation = sqlServerCollation;
            DbCollationValue = dbCollationValue;
            ClientPcMachineName = clientPcMachineName;
            ClientPcWindowsVersion = clientPcWindowsVersion;
            ClientCulture = clientCulture;
            ActiveDirectoryMode = activeDirectoryMode;
            Login = login;
            Submitted = submitted;
            AttemptedSubmissionDate = attemptedSubmissionDate;
            ErrorMessage = errorMsg;
            AdditionalNotes = additionalNotes;
            ApplicationVersion = applicationVersion;
            ErrorCount = errorCount;
            Application = app;
            Subroutine = subroutine;
            SqlErrorCode = sqlErrorCode;
            Severity = severity;
            InfantId = infantId;
        }

        /// <summary>
        /// Reads e.TargetSite.Name directly, so it expects an exception that was actually thrown.
        /// CenterId and Login come from the caller because an exception carries neither.
        /// </summary>
        public ErrorLogEntry(Exception e, int severity, int? centerId = null, string login = null)
        {
            ErrorCode = e.HResult;
            ErrorMessage = FriendlyException(e);
            Subroutine = e.TargetSite.Name;
            Severity = severity;
            CenterId = centerId;
            Login = login;
            Created = DateTime.Now;
        }

        /// <summary>
        /// Every argument is optional, with -1 and "" standing for unknown. A call with no
        /// arguments binds to the parameterless constructor above, not this one.
        /// </summary>
        public ErrorLogEntry(int errorCode = -1, string errorMessage = "", string subroutine = "", int severity = -1, string application = "", string errorDetails = "", int centerId = -1, int infantId = -1, string login = "", string dbGuid = "", string exceptionType = "")
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
            Subroutine = subroutine;
            Severity = severity;
            Application = application;
            ErrorDetails = errorDetails;
            CenterId = centerId;
            InfantId = infantId;
            Login = login;
            DbGuid = dbGuid;
            ExceptionType = exceptionType;
            Created = DateTime.Now;
        }

        /// <summary>
        /// SqlErrorCode takes the server's error number. CenterId and Login are left null.
        /// </summary>
        public ErrorLogEntry(SqlException se, int severity)
        {
            ErrorCode = se.HResult;
            ErrorMessage = FriendlySqlException(se);
            Subroutine = se.TargetSite.Name;
            SqlErrorCode = se.Number;
            Severity = severity;
            Created = DateTime.Now;
        }

        /// <summary>
        /// Flattens the entry in a fixed column order that differs from ParamList. ErrorDetails,
        /// ExceptionType, ErrorMessage and AdditionalNotes are wrapped in double quotes, so
        /// ErrorDetails a,b becomes "a,b" and stays one field in comma-separated text. Null
        /// nullable values such as Submitted become empty strings. Created is formatted with the
        /// invariant culture, so the text does not vary with the client culture.
        /// </summary>
        public string[] ToArray()
        {
            return new[]
            {
                ErrorId.ToString(),
                CenterId.ToString(),
                DbGuid,
                ErrorCode.ToString(),
                $"\"{ErrorDetails}\"",
                $"\"{ExceptionType}\"",
                Created.ToString(CultureInfo.InvariantCulture),
                TestMode.ToString(),
                SqlServerName,
                SqlServerEdition,
                SqlServerVersion,
                SqlServerCollation,
                DbCollationValue,
                ClientPcMachineName,
                ClientPcWindowsVersion,
                ClientCulture,
                ActiveDirectoryMode.ToString(),
                Login,
                Submitted.ToString(),
                AttemptedSubmissionDate.ToString(),
                $"\"{ErrorMessage}\"",
                $"\"{AdditionalNotes}\"",
                ApplicationVersion,
                ErrorCount.ToString(),
                Application,
                Subroutine,
                SqlErrorCode.ToString(),
                Severity.ToString(),
                FriendlyMessage
            };
        }
        private static string FriendlySqlException(SqlException e)
        {
            return $"SQL Severity: {e.Class}\nProcedure: {e.Procedure}\nServer: {e.Server}\nSource: {e.Source}\nLine Number: {e.LineNumber}\nMessage: {e.Message}\nStack Trace:\n{e.StackTrace}\nSubroutine: {e.TargetSite}\n";
        }

        /// <summary>
        /// Recurses into InnerException first, so the innermost exception's block comes first and
        /// the outer one last. Each block ends with a newline, and the recursion adds another,
        /// which leaves a blank line between them. With A wrapping B, the output is B's block, a
        /// blank line, then A's block.
        /// </summary>
        private static string FriendlyException(Exception e)
        {
            var str = "";
            if (e.InnerException != null)
            {
                str = str + FriendlyException(e.InnerException) + Environment.NewLine;
            }
            str = str + "Method: " + e.TargetSite + Environment.NewLine + "Source: " + e.Source + Environment.NewLine + "Message: " + e.Message + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace + Environment.NewLine;
            return str;
        }

        internal override List<SqlParameter> ParamList()
        {
            // A null or empty DbGuid is replaced by the Guid.Empty string, so this parameter
            // always holds a GUID-formatted value.
            var dbGuidString = DbGuid;
            if (string.IsNullOrEmpty(DbGuid))
            {
                dbGuidString = Guid.Empty.ToString();
            }

            // String fields are coalesced to "" so none of them goes in as null. The nullable
            // CenterId, InfantId and SqlErrorCode are passed as they are. ErrorId, Created,
            // ErrorCount and the SQL Server details are not sent.
            return new List<SqlParameter>
                {
                    new SqlParameter("@CenterId", CenterId),
                    new SqlParameter("@Login", Login ?? ""),
                    new SqlParameter("@DbGuid", dbGuidString),
                    new SqlParameter("@ErrorDetails", ErrorDetails ?? ""),
                    new SqlParameter("@ErrorCode", ErrorCode),
                    new SqlParameter("@ExceptionType", ExceptionType ?? ""),
                    new SqlParameter("@TestMode", TestMode),
                    new SqlParameter("@ClientPCWindowsVersion", ClientPcWindowsVersion ?? ""),
                    new SqlParameter("@ClientPCMachineName", ClientPcMachineName ?? ""),
                    new SqlParameter("@ClientCulture", ClientCulture ?? ""),
                    new SqlParameter("@ActiveDirectoryMode", ActiveDirectoryMode),
                    new SqlParameter("@ErrorMessage", ErrorMessage ?? ""),
                    new SqlParameter("@AdditionalNotes", AdditionalNotes ?? ""),
                    new SqlParameter("@ApplicationVersion", ApplicationVersion ?? ""),
                    new SqlParameter("@Application", Application ?? ""),
                    new SqlParameter("@Subroutine", Subroutine ?? ""),
                    new SqlParameter("@Severity", Severity),
                    new SqlParameter("@InfantId", InfantId),
                    new SqlParameter("@SqlErrorCode", SqlErrorCode)
                };
        }
    }

    [Serializable]
    [DataContract]
    public class EventLogEntry : AbstractLogEntry
    {
        [DataMember]
        public string Memo { get; set; }

        [DataMember]
        public string EventLogType { get; set; }

        [DataMember]
        public int ElrirelInfantId { get; set; }

        [DataMember]
        public int UserId { get; set; }

        /// <summary>
        /// Only the type is required. The id arguments default to -1 and the memo to "".
        /// </summary>
        public EventLogEntry(string eventLogType, int userId = -1, int centerId = -1, int elrirelInfantId = -1, string memo = "")
        {
            Memo = memo;
            EventLogType = eventLogType;
            ElrirelInfantId = elrirelInfantId;
            UserId = userId;
            CenterId = centerId;
        }

        /// <summary>
        /// Unlike ErrorLogEntry.ParamList, Memo and EventLogType are passed without coalescing to
        /// "".
        /// </summary>
        internal override List<SqlParameter> ParamList()
        {
            return new List<SqlParameter>
                {
                    new SqlParameter("@CenterID", CenterId),
                    new SqlParameter("@UserID", UserId),
                    new SqlParameter("@ElrirelInfantID", ElrirelInfantId),
                    new SqlParameter("@EventLogType", EventLogType),
                    new SqlParameter("@Memo", Memo)
                };
        }
    }
    public sealed class Lumberjack
    {
        /// <summary>
        /// Static and set only by the private constructor, so the connection string given on the
        /// first Instance call serves every later Log.
        /// </summary>
        private static string _connectionString;

        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Volatile so that the unlocked check in Instance sees a fully built object.
        /// </summary>
        private static volatile Lumberjack _lumberjack;

        public List<AbstractLogEntry> Entries { get; set; }

        private Lumberjack(string connString)
        {
            _connectionString = connString;
        }

        /// <summary>
        /// Double-checked creation: the fast path returns without locking once the instance exists.
        /// A later connstr is ignored, so Instance("A") followed by Instance("B") still logs to A.
        /// </summary>
        public static Lumberjack Instance(string connstr)
        {
            if (_lumberjack != null)
            {
                return _lumberjack;
            }

            // ReSharper disable once InconsistentlySynchronizedField
            lock (SyncRoot)
            {
                if (_lumberjack == null)
                {
                    _lumberjack = new Lumberjack(connstr);
                }
            }

            return _lumberjack;
        }

        public string Log(AbstractLogEntry entry)
        {
            var returnErrorId = "";
            // Uses the same lock as Instance, so only one Log runs at a time and the shared
            // Entries list is never touched by two calls at once.
            lock (SyncRoot)
            {
                try
                {
                    // Holding the entry here lets the file fallback write it together with any
                    // failure entries.
                    Entries = new List<AbstractLogEntry>
                    {
                        entry
                    };
                    using (var conn = Common.TryCreateConnection(_connectionString))
                    {
                        // The checks compare exact types, so a subclass of one of these classes
                        // reaches the else branch. That exception is caught below and routed to
                        // the file fallback.
                        if (entry.GetType() == typeof(ErrorLogEntry))
                        {
                            // The scalar the procedure returns is converted to text and becomes
                            // Log's return value. The event branch discards its scalar.
                            returnErrorId = Common.StoredProcedure(conn, "prcLogErrorMessage", CallType.ExecuteScalar, entry.ParamList().ToArray()).ToString();
                        }
                        else if (entry.GetType() == typeof(EventLogEntry))
                        {
                            Common.StoredProcedure(conn, "prcLogEvent", CallType.ExecuteScalar, entry.ParamList().ToArray());
                        }
                        else if (entry.GetType() == typeof(WebErrorLogEntry))
                        {
                            returnErrorId = Common.StoredProcedure(conn, "prcSaveobdaZa", CallType.ExecuteScalar, entry.ParamList().ToArray()).ToString();
                        }
                        else
                        {
                            throw new Exception("Log Entry Type Unknown");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Records the failure as a Warning, keeping the original entry's center and
                    // login so the file shows whose entry was lost.
                    Entries.Add(new ErrorLogEntry(e, (int)Severity.Warning, entry.CenterId, entry.Login));
                    TryLogToFile();
                }
                finally
                {
                    // Runs even when TryLogToFile ends in LastResortException, so Entries is null
                    // again before that exception leaves Log.
                    Entries = null;
                }
            }
            // Returns "" for event entries and whenever the database call failed.
            return returnErrorId;
        }

        private void TryLogToFile()
        {
            try
            {
                var allAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var elrirelFileDir = "ELRIREL";
                var elrirelFileApp = AppDomain.CurrentDomain.FriendlyName;
                var elrirelFileSeperator = "_";
                // Builds one file per application per day, named as the friendly name, an
                // underscore, the date as yyyy-MM-dd and .log, inside an ELRIREL folder under the
                // common application data folder. Each failure appends to that file.
                var path = Path.Combine(allAppData, elrirelFileDir, elrirelFileApp + elrirelFileSeperator + DateTime.Now.Date.ToString("yyyy-MM-dd") + ".log");
                var directory = Path.GetDirectoryName(path);
                // Creates the folder on first use so that AppendText can create the file.
                if (!Directory.Exists(directory) && !String.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                using (var output = File.AppendText(path))
                {
                    using (var stream = new MemoryStream())
                    {
                        // Each entry gets its own serializer for its runtime type. The JSON
                        // objects are written back to back into one stream with no separator or
                        // newline.
                        foreach (AbstractLogEntry entry in Entries)
                            new DataContractJsonSerializer(entry.GetType()).WriteObject(stream, entry);

                        // WriteTo copies the whole buffer regardless of Position, straight to the
                        // file's underlying stream.
                        stream.WriteTo(output.BaseStream);

                        stream.Close();
                    }

                    output.Close();
                }
            }
            catch (Exception e)
            {
                // Entries[0] is always the entry Log was given, so its center and login are reused
                // for this Error entry.
                Entries.Add(new ErrorLogEntry(e, (int)Severity.Error, Entries[0].CenterId, Entries[0].Login));
                LastResortException();
            }
        }


        private void LastResortException()
        {
            // The message joins the JSON of the original entry, the database-failure warning and
            // the file-failure error. The exception leaves Log after its finally block clears
            // Entries.
            throw new Exception(Entries.Aggregate("", (current, error) => current + error.ToString()));
        }
    }
}
