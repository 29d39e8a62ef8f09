/*
 * Runs E6Validator's start-up and batch validation against the database that Hosts.Sql returns.
 * Start-up must load every lookup and report each reason it cannot start; the WPF window must sit
 * where App's StartupUri looks; a batch run must save statuses, errors and duplicate record
 * numbers; InfantRecords must save errors and form statuses from flat rows. Rules come from
 * start-up's database load or from RulesTests' XML folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Resources;
using BusinessRulesLibrary;
using E6Validator.Model;
using obvaRix.Models;
using SqlServerStandIn;
using Xunit;

namespace EnicqTests
{
    /// <summary>
    /// E6Validator's start-up and validation through the SQL Server stand-in.
    /// </summary>
    public class ValidatorTests
    {
        [Fact]
        public void StartupProtocolReadsTheConnectionFileAndLoadsEveryLookup()
        {
            Hosts.Sql();
            Hosts.SaveCodes();

            StartupResult result = StartupProtocol.RunStartupProtocol();

            // The start-up message is shown as the failure text if the flag is false.
            Assert.True(result.RunEnicqFlag, result.StartupResultMessage);
            Assert.Equal(3, RulesController.SurgeryCodes.Count);
            Assert.Equal(15, RulesController.FieldDefinitions[DateTime.Now.Year].Count);
            // The saved codes give a single value set, described as Yes.
            Assert.Equal("Yes", result.ValueSets.Single().Description);
            Assert.Equal("VT", StartupProtocol.States.Single().StateAbbreviation);
        }

        [Fact]
        public void TheWindowIsStoredWhereAppsStartupUriLooks()
        {
            // App.xaml's StartupUri="MainWindow.xaml" resolves from the assembly's root: /E6Validator;component/mainwindow.xaml
            using (var reader = new ResourceReader(typeof(StartupProtocol).Assembly.GetManifestResourceStream("E6Validator.g.resources")))
                Assert.Contains("mainwindow.baml", reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key));
        }

        [Fact]
        public void StartupProtocolReportsEachReasonItCannotStart()
        {
            Hosts.Sql();
            // Each case breaks the connection file another way; StartupResult is read from the
            // return value and from the static property alike.
            File.Delete(Hosts.ConnectionFilePath);
            StartupResult result = StartupProtocol.RunStartupProtocol();
            Assert.False(result.RunEnicqFlag);
            Assert.Contains("unable to find your connection file", result.StartupResultMessage);

            // Not Base64, so the file fails before any decryption.
            File.WriteAllText(Hosts.ConnectionFilePath, "not base64 at all!");
            Assert.False(StartupProtocol.RunStartupProtocol().RunEnicqFlag);
            Assert.Contains("connection file appears to be corrupted", StartupProtocol.StartupResult.StartupResultMessage);

            // Properly encrypted with the manager's passphrase but holding unfinished XML, which
            // gives the format message.
            File.WriteAllText(Hosts.ConnectionFilePath, EnicqEncryptor.EncryptString(elrirelEncryptedConnection.EncryptedXmlConfigurationManager.Passphrase, "<Configuration>"));
            Assert.False(StartupProtocol.RunStartupProtocol().RunEnicqFlag);
            Assert.Contains("format problem was encountered", StartupProtocol.StartupResult.StartupResultMessage);

            Hosts.WriteConnectionFile(Hosts.SqlConnectionString(1));
            Assert.False(StartupProtocol.RunStartupProtocol().RunEnicqFlag);
            // SqlConnectionString(1) leads to a failed connection whose text contains
            // Snix_Connect, the unreachable case SqlTests also checks.
            Assert.Contains("Snix_Connect", StartupProtocol.StartupResult.StartupResultMessage);

            // an empty database: it connects, but the lookups are missing
            Hosts.Sql();
            // Hosts.Sql without SaveCodes leaves a reachable empty database; the message names
            // Birth Defect Codes among what is missing.
            result = StartupProtocol.RunStartupProtocol();
            Assert.False(result.RunEnicqFlag);
            Assert.Contains("could not be loaded from the database", result.StartupResultMessage);
            Assert.Contains("Birth Defect Codes", result.StartupResultMessage);
        }

        [Fact]
        public void ValidateAllInfantsSavesStatusesErrorsAndDuplicateMrns()
        {
            Database db = Hosts.Sql();
            Hosts.SaveCodes();
            // Start-up must succeed first, since the batch relies on the lookups it loads.
            Assert.True(StartupProtocol.RunStartupProtocol().RunEnicqFlag);
            new E6Center { CenterId = 12, CenterName = "Center A", Active = true }.SaveServiceData();
            // Center 13 is inactive, and CollectCenters leaves it out.
            new E6Center { CenterId = 13, CenterName = "Closed center", Active = false }.SaveServiceData();
            // Five records: 1 and 3 share MRN1, while 4 and 5 have none.
            ValidatorInfantRecordInterface.SaveInfantRecords(new List<InfantRecord>
            {
                RulesTests.Record("ID=1", "MEDICALRECORDNUMBER=MRN1"),
                RulesTests.Record("ID=2", "MEDICALRECORDNUMBER=MRN2"),
                RulesTests.Record("ID=3", "MEDICALRECORDNUMBER=MRN1"),
                RulesTests.Record("ID=4", "MEDICALRECORDNUMBER="),
                RulesTests.Record("ID=5", "MEDICALRECORDNUMBER=")
            });
            // a deleted record that holds no MRN
            db.Table("InfantData").Add(new Row { ["CenterID"] = "12", ["ELRIRELInfantID"] = "6", ["FieldName"] = "DELETED", ["Value"] = "1" });
            // the data changes in the database after it was saved
            db.Table("InfantData").Single(r => (string)r["ELRIRELInfantID"] == "2" && (string)r["FieldName"] == "BWGT")["Value"] = "300";
            // Cleared so the later assertion sees only this run's batch errors.
            db.Table("BatchInfantErrors").Clear();

            // MainViewModel.ValidateAllInfants, in its order
            List<E6Center> centers = Centers.CollectCenters();
            Assert.Equal(new[] { 12 }, centers.Select(c => c.CenterId));
            // Six records: the five saved and the deleted one added by hand.
            List<InfantRecord> records = ValidatorInfantRecordInterface.FetchAllInfantRecords(centers[0].CenterId);
            Assert.Equal(6, records.Count);
            // batchValidate validates what was fetched again, so infant 2's changed BWGT of 300
            // shows up.
            DataTable validated = ValidatorInfantRecordInterface.SaveInfantRecords(records, batchValidate: true);

            Assert.Equal(new[] { "E", "E", "E", "I", "I", "C" }, validated.Rows.Cast<DataRow>().Select(r => (string)r["RecordStatus"]));
            Func<string, string> status = id => (string)db.Table("InfantData").Single(r => (string)r["ELRIRELInfantID"] == id && (string)r["FieldName"] == "RecordStatus")["Value"];
            // The stored RecordStatus row is updated too, not only the returned table.
            Assert.Equal("E", status("2"));
            // Each error as ID:FieldID:ErrorNumber, sorted so the compare does not depend on save
            // order.
            var errors = db.Table("BatchInfantErrors").Select(r => r["ID"] + ":" + r["FieldID"] + ":" + r["ErrorNumber"]).OrderBy(e => e).ToList();
            // infant 2: BWGT (field 8) out of range; infants 1 and 3 share an MRN (field 6); 4 and 5 lack one, which is no duplicate
            Assert.Equal(new[] { "1:6:-200", "2:8:1", "3:6:-200", "4:6:-1", "5:6:-1" }, errors);
        }

        [Fact]
        public void InfantRecordsSaveTheirErrorsAndFormStatus()
        {
            Database db = Hosts.Sql();
            // Rules come from the XML folder, and InfantRecords gets its connection string through
            // a static property.
            RulesController.LoadFromXmlFiles(RulesTests.RulesFolder);
            RulesController.LoadFormFieldsFromXml(RulesTests.RulesFolder);
            InfantRecords.ConnectionString = Hosts.ConnectionString;
            // Column names match field names, and each row becomes one record.
            DataTable flat = new DataTable { Columns = { "HOSPNO", "ID", "BYEAR", "PHIDATA", "CertificationFlag", "MEDICALRECORDNUMBER", "BDATE", "BWGT", "FDISP", "DDATE", "SURG" } };
            string year = DateTime.Now.Year.ToString();
            flat.Rows.Add("12", "1", year, "1", "1", "AB1", year + "-01-05", "300", "1", year + "-01-15", "0");
            // Row 1 has BWGT 300, out of range; row 2 is the valid baseline.
            flat.Rows.Add("12", "2", year, "1", "1", "AB2", year + "-01-05", "1200", "1", year + "-01-15", "0");

            var records = new InfantRecords();
            records.LoadData(flat.Rows);
            // saveFormStatus also writes FormStatus rows holding RECSTAT and the rules version.
            records.SaveInfantErrors(saveFormStatus: true);

            var errors = db.Table("InfantErrors").Select(r => r["ID"] + " " + r["FieldName"] + " " + r["ErrorNumber"] + " " + r["ErrorType"] + " " + r["ErrorMessage"]).ToList();
            // A record without errors still gets a row, named NoErrors, with number 0.
            Assert.Equal(new[] { "1 BWGT 1 E BIRTH WEIGHT is out of range", "2 NoErrors 0 0 No Errors" }, errors);
            var forms = db.Table("FormStatus").Select(r => r["ID"] + " " + r["RECSTAT"] + " " + r["BRVersion"]).ToList();
            Assert.Equal(new[] { "1 E " + InfantRecord.Version, "2 C " + InfantRecord.Version }, forms);

            // a record whose data holds no PHIDATA: its PHI field's error (the blank MRN) is left out, the others are saved
            InfantRecord noPhiData = RulesTests.Record("ID=3", "MEDICALRECORDNUMBER=", "BWGT=300");
            // PHIDATA is removed after validation, so the blank MRN's error is already on the
            // record.
            noPhiData.RecordData.Remove("PHIDATA");
            new InfantRecords { noPhiData }.SaveInfantErrors();
            Assert.Equal("3 BWGT 1 E BIRTH WEIGHT is out of range", db.Table("InfantErrors").Where(r => (string)r["ID"] == "3").Select(r => r["ID"] + " " + r["FieldName"] + " " + r["ErrorNumber"] + " " + r["ErrorType"] + " " + r["ErrorMessage"]).Single());
        }
    }
}
