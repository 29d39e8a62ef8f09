using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using BusinessRulesLibrary;
using ElrirelServicesStandIn;
using garmeTra;
using garmeTra.Connectors;
using obvaRix;
using obvaRix.Exceptions;
using obvaRix.Models;
using quaraRia;
using SqlServerStandIn;
using Xunit;

namespace EnicqTests
{
    /// <summary>
    /// The registry's web services through its stand-in (and SQL Server's).
    /// </summary>
    public class RegistryTests
    {
        private readonly Registry _registry = Hosts.Registry();
        private readonly Database _db = Hosts.Sql();
        /// <summary>
        /// Used as a URL where nothing answers.
        /// </summary>
        private static readonly string DeadUrl = "http://127.0.0.1:1/";

        private void ConnectToServices()
        {
            string message;
            // The message returned by the service test is used as the assert's failure text.
            Assert.True(EnicqCommon.TestWebServices(_registry.ServicesUrl, out message), message);
        }

        /// <summary>Runs calls while nothing answers at the registry's URLs, found while it was up.</summary>
        private void WhileTheRegistryIsDown(Action calls)
        {
            // Connecting first makes the service URLs known while the registry is still up.
            ConnectToServices();
            _registry.Stop();
            try { calls(); }
            finally { _registry.Start(_registry.Port); }
        }

        [Fact]
        public void ServicesAreFoundAndTested()
        {
            string message;
            Assert.True(EnicqCommon.TestWebServices(_registry.ServicesUrl, out message));
            Assert.StartsWith("Good Response From: " + _registry.ServicesUrl, message);
            // A service's display name maps to the services URL plus its path, and an unknown name
            // gives "".
            Assert.Equal(_registry.ServicesUrl + "BirthDefectCodes", EnicqCommon.GetServiceUrl("Birth Defect Codes"));
            Assert.Equal("", EnicqCommon.GetServiceUrl("No Such Service"));
            Assert.True(EnicqCommon.TestSchemaService(out message));
            WhileTheRegistryIsDown(() =>
            {
                Assert.False(EnicqCommon.TestSchemaService(out message));
                Assert.Equal("Unable to find SqlSchema service. Service is down or not responding.", message);
            });

            var services = new Services();
            Assert.True(services.TestWebService(_registry.ServicesUrl, null));
            Assert.Equal(_registry.ServicesUrl + "ErrorSubmission", services.GetServiceUrl(ServiceNames.ErrorSubmission));
            Assert.False(services.TestWebService(DeadUrl, null));
            Assert.False(new Services().TestWebService(DeadUrl, null));

            // Services rows are seeded directly; ServiceIsActive reads their Active flag, and a
            // name with no row counts as inactive.
            _db.Table("Services").Add(new Row { ["ServiceName"] = "Version", ["Active"] = true });
            _db.Table("Services").Add(new Row { ["ServiceName"] = "Record", ["Active"] = false });
            Assert.True(Services.ServiceIsActive("Version"));
            Assert.False(Services.ServiceIsActive("Record"));
            Assert.False(Services.ServiceIsActive("Center"));

            // a URL that answers with an empty list, one where nothing answers (no status, whatever an earlier list got), one that answers no list
            Assert.False(EnicqCommon.TestWebServices(_registry.ServicesUrl + "Version", out message));
            Assert.Equal("We were able to connect to ELRIREL but unable to find any active services.", message);
            Assert.False(EnicqCommon.TestWebServices(DeadUrl, out message));
            Assert.StartsWith("We were unable to connect to ELRIREL or received a bad response.", message);
            Assert.False(EnicqCommon.TestWebServices(_registry.ServicesUrl + "Nothing", out message));
            Assert.StartsWith("We were unable to connect to ELRIREL or received a bad response.", message);
            Assert.Contains("(404) Not Found", message);
            // The bad response is also logged to ErrorLog, with an ArgumentException as the
            // exception type.
            Assert.Contains("System.ArgumentException", (string)_db.Table("ErrorLog").Last()["ExceptionType"]);
        }

        [Fact]
        public void CodesAreUpdatedFromTheRegistryIntoTheDatabase()
        {
            ConnectToServices();
            string message;
            Assert.True(EnicqCommon.UpdateCodes(_registry.ServicesUrl, out message), message);

            Assert.Equal(6, _db.Table("FieldDefinitions").Count);
            Assert.Equal("VT", _db.Table("States").Single()["StateCd"]);
            Assert.Equal(2, _db.Table("FieldSets").Count);
            Assert.Equal("4060", _db.Table("ApplicationErrorMessages").Single()["SqlErrorCode"]);
            RulesController.LoadSurgeryCodesFromDatabase(Hosts.ConnectionString);
            RulesController.LoadErrorMessagesFromDataBase(Hosts.ConnectionString);
            // These loads fill RulesController's static tables from the database that UpdateCodes
            // has just filled.
            RulesController.LoadFieldDefinitionsFromDatabase(Hosts.ConnectionString);
            Assert.Equal("PDA ligation", RulesController.SurgeryCodes["S101"].Name);
            Assert.Equal(ErrorType.Warning, RulesController.ErrorMessages[50].Type);
            // Field definitions are kept by year and come back in the order they were defined.
            Assert.Equal(new[] { "HOSPNO", "ID", "BYEAR", "BWGT", "SURG", "SURGCODE" }, RulesController.FieldDefinitions[DateTime.Now.Year].Keys.Cast<string>());

            // a service test reads the list without saving it; an unknown list is refused
            _db.Table("States").Clear();
            EnicqCommon.UpdateFromService("States", out message, serviceTest: true);
            Assert.Equal("", message);
            Assert.Empty(_db.Table("States"));
            // A list name that the update does not know throws instead of returning a message.
            Assert.Throws<ArgumentOutOfRangeException>(() => EnicqCommon.UpdateFromService("Hospitals", out message));

            // a list that cannot be saved is recorded as an event and fails the update
            Hosts.WriteConnectionFile(Hosts.SqlConnectionString(1));
            elrirelEncryptedConnection.EncryptedXmlConfigurationManager.GetConfigurationManager(Hosts.ConnectionFilePath);
            Assert.Throws<System.Data.SqlClient.SqlException>(() => EnicqCommon.UpdateCodes(_registry.ServicesUrl, out message));
            Assert.StartsWith("Save to Database SQL Exception", (string)_db.Table("ElrirelEvents").Single()["EventMessage"]);
        }

        [Fact]
        public void RulesLoadFromTheCodeServices()
        {
            RulesController.LoadFromCodeServices(_registry.ServicesUrl, null);

            // The surgery codes come back in the order they were loaded.
            Assert.Equal(new[] { "S101", "S999" }, RulesController.SurgeryCodes.Keys);
            Assert.Equal("Anencephaly", RulesController.BirthDefects["601"].Name);
            Assert.Equal("South Hospital", ((Transfer)RulesController.TransferCodes["1002"]).CenterName);
            Assert.Single(RulesController.BacterialPathogens);
            Assert.Single(RulesController.CongenitalInfections);
            Assert.Equal("SURGCODE", RulesController.FieldRelationships.Single().ChildFieldName);
            var record = new InfantRecord();
            // Each pair is split at '=' into a field name and a value; the birth year is the
            // current year, so the field definitions for this year apply.
            foreach (string pair in new[] { "HOSPNO=12", "ID=1", "BYEAR=" + DateTime.Now.Year, "BWGT=5200", "SURG=1", "SURGCODE=S000" })
            {
                record.UpdateFieldValue(pair.Split('=')[0], pair.Split('=')[1]);
            }
            record.ValidateRecord(false);
            // A birth weight of 5200 gets error 50, a surgery code of S000 (not among the loaded
            // codes) gets error 1, and the record's status becomes "E".
            Assert.Equal(new[] { 50 }, record.RecordData["BWGT"].Errors);
            Assert.Equal(new[] { 1 }, record.RecordData["SURGCODE"].Errors);
            Assert.Equal("E", record.Status);

            // A URL where nothing answers makes the load throw a plain Exception.
            Exception e = Assert.Throws<Exception>(() => RulesController.LoadFromCodeServices(DeadUrl, null));
            Assert.StartsWith("Could not communicate with the Contoso Registry URL service.", e.Message);
        }

        [Fact]
        public void VersionChecksGiveEachOutcome()
        {
            ConnectToServices();
            string message;
            // The same version passes with an empty message, an optional update passes with a
            // notice, and a database update with a deadline still passes.
            Assert.True(EnicqCommon.CheckVersionInfo("EnicqFE", "6.3.0", out message));
            Assert.Equal("", message);
            Assert.True(EnicqCommon.CheckVersionInfo("EnicqFE", "6.2.5", out message));
            Assert.StartsWith("The eNICQ application has an update available.", message);
            Assert.True(EnicqCommon.CheckVersionInfo("EnicqBE", "6.1.0", out message));
            Assert.StartsWith("The eNICQ database has a required update that will be mandatory on", message);
            // A missing required update, or an application that has no version data, fails.
            Assert.False(EnicqCommon.CheckVersionInfo("EnicqFE", "6.1.0", out message));
            Assert.StartsWith("The eNICQ application is missing a required update.", message);
            Assert.False(EnicqCommon.CheckVersionInfo("Other", "1.0.0", out message));
            Assert.Equal("Version Info Service could not find any version information available for Other, version 1.0.0.", message);

            string shown = null;
            // When a display callback is given, the title and text go to it and the out message
            // stays empty.
            Assert.False(EnicqCommon.CheckVersionInfo("EnicqFE", "6.1.0", out message, displayMessageMethod: (text, title, warn) => shown = title + ": " + text));
            Assert.StartsWith("eNICQ 6.1.0 Update Available: The eNICQ application is missing", shown);
            Assert.Equal("", message);
        }

        [Fact]
        public void RecordsAndErrorsAreSubmittedAndTestCentersListed()
        {
            ConnectToServices();
            HttpWebResponse response = EnicqCommon.SubmitInfantRecord("{'HOSPNO':'12','ID':'1'}");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var answer = Elrirel.Common.Serializer.Deserialize<ElrirelResponse>(RestfulInterface.StreamToString(response.GetResponseStream()));
            Assert.Equal("Record received", answer.Message);
            Assert.Equal("{'HOSPNO':'12','ID':'1'}", _registry.Records.Last());

            Assert.Equal(HttpStatusCode.OK, EnicqCommon.SubmitError("{'ErrorCode':5}").StatusCode);
            Assert.Equal("{'ErrorCode':5}", _registry.Errors.Last());

            Assert.Equal("Test Center B", EnicqCommon.GetTestCenters()["901"]);
            // With the registry down, the test-center lookup throws instead of returning an empty
            // list.
            WhileTheRegistryIsDown(() => Assert.Throws<ServiceNotRespondingException>(() => EnicqCommon.GetTestCenters()));
        }

        [Fact]
        public void LicenceKeyedCallsAreRefused()
        {
            ConnectToServices();
            var key = new EnicqLicenseKey("secret", 12);

            // A key for center 12 is refused with 403 and thrown as InactiveCenterException, while
            // an empty or unreadable key gives null without a call.
            var refused = Assert.Throws<InactiveCenterException>(() => EnicqCommon.CheckLicenseKey(key.Key));
            Assert.Equal(403, refused.HttpResponseCode);
            Assert.Contains("holds no licence keys", refused.HttpResponseMessage);
            Assert.Null(EnicqCommon.CheckLicenseKey(""));
            Assert.Null(EnicqCommon.CheckLicenseKey("not a key"));

            // Each keyed call reports failure in its own way: false, an empty string, or false.
            Assert.False(EnicqCommon.AddCenterToGuid(12, key));
            Assert.Equal("", EnicqCommon.UpdateInstallType(12, true, key));
            Assert.False(EnicqCommon.UpdateLoginType(12, false, key));
            string message;
            Assert.False(EnicqCommon.RunSchemaUpdate(12, "6.0.0", key, out message));
            Assert.Equal("SqlSchema service encountered a technical error.", message);
            // a request with a body that nothing answers fails as one without
            WhileTheRegistryIsDown(() =>
            {
                Assert.False(EnicqCommon.RunSchemaUpdate(12, "6.0.0", key, out message));
                Assert.Equal("Unable to find SqlSchema service. Service is down or not responding.", message);
            });
        }

        [Fact]
        public void RestfulInterfaceSendsJsonAndReadsStreams()
        {
            var rest = new RestfulInterface();
            string said = null;
            // The Message event receives a status line for each request, as the asserts below
            // show.
            rest.Message += (sender, message) => said = message;

            HttpWebResponse response = rest.SendJsonQuery(_registry.ServicesUrl + "States", "GET");
            Assert.Contains("\"StateAbbreviation\":\"VT\"", RestfulInterface.StreamToString(response.GetResponseStream()));
            Assert.Equal("Good Response From: " + _registry.ServicesUrl + "States", said);

            response = rest.SendJsonQuery(_registry.ServicesUrl + "Version", "POST", "{'ApplicationName':'EnicqFE','VersionNumber':'6.3.0'}");
            Assert.Contains("\"UpdateAvailable\":false", RestfulInterface.StreamToString(response.GetResponseStream()));

            response = rest.SendJsonQuery(_registry.ServicesUrl + "Center", "POST", "{}");
            // A 403 answer is returned as a response rather than thrown, and the message names the
            // URL and the body sent.
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Equal("The remote server returned an error: (403) Forbidden. " + _registry.ServicesUrl + "Center:{}", said);

            // Where nothing answers, MakeRequest returns null.
            Assert.Null(new ElrirelConnector().MakeRequest(DeadUrl));

            var zip = new MemoryStream();
            // leaveOpen is true so that the stream outlives the archive; disposing the archive
            // writes the zip's directory into it.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (string name in new[] { "a.json", "readme.txt", "b.json" })
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    {
                        writer.Write("[" + name + "]");
                    }
                }
            }
            // The stream is rewound so that it can be read from the start.
            zip.Position = 0;
            // Only the .json entries are joined, in the order they were added, and readme.txt is
            // skipped.
            Assert.Equal("[a.json][b.json]", RestfulInterface.ParseZipArchive(zip));
        }
    }
}
