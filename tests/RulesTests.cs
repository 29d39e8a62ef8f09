/*
 * Exercises the rules engine end to end. The constructor reloads rules and form fields from the
 * Rules folder beside the test assembly before each test. Record builds and validates an
 * InfantRecord from a valid baseline, and each test checks one part of the loaded rules or of the
 * field, form and record statuses they produce. Rules live in static members of RulesController,
 * so the assembly attribute below turns off parallel runs, and one test clears a private static
 * field by reflection before reloading it. SqlTests and ValidatorTests reuse Record and
 * RulesFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using BusinessRulesLibrary;
using garmeTra;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnicqTests
{
    /// <summary>
    /// Rules from the example's rules folder, one infant record validated with them.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Built from the base directory, not the working directory, so the rules files must sit in
        /// a Rules folder beside the test assembly; ValidatorTests loads from the same path.
        /// </summary>
        public static readonly string RulesFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Rules");

        /// <summary>
        /// xUnit makes a new instance for every test, so each test starts with a fresh load from
        /// the XML files after whatever earlier tests changed in RulesController's static state.
        /// </summary>
        public RulesTests()
        {
            RulesController.LoadFromXmlFiles(RulesFolder);
            // Form fields come from a separate call; FormStatus and the count of 28D and XFR
            // fields in the first test depend on it.
            RulesController.LoadFormFieldsFromXml(RulesFolder);
        }

        // A complete, valid record of this year; pairs change or add fields ("" blanks one).
        public static InfantRecord Record(params string[] pairs)
        {
            // The baseline is an infant born 5 January and discharged 15 January of the current
            // year, so LOS works out to 10. BWGT 1200 raises no warning while 5200 does, and SURG
            // 0 with FDISP 1 keeps the surgery and transfer fields hidden.
            var values = new Dictionary<string, string>
            {
                ["HOSPNO"] = "12", ["ID"] = "1", ["BYEAR"] = DateTime.Now.Year.ToString(), ["PHIDATA"] = "1", ["CertificationFlag"] = "1",
                ["MEDICALRECORDNUMBER"] = "AB1", ["BDATE"] = DateTime.Now.Year + "-01-05", ["BWGT"] = "1200", ["FDISP"] = "1",
                ["DDATE"] = DateTime.Now.Year + "-01-15", ["SURG"] = "0"
            };
            // Each pair is split on '=', so "DDATE=" gives an empty value that blanks the field. A
            // pair without '=' has no second part and throws, and a value holding another '=' is
            // cut at it.
            foreach (var pair in pairs.Select(p => p.Split('=')))
            {
                // Indexer assignment replaces a baseline value or adds a field the baseline lacks,
                // such as SURGCODE.
                values[pair[0]] = pair[1];
            }
            var record = new InfantRecord();
            foreach (var kvp in values)
            {
                record.UpdateFieldValue(kvp.Key, kvp.Value);
            }
            // Validation runs once after every value is set, so rules that read several fields see
            // the final values, e.g. DDATE compared with BDATE, or LOS from both dates.
            record.ValidateRecord(false);
            return record;
        }

        [Fact]
        public void LoadFromXmlFilesLoadsCodesRulesAndForms()
        {
            // The keys keep the file's order, S101, S999, S050, and the assertion compares that
            // order.
            Assert.Equal(new[] { "S101", "S999", "S050" }, RulesController.SurgeryCodes.Keys);
            Assert.Equal(2, RulesController.BirthDefects.Count);
            Assert.Equal("1002", RulesController.TransferCodes["1002"].Code);
            Assert.Equal("Escherichia coli", RulesController.BacterialPathogens["2"].Name);
            Assert.Equal(2, RulesController.CongenitalInfections.Count);
            Assert.Equal("SURGDESC", RulesController.FieldRelationships[1].ChildFieldName);
            Assert.Equal(ErrorType.Warning, RulesController.ErrorMessages[50].Type);
            // Only the 28D and XFR forms are counted; together they hold four fields.
            Assert.Equal(4, RulesController.FormFields.Count(f => f.Form == "28D" || f.Form == "XFR"));

            // five birth years, each with every field, ordered so that a field follows those it depends on
            Assert.Equal(Enumerable.Range(DateTime.Now.Year - 3, 5), RulesController.FieldDefinitions.Keys.OrderBy(y => y));
            // Cast<string> is needed because a year's definitions expose their keys as a
            // non-generic collection.
            var names = RulesController.FieldDefinitions[DateTime.Now.Year].Keys.Cast<string>().ToList();
            Assert.Equal(15, names.Count);
            Assert.True(names.IndexOf("LOS") > names.IndexOf("DDATE"));
            Assert.True(names.IndexOf("SURGDESC") > names.IndexOf("SURGCODE"));
            Assert.True(names.IndexOf("SURGCODE") > names.IndexOf("SURG"));

            // The definition is looked up by name alone, with no birth year given.
            var bwgt = RulesController.GetBusinessFieldDefinitionByFieldName("BWGT");
            Assert.Equal(DataTypeOption.Integer, bwgt.DataType);
            Assert.Equal(Elrirel.CertificationType.RSV34, bwgt.CertType);
            // Error 50 is the warning that WarningsLockAndCalculationCriteria gets for BWGT 5200;
            // it is the only key of the dependent-field map.
            Assert.Equal(new[] { 50 }, bwgt.GetDependentFieldsByErrorCode.Keys);
            // a field that another field's lock interaction reads lists it among its lock dependents
            Assert.Equal(new[] { "MEDICALRECORDNUMBER" }, RulesController.GetBusinessFieldDefinitionByFieldName("PHIDATA").LockInteractionFieldsDependentOnMe);
            // a field without formulas calculates no value
            Assert.Null(bwgt.Value(new Dictionary<string, FieldData>()));
        }

        [Fact]
        public void DateCalculationsAndDateRangesOnBlankDates()
        {
            var fields = new Dictionary<string, FieldData> { ["BDATE"] = new FieldData("BDATE", "2026-01-05"), ["DDATE"] = new FieldData("DDATE", ""), ["DAYS"] = new FieldData("DAYS", "5") };
            var withoutDdate = new Dictionary<string, FieldData> { ["BDATE"] = fields["BDATE"] };

            // a blank date counts as a missing one
            var diff = new ResultDateDiff { DatePart = DatePartOption.Day, Field1 = "BDATE", Field2 = "DDATE" };
            // Each pair of asserts compares the map with a blank DDATE against one without DDATE,
            // so it holds whatever a missing date yields.
            Assert.Equal(diff.Value(withoutDdate), diff.Value(fields));
            var add = new ResultDateAdd { DatePart = DatePartOption.Day, FieldName = "DDATE", Number = 1 };
            Assert.Equal(add.Value(withoutDdate), add.Value(fields));
            var part = new ResultDatePart { DatePart = DatePartOption.Year, FieldName = "DDATE" };
            Assert.Equal(part.Value(withoutDdate), part.Value(fields));
            // An empty value fails a date range even when the upper bound is years ahead.
            Assert.False(new DateRangeValue { MaxValue = new DateTime(2030, 1, 1) }.Match("", fields));

            // the days to add come from the value field, none when it is blank, else from the rule
            add = new ResultDateAdd { DatePart = DatePartOption.Day, FieldName = "BDATE", ValueField = "DAYS", Number = 1 };
            // DAYS holds 5, so 5 January plus 5 days gives 10 January; the rule's Number of 1 is
            // not used while the value field is filled.
            Assert.Equal(new DateTime(2026, 1, 10), add.Value(fields));
            // withoutDdate has no DAYS entry, so the rule's Number applies: 5 January plus 1 gives
            // 6 January.
            Assert.Equal(new DateTime(2026, 1, 6), add.Value(withoutDdate));
            fields["DAYS"].Value = "";
            // A blank DAYS adds nothing at all, so the result is BDATE itself rather than BDATE
            // plus Number.
            Assert.Equal(new DateTime(2026, 1, 5), add.Value(fields));

            // a result on a date part depends on that date
            Assert.Equal(new[] { "DDATE" }, new Result { DatePart = part }.GetDependentFields(new HashSet<string>()));
        }

        [Fact]
        public void ValidRecordIsCorrectWithHiddenFieldsAndCalculation()
        {
            // The unchanged baseline record.
            var record = Record();

            // Every field, hidden ones included, must end with no errors and status C.
            Assert.All(record.RecordData.Values, f => Assert.Empty(f.Errors));
            Assert.All(record.RecordData.Values, f => Assert.Equal("C", f.Status));
            // LOS is DDATE less BDATE: 15 January minus 5 January gives 10.
            Assert.Equal("10", record.RecordData["LOS"].Value);
            // FDISP=1 and SURG=0 in the baseline keep the transfer and surgery fields hidden.
            Assert.True(record.RecordData["TRANSCODE"].Hidden);
            Assert.True(record.RecordData["SURGCODE"].Hidden);
            Assert.True(record.RecordData["SURGDESC"].Hidden);
            Assert.False(record.RecordData["MEDICALRECORDNUMBER"].Locked);
            Assert.Equal("C", record.Status);
            Assert.Equal("C", record.OldStatus);
            // FormStatus is passed as a method group. XFR and SUP give N here, and they change
            // once RecordAndFormStatuses sets FDISP=2 and CertificationFlag=3.
            Assert.Equal(new[] { "C", "C", "N", "N" }, new[] { "28D", "DIS", "XFR", "SUP" }.Select(record.FormStatus));
        }

        /// <summary>
        /// Each row changes one baseline field so one rule fails, and the code must be that field's
        /// only error. -10 marks a value failing its data type and -1 a blank required field, the
        /// only case given status B instead of E.
        /// </summary>
        [Theory]
        [InlineData("BWGT", "300", 1)]                  // Range
        [InlineData("BWGT", "heavy", -10)]              // not an Integer
        [InlineData("FDISP", "7", 1)]                   // Value
        [InlineData("BDATE", "1999-12-31", 1)]          // DateRange
        [InlineData("DDATE", "2000-01-01", 60)]         // FieldComparison with BDATE
        [InlineData("MEDICALRECORDNUMBER", "AB-1", 1)]  // Regex
        [InlineData("CertificationFlag", "2", 1)]       // BitFlag
        [InlineData("BWGT", "", -1)]                    // blank required field
        public void EachRuleKindGivesItsErrorCode(string field, string value, int code)
        {
            var record = Record(field + "=" + value);

            // Compared as a sequence, so any second error on the field fails the test.
            Assert.Equal(new[] { code }, record.RecordData[field].Errors);
            Assert.Equal(code == -1 ? "B" : "E", record.RecordData[field].Status);
        }

        [Fact]
        public void LookupAndFreeTextFollowTheCodeListAndItsHideInteraction()
        {
            // FDISP=2 and SURG=1 make TRANSCODE and SURGCODE visible, and transfer code 1001 is
            // accepted.
            var record = Record("SURG=1", "SURGCODE=S999", "FDISP=2", "TRANSCODE=1001");
            Assert.False(record.RecordData["SURGCODE"].Hidden);
            Assert.False(record.RecordData["TRANSCODE"].Hidden);
            Assert.Empty(record.RecordData["TRANSCODE"].Errors);
            // S999 requires a description: the free text field shows and is required
            Assert.Equal(new[] { -1 }, record.RecordData["SURGDESC"].Errors);

            // Lowercase s101 is accepted, so the code lookup ignores case. S101 needs no
            // description, so SURGDESC stays hidden.
            record = Record("SURG=1", "SURGCODE=s101");
            Assert.Empty(record.RecordData["SURGCODE"].Errors);
            Assert.True(record.RecordData["SURGDESC"].Hidden);

            // unknown code, and a code outside the birth year
            Assert.Equal(new[] { 1 }, Record("SURG=1", "SURGCODE=S000").RecordData["SURGCODE"].Errors);
            // S050 is in the code list, so its error comes from the year range rather than from
            // being unknown; both cases give error 1.
            Assert.Equal(new[] { 1 }, Record("SURG=1", "SURGCODE=S050").RecordData["SURGCODE"].Errors);

            // a hide criteria without fields holds for any record, and is written back without fields
            XNamespace ns = BusinessFieldDefinition.DefaultNamespace;
            // This edits the shared static definition that Record validates against, so the change
            // reaches the next record built in this test.
            var transcode = (BusinessFieldDefinition)RulesController.FieldDefinitions[DateTime.Now.Year]["TRANSCODE"];
            var hide = new XElement(ns + "Criteria", new XAttribute("Action", "Hide"));
            transcode.InteractionRules = new XElement(ns + "Interactions", hide);
            // FDISP=2 showed TRANSCODE in the first record, so being hidden here comes from the
            // field-less criteria alone.
            Assert.True(Record("FDISP=2").RecordData["TRANSCODE"].Hidden);
            // Setting InteractionRules must leave the criteria element as it was: its text before
            // and after must match.
            Assert.Equal(hide.ToString(), transcode.InteractionRules.Elements().Single().ToString());
        }

        [Fact]
        public void WarningsLockAndCalculationCriteria()
        {
            // 5200 passes BWGT's range but raises a warning, PHIDATA=0 drives the lock on the
            // record number, and "DDATE=" blanks the discharge date.
            var record = Record("BWGT=5200", "PHIDATA=0", "DDATE=");

            Assert.Equal(new[] { 50 }, record.RecordData["BWGT"].Errors);
            // A warning alone gives W, not E.
            Assert.Equal("W", record.RecordData["BWGT"].Status);
            Assert.True(record.RecordData["MEDICALRECORDNUMBER"].Locked);
            // without a discharge date the length of stay is not calculated
            Assert.Equal("", record.RecordData["LOS"].Value);
            // The uncalculated LOS gets status B, as the blank required fields do in the theory
            // above.
            Assert.Equal("B", record.RecordData["LOS"].Status);
        }

        [Fact]
        public void RecordAndFormStatuses()
        {
            // A blank required BWGT makes the record, the 28D form and OldStatus I, while the
            // field itself is B.
            var record = Record("BWGT=");
            Assert.Equal("I", record.Status);
            Assert.Equal("I", record.FormStatus("28D"));
            Assert.Equal("I", record.OldStatus);

            // An edit error gives E at field, form and record level, and OldStatus follows.
            record = Record("BWGT=300");
            Assert.Equal("E", record.Status);
            Assert.Equal("E", record.FormStatus("28D"));
            Assert.Equal("E", record.OldStatus);

            // a discharge tab with no data at all, an infant still in house
            record = Record("FDISP=", "DDATE=");
            // An empty discharge tab is P while the record is I; with only FDISP blank and DDATE
            // kept, the record becomes S.
            Assert.Equal("P", record.FormStatus("DIS"));
            Assert.Equal("I", record.Status);
            record = Record("FDISP=");
            Assert.Equal("S", record.Status);

            // transferred: the transfer form applies; not-export flag: the supplemental form applies
            record = Record("FDISP=2", "CertificationFlag=3");
            // With FDISP=2 but no TRANSCODE the transfer form is P, and the supplemental form is
            // C.
            Assert.Equal("P", record.FormStatus("XFR"));
            Assert.Equal("C", record.FormStatus("SUP"));

            // a PHI field is not required when PHI is not collected
            Assert.Equal("C", Record("PHIDATA=0", "MEDICALRECORDNUMBER=").Status);

            // an error number without a message marks the field and the record deleted
            record = Record();
            // The error is added after validation, and both statuses read afterwards reflect it.
            record.RecordData["BWGT"].Errors.Add(12345);
            Assert.Equal("D", record.RecordData["BWGT"].Status);
            Assert.Equal("D", record.Status);

            // without error messages, a required-field error is kept whatever error number follows it
            typeof(RulesController).GetField("_infantErrorMessages", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Status is read while the message table is still null, before the reload on the next
            // line.
            string status = new FieldData("BWGT", "1200", false, new HashSet<int> { -1, 0 }).Status;
            // The reload comes before the assertion, so the message table is refilled even if the
            // assertion fails.
            RulesController.LoadFromXmlFiles(RulesFolder);
            Assert.Equal("B", status);
        }

        [Fact]
        public void CheckForValueLossOnHiddenListsFilledFieldsThatAChangeHides()
        {
            // FDISP=2 and SURG=1 show TRANSCODE and SURGCODE, and both are filled.
            var record = Record("FDISP=2", "TRANSCODE=1001", "SURG=1", "SURGCODE=S101");

            // FDISP back to 1 would hide TRANSCODE, the one filled field that change hides. SURG=0
            // names only SURGCODE, as SURGDESC is already hidden and empty for S101.
            Assert.Equal(new[] { "TRANSCODE" }, RulesController.CheckForValueLossOnHidden("FDISP", "1", record).Select(f => f.FieldName));
            Assert.Equal(new[] { "SURGCODE" }, RulesController.CheckForValueLossOnHidden("SURG", "0", record).Select(f => f.FieldName));
            // Passing the value the field already holds hides nothing new, so the list is empty.
            Assert.Empty(RulesController.CheckForValueLossOnHidden("FDISP", "2", record));
            // the record itself is left as it was
            Assert.Equal("2", record.RecordData["FDISP"].Value);
            Assert.False(record.RecordData["TRANSCODE"].Hidden);
        }

        [Fact]
        public void ParentIsUnknownAndRecordToSave()
        {
            var record = Record("BYEAR=" + DateTime.Now.Year, "NECSURG=9", "OSURG=9", "PDASURG=0", "CMAL=9");
            Assert.True(InfantRecord.ParentIsUnknown("SRG", record));
            Assert.True(InfantRecord.ParentIsUnknown("BD", record));
            // Between the two SRG cases only NECSURG differs, 9 against 1, and that alone turns
            // the answer to false.
            Assert.False(InfantRecord.ParentIsUnknown("SRG", Record("NECSURG=1", "OSURG=9", "PDASURG=0")));
            // A group name the method does not handle gives false.
            Assert.False(InfantRecord.ParentIsUnknown("OTHER", record));

            // DataTableToFill supplies the empty table the record writes its rows into.
            var rows = Record().RecordToSave(InfantRecord.DataTableToFill()).Rows.Cast<System.Data.DataRow>().ToList();
            // RecordStatus is saved as one more field row, holding C.
            Assert.Equal("C", rows.Single(r => (string)r["FieldName"] == "RecordStatus")["Value"]);
            // TRANSCODE, hidden and empty in the baseline, gets no row.
            Assert.DoesNotContain(rows, r => (string)r["FieldName"] == "TRANSCODE");
            // Every row carries the HOSPNO value, 12, as CenterId.
            Assert.All(rows, r => Assert.Equal("12", r["CenterId"]));
        }
    }
}
