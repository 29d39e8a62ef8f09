using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Security;
using Elrirel;
using Elrirel.Security.Models;
using garmeTra;
using obdaZa;
using obvaRix;
using obvaRix.Models;
using SqlServerStandIn;
using Xunit;

namespace EnicqTests
{
    /// <summary>
    /// The libraries' database calls through the SQL Server stand-in.
    /// </summary>
    public class LibraryDatabaseTests
    {
        private static void SaveSetting(string key, string value)
        {
            new EnicqAppConfig { KeyName = key, Value = value }.Save(Hosts.ConnectionString);
        }

        [Fact]
        public void SettingsAreSavedReadAndDeleted()
        {
            // The database is empty here, so the asserts require the unknown guid constant and an
            // empty trailer when no setting exists.
            Hosts.Sql();
            Assert.Equal(EnicqCommon.UnknownDbGuid, EnicqCommon.LocalDbGuid);
            Assert.Equal("", EnicqCommon.CreateTechSupportTrailer());

            var setting = new EnicqAppConfig { KeyName = "DBGuid", Value = "guid-1" };
            setting.Save(Hosts.ConnectionString);
            // In the empty table the first saved setting gets id 1, and the assert at 161 shows
            // that saving it again keeps that id rather than adding a row.
            Assert.Equal(1, setting.AppConfigId);
            SaveSetting("TechSupportMessage", "Call us.");
            Assert.Equal("guid-1", EnicqCommon.LocalDbGuid);
            // The trailer is the stored message with two newlines in front of it.
            Assert.Equal(Environment.NewLine + Environment.NewLine + "Call us.", EnicqCommon.CreateTechSupportTrailer());

            // a saved change is read once the settings are reloaded
            setting.Value = "guid-2";
            setting.Save(Hosts.ConnectionString);
            Assert.Equal(1, setting.AppConfigId);
            // Without a reload the old value is still returned, and the lower-case key still finds
            // the setting; passing true on the next line makes the read return the saved change.
            Assert.Equal("guid-1", ApplicationConfiguration.GetAppSetting("dbguid").Value);
            EnicqAppConfig read = ApplicationConfiguration.GetAppSetting("DBGuid", true);
            Assert.Equal("guid-2", read.Value);
            // The save stamps Updated with the current time, so it falls within the last minute.
            Assert.True(read.Updated > DateTime.Now.AddMinutes(-1));

            setting.Delete(Hosts.ConnectionString);
            // After Delete a reloaded read returns null, while the other setting is still found.
            Assert.Null(ApplicationConfiguration.GetAppSetting("DBGuid", true));
            Assert.Equal("Call us.", ApplicationConfiguration.GetAppSetting("TechSupportMessage").Value);

            // the settings cannot be loaded
            Hosts.StopSql();
            ApplicationConfiguration.ConnectionString = Hosts.ConnectionString;
            Assert.Equal(EnicqCommon.UnknownDbGuid, EnicqCommon.LocalDbGuid);
            Assert.Equal("", EnicqCommon.CreateTechSupportTrailer());
        }

        [Fact]
        public void CenterInformationIsSavedAndCollected()
        {
            // Keep the returned Database so its tables can be seeded and inspected directly.
            Database db = Hosts.Sql();
            SaveSetting("DBGuid", "db-guid");
            var center = new E6Center
            {
                CenterId = 12, CenterName = "Center A", AccountManager = "Ann", BlindId = 77, Active = true,
                Certs = new List<Certification> { new Certification { Type = CertificationType.RSV34, StartYear = 2020, EndYear = 2030 }, new Certification { Type = CertificationType.EXTERNAL, StartYear = 2021, EndYear = 2021 } }
            };
            // A new center's DbGuid is the DBGuid setting saved just before.
            Assert.Equal("db-guid", center.DbGuid);
            Assert.True(center.SaveServiceData());
            center.ActiveDirectoryAdminGroup = "Admins";
            center.ActiveDirectoryUserGroup = "Users";
            Assert.True(center.SaveActiveDirectoryGroupData());
            center.CenterPhiEnabled = true;
            Assert.True(center.SavePhiSubmission());
            center.SubmissionInactive = true;
            Assert.True(center.SaveSubmissionInactive());
            var key = new EnicqLicenseKey("secret", 12);
            Assert.True(key.Save(Hosts.ConnectionString));
            // An infant row is seeded directly with string values; SetAllInfantsToUpdated must
            // then set its Updated column to true.
            db.Table("InfantData").Add(new Row { ["CenterID"] = "12", ["ELRIRELInfantID"] = "40", ["FieldName"] = "BWGT", ["Value"] = "900" });
            center.SetAllInfantsToUpdated();
            Assert.Equal(true, db.Table("InfantData").Single()["Updated"]);

            // Reading center 12 back gathers what the saves above wrote; LocalMaxId is 40, the
            // ELRIREL infant id of the seeded row.
            var read = new E6Center(12);
            Assert.Equal("Center A", read.CenterName);
            Assert.Equal("Ann", read.AccountManager);
            Assert.Equal(77, read.BlindId);
            Assert.Equal("Admins", read.ActiveDirectoryAdminGroup);
            Assert.True(read.CenterPhiEnabled);
            Assert.True(read.SubmissionInactive);
            Assert.Equal(40, read.LocalMaxId);
            Assert.Equal("secret", read.LicenseKey.ParsedKey);
            // Both tokens are parsed with the saved licence key text, and they yield the DBGuid
            // and the PHI flag set earlier.
            Assert.Equal("db-guid", new CenterAuthToken("secret", read.CenterToken.Token).ParsedDbGuid);
            Assert.True(new RecordAuthToken("secret", read.RecordToken.Token).ParsedLocalPhiFlag);
            // Certifications come back in the order they were saved.
            Assert.Equal(new[] { "RSV34", "EXTERNAL" }, read.Certs.Select(c => c.Type.ToString()));

            // CertValid: none, one, and two valid certifications of a type
            Assert.True(read.CertValid(CertificationType.RSV34, 2025));
            // The RSV34 certification spans 2020 to 2030, so 2031 is outside it, and there is no
            // RSV5 certification at all.
            Assert.False(read.CertValid(CertificationType.RSV34, 2031));
            Assert.False(read.CertValid(CertificationType.RSV5, 2025));
            read.Certs.Add(new Certification { Type = CertificationType.RSV34, StartYear = 2025, EndYear = 2025 });
            // A second RSV34 certification that also covers 2025 makes two valid ones of a type,
            // and CertValid then throws.
            Assert.Throws<Exception>(() => read.CertValid(CertificationType.RSV34, 2025));
            Assert.False(new E6Center().CertValid(CertificationType.RSV34, 2025));

            // the full-details constructor keeps the name; DataRow keeps a column for each value, a key or none
            var full = new E6Center(14, "Center B", "Bob", "", "", 78, false, "db-guid", "");
            Assert.Equal("Center B", full.CenterName);
            // DataRow gives 15 values; the blind id comes back as the long 78L, and column 11
            // holds the licence key's Key.
            Assert.Equal(new object[] { 14, "Center B", "Bob", "", "", 78L, false, false, null, null, null, full.LicenseKey.Key, 0, false, false }, full.DataRow());
            // A center made without details has null in the licence key column.
            Assert.Null(new E6Center().DataRow()[11]);

            // a center the database does not hold
            var missing = new E6Center(99);
            // An id the database does not hold leaves CenterId at 0.
            Assert.Equal(0, missing.CenterId);
            Assert.False(new E6Center { CenterId = 99 }.SaveActiveDirectoryGroupData());
            Assert.False(new EnicqLicenseKey("secret", 99).Save(Hosts.ConnectionString));
            // A licence key for an unknown center, or one made without values, is not saved and
            // Save returns false.
            Assert.False(new EnicqLicenseKey().Save(Hosts.ConnectionString));
        }

        [Fact]
        public void UserRequestPasswordIsEncryptedWithTheLocalDbGuid()
        {
            Hosts.Sql();
            SaveSetting("DBGuid", "db-guid");
            new E6Center { CenterId = 12, CenterName = "Center A", Active = true }.SaveServiceData();

            // The two-argument constructor finds center 12, the only saved center, and encrypts
            // the password with the DBGuid, as the decryption on the next line shows.
            var request = new UserRequest("ann", "pa55word");
            Assert.Equal(12, request.CenterId);
            Assert.Equal("pa55word", EnicqEncryptor.DecryptString("db-guid", request.EncryptedPassword));
            // The three-argument constructor takes an already encrypted password, and it is
            // decrypted with the same DBGuid.
            var received = new UserRequest("ann", request.EncryptedPassword, 12);
            Assert.Equal("pa55word", received.GetDecryptedPassword());
            Assert.Equal("db-guid", received.DbGuid);
        }

        [Fact]
        public void LogEntriesGoToTheDatabaseElseToTheLogFile()
        {
            Database db = Hosts.Sql();
            Lumberjack lumberjack = Lumberjack.Instance(Hosts.ConnectionString);
            // Log returns the new row id as a string for error and web error entries, and an empty
            // string for event entries.
            Assert.Equal("1", lumberjack.Log(new ErrorLogEntry(5, "Disk full", "Save", 2, "E6Validator", centerId: 12)));
            Assert.Equal("", lumberjack.Log(new EventLogEntry("Login", userId: 3, centerId: 12, memo: "ann")));
            Assert.Equal("1", lumberjack.Log(new WebErrorLogEntry("Web", EventType.Bug, "Page failed", severity: Severity.Error)));
            Assert.Equal("Disk full", db.Table("ErrorLog").Single()["ErrorMessage"]);
            Assert.Equal("ann", db.Table("EventLog").Single()["Memo"]);
            Assert.Equal((int)EventType.Bug, db.Table("ElrirelEvents").Single()["EventTypeID"]);
            // a web entry made without an OS or computer keeps this machine's
            Assert.Equal(Environment.OSVersion.ToString(), db.Table("ElrirelEvents").Single()["OS"]);
            Assert.Equal(Environment.MachineName, db.Table("ElrirelEvents").Single()["Computer"]);

            SaveSetting("DBGuid", "db-guid");
            Exception thrown;
            try { throw new InvalidOperationException("Bad state"); } catch (Exception e) { thrown = e; }
            // This is the second ErrorLog row, so its id is "2"; it carries the DBGuid setting and
            // the exception's full type name.
            Assert.Equal("2", EnicqCommon.LogEnicqError(thrown, "E6Validator", "ann", 12));
            Row logged = db.Table("ErrorLog").Last();
            Assert.Equal("db-guid", logged["DbGuid"]);
            Assert.Equal("System.InvalidOperationException", logged["ExceptionType"]);
            Assert.Contains("Bad state", (string)logged["ErrorMessage"]);
            Assert.Equal("", EnicqCommon.LogEnicqEvent(new EventLogEntry("Export", centerId: 12)));
            Assert.Equal(2, db.Table("EventLog").Count);

            // the database cannot be reached: the entry goes to today's log file under CommonApplicationData/ELRIREL
            string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ELRIREL",
                AppDomain.CurrentDomain.FriendlyName + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            // Deleting the file first means the checks below read only this test's entries.
            File.Delete(logFile);
            Hosts.StopSql();
            Assert.Equal("", lumberjack.Log(new ErrorLogEntry(7, "Written to the file", "Save", 3)));
            Assert.Equal("", lumberjack.Log(new EventLogEntry("Logout", centerId: 12, memo: "Event to the file")));
            Assert.Equal("", lumberjack.Log(new WebErrorLogEntry("Web", EventType.Bug, "Web error to the file")));
            Assert.Equal("", lumberjack.Log(new ErrorLogEntry(9, 12, "db-guid", "Full entry", "E6Validator", "Save", 9, "", "", DateTime.Now, false, "SQL1", "Express",
                "15.00.2000", "Latin1_General_CI_AS", "SQL_Latin1_General_CP1_CI_AS", "PC1", "Windows", "en-US", false, "ann", null, null, "", "6.0", 1, 2)));
            string text = File.ReadAllText(logFile);
            Assert.Contains("Written to the file", text);
            Assert.Contains("\"ErrorCode\":7", text);
            Assert.Contains("\"Memo\":\"Event to the file\"", text);
            Assert.Contains("\"EventLogType\":\"Logout\"", text);
            Assert.Contains("Web error to the file", text);
            Assert.Contains("\"SqlServerCollation\":\"Latin1_General_CI_AS\"", text);

            // an entry as JSON: its stream reads from the start, its text keeps non-ASCII characters
            var entry = new ErrorLogEntry(10, "Fehler: Größe");
            // SerialStream can be read from its start without rewinding, and both it and ToString
            // keep the non-ASCII characters.
            Assert.Contains("Fehler: Größe", new StreamReader(entry.SerialStream).ReadToEnd());
            Assert.Contains("Fehler: Größe", entry.ToString());

            // threads logging at once through the one Lumberjack: each entry reaches the file
            Parallel.For(0, 40, i => Assert.Equal("", lumberjack.Log(new ErrorLogEntry(8, "Thread " + i + ".", "Save", 3))));
            text = File.ReadAllText(logFile);
            // Each message ends with a period, so "Thread 1." cannot be matched inside "Thread
            // 10.", and each of the 40 entries must be present on its own.
            Assert.All(Enumerable.Range(0, 40), i => Assert.Contains("Thread " + i + ".", text));
        }

        [Fact]
        public void EventsAreRecordedAndReadBack()
        {
            Hosts.Sql();
            ElrirelEvent.RecordEvent("E6Validator", EventType.DataImport, "Imported", "3 infants", centerNumber: 12, nameId: 4, subRoutine: "Import",
                ip: "10.0.0.9", computer: "PC1", version: "6.1.0", severity: Severity.Warning);

            // The first recorded event in the empty table gets id 1, and there is no event 2.
            ElrirelEvent read = ElrirelEvent.GetElrirelEvent(1);
            Assert.Equal("E6Validator", read.Application);
            Assert.Equal(EventType.DataImport, read.EventTypeId);
            Assert.Equal("Imported", read.EventMessage);
            Assert.Equal("3 infants", read.EventDetails);
            Assert.Equal(12, read.CenterId);
            Assert.Equal(4, read.NameId);
            Assert.Equal("10.0.0.9", read.IP);
            Assert.Equal("PC1", read.Computer);
            Assert.Equal(Severity.Warning, read.Severity);
            // A freshly loaded event is not dirty.
            Assert.False(read.IsDirty);
            Assert.Null(ElrirelEvent.GetElrirelEvent(2));

            // an event that is saved again keeps its id
            read.EventMessage = "Imported again";
            // Saving a loaded event updates its row, so the id stays 1 and the version recorded
            // earlier is kept.
            read.Save();
            Assert.Equal(1, read.EventId);
            Assert.Equal("Imported again", ElrirelEvent.GetElrirelEvent(1).EventMessage);
            Assert.Equal("6.1.0", ElrirelEvent.GetElrirelEvent(1).Version);

            // the list of events, all or of one application
            ElrirelEvent.RecordEvent("Other", EventType.Bug, "Other event");
            // Events are listed in the order they were recorded, and they can be filtered by
            // application.
            Assert.Equal(new[] { "Imported again", "Other event" }, ElrirelEvents.GetEvents().Select(e => e.EventMessage));
            Assert.Equal("Other event", ElrirelEvents.GetEvents(application: "Other").Single().EventMessage);

            string message = ElrirelEvent.BuildErrorMessage(new Exception("Boom"), new NameValueCollection { ["Center"] = "12" }).ToString();
            // Each pair in the collection appears on its own line as "key: value", and the
            // exception message comes last, after an "Exception Information" line.
            Assert.Contains(Environment.NewLine + "Center: 12", message);
            Assert.EndsWith("Exception Information" + Environment.NewLine + "Boom", message);
            // With a null collection the text starts with two newlines and then the exception
            // section.
            Assert.StartsWith(Environment.NewLine + Environment.NewLine + "Exception Information", ElrirelEvent.BuildErrorMessage(new Exception("Boom"), null).ToString());

            // a request whose login cookie cannot be read, in a domain that System.Web takes for a web application's
            AppDomain web = AppDomain.CreateDomain("web", null, AppDomain.CurrentDomain.SetupInformation);
            web.SetData(".appDomain", "*");
            web.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            web.SetData(".appVPath", "/");
            // The static method runs inside the new domain; unloading the domain afterwards
            // removes the HttpContext set there.
            web.DoCallBack(EventOfARequestWithAnUnreadableLoginCookie);
            AppDomain.Unload(web);
        }

        private static void EventOfARequestWithAnUnreadableLoginCookie()
        {
            // Builds a minimal request and response so that HttpContext.Current is not null for
            // CreateElrirelEvent.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            // The forms login cookie is added with an empty value, which cannot be read as a login
            // ticket; the event's cookie text must show it as "|[hidden]|".
            HttpContext.Current.Request.Cookies.Add(new HttpCookie(FormsAuthentication.FormsCookieName, ""));
            Assert.Contains("|[hidden]|", ElrirelEvent.CreateElrirelEvent().Cookies);
        }

        /// <summary>A caller's object kept through prcGetobdaZa and prcSaveobdaZa.</summary>
        private class Note : ElrirelObjectClassBase
        {
            /// <summary>
            /// LoadData sets this field directly so that a loaded note is not marked dirty; only
            /// the Text setter sets IsDirty.
            /// </summary>
            private string _text;
            /// <summary>
            /// Selects the connection string key that the base class uses for both procedures.
            /// </summary>
            public override string ConnectionName => "EventConnectionString";
            protected override string RetrieveStoredProcedure => "prcGetobdaZa";
            protected override string SaveStoredProcedure => "prcSaveobdaZa";
            public string Text { get { return _text; } set { _text = value; IsDirty = true; } }
            public int NoteId => Id;

            public static Note Load(int id)
            {
                // RequestParameters pass the id to the retrieve procedure; FetchData then runs it,
                // and the asserts show that the row is handed to LoadData.
                var note = new Note { RequestParameters = new[] { new SqlParameter("@elrirelEventID", id) } };
                note.FetchData();
                return note;
            }

            public override void LoadData(DataRow dr)
            {
                // Column names are those of the row that prcGetobdaZa returns.
                Id = (int)dr["elrirelEventId"];
                _text = (string)dr["EventMessage"];
            }

            /// <summary>
            /// A new note sends Id 0, and the test shows it comes back as 1; a loaded note sends
            /// its own id, so the same row is updated.
            /// </summary>
            protected override SqlParameter[] SaveParameters() => new[] { new SqlParameter("@elrirelEventId", Id), new SqlParameter("@Application", "Notes"), new SqlParameter("@EventMessage", Text) };
        }

        [Fact]
        public void ObjectsAreKeptThroughStoredProcedures()
        {
            Hosts.Sql();
            var note = new Note { Text = "first" };
            note.Save();
            Assert.Equal(1, note.NoteId);

            Note read = Note.Load(1);
            Assert.Equal("first", read.Text);
            read.Text = "changed";
            read.Save();
            Assert.Equal("changed", Note.Load(1).Text);
            Assert.Equal(1, read.NoteId);

            // Loading an id that has no row throws a plain Exception whose message contains this
            // text.
            Assert.Contains("retured 0 rows", Assert.Throws<Exception>(() => Note.Load(5)).Message);
        }
    }
}
