/*
 * Saves code tables and rules into the database that Hosts.Sql returns, reads every lookup and the
 * field definitions back through RulesController's database loaders, and checks that a record
 * validates as with the XML rules; a bare definition is also saved. The second test runs
 * EnicqCommon's connection test and friendly SQL messages through a working server, a missing
 * procedure, a missing database, an unreachable server and an empty connection string, rewriting
 * the connection file between cases.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using BusinessRulesLibrary;
using garmeTra;
using obvaRix;
using SqlServerStandIn;
using Xunit;

namespace EnicqTests
{
    /// <summary>
    /// Rules and codes from the database, and the SQL connection test, against the SQL Server stand-in.
    /// </summary>
    public class SqlTests
    {
        [Fact]
        public void RulesAndCodesLoadFromTheDatabaseAsSaved()
        {
            // The Database handle lets the test read saved rows directly; Hosts.Sql gives an empty
            // database that SaveCodes fills.
            Database db = Hosts.Sql();
            Hosts.SaveCodes();

            RulesController.LoadSurgeryCodesFromDatabase(Hosts.ConnectionString);
            RulesController.LoadBirthDefectCodesFromDatabase(Hosts.ConnectionString);
            RulesController.LoadTransferCodesFromDatabase(Hosts.ConnectionString);
            RulesController.LoadBacterialPathogensFromDatabase(Hosts.ConnectionString);
            RulesController.LoadCongenitalInfectionsFromDatabase(Hosts.ConnectionString);
            RulesController.LoadFieldRelationshipsFromDatabase(Hosts.ConnectionString);
            RulesController.LoadErrorMessagesFromDataBase(Hosts.ConnectionString);
            RulesController.LoadFieldDefinitionsFromDatabase(Hosts.ConnectionString);

            // Same keys in the same order as the XML load in RulesTests.
            Assert.Equal(new[] { "S101", "S999", "S050" }, RulesController.SurgeryCodes.Keys);
            Assert.True(RulesController.SurgeryCodes["S999"].DescriptionRequired);
            Assert.Equal(2010, RulesController.SurgeryCodes["S050"].EndYear);
            Assert.Equal(new[] { "601", "999" }, RulesController.BirthDefects.Keys);
            Assert.Equal(new[] { "1001", "1002" }, RulesController.TransferCodes.Keys);
            Assert.Equal("Group B streptococcus", RulesController.BacterialPathogens["1"].Name);
            Assert.Equal("Toxoplasmosis", RulesController.CongenitalInfections["2"].Name);
            Assert.Equal("SURGCODE", RulesController.FieldRelationships[0].ChildFieldName);
            Assert.Equal(ErrorType.Edit, RulesController.ErrorMessages[60].Type);
            // The [var] marker is kept as text in the stored message.
            Assert.Equal("[var] is required", RulesController.ErrorMessages[-1].Message);

            var names = RulesController.FieldDefinitions[DateTime.Now.Year].Keys.Cast<string>().ToList();
            Assert.Equal(15, names.Count);
            Assert.True(names.IndexOf("LOS") > names.IndexOf("DDATE"));
            var los = (BusinessFieldDefinition)RulesController.FieldDefinitions[DateTime.Now.Year]["LOS"];
            // FieldId 11 and ControlId 7 come from the saved rows.
            Assert.Equal(11, los.FieldId);
            Assert.Equal(7, los.ControlId);
            Assert.NotNull(los.Formulas);
            Assert.True(RulesController.GetBusinessFieldDefinitionByFieldName("MEDICALRECORDNUMBER").PhiField);

            // the rules read back validate a record as those of the XML files do
            InfantRecord record = RulesTests.Record("SURG=1", "SURGCODE=S999", "BWGT=5200");
            // Record is called statically, so the RulesTests constructor does not run and the
            // record was validated against the definitions read from the database: LOS 10, warning
            // 50 for 5200, a required SURGDESC for S999.
            Assert.Equal("10", record.RecordData["LOS"].Value);
            Assert.Equal(new[] { 50 }, record.RecordData["BWGT"].Errors);
            Assert.Equal(new[] { -1 }, record.RecordData["SURGDESC"].Errors);

            // a definition without a description or rules is saved with none
            var bare = new FieldDefinition();
            // The XML gives only FieldName.
            bare.ParseXml(XElement.Parse("<Field><FieldName>NOTE</FieldName></Field>"), BusinessFieldDefinition.DefaultNamespace);
            var definitions = new obvaRix.Models.FieldDefinitions { ConnectionString = Hosts.ConnectionString };
            definitions.Add(bare);
            definitions.SaveToDatabase();
            // BusinessRules is stored as null, not as an empty string.
            Assert.Null(db.Table("FieldDefinitions").Single(r => (string)r["FieldName"] == "NOTE")["BusinessRules"]);
        }

        [Fact]
        public void TestSqlConnectionAndItsMessages()
        {
            Hosts.Sql();
            string message;
            // TestSqlConnection takes no connection string; it reads the connection file, which
            // later cases rewrite. 1 with an empty message is success.
            Assert.Equal(1, EnicqCommon.TestSqlConnection(out message));
            Assert.Equal("", message);

            using (var cn = new SqlConnection(Hosts.ConnectionString))
            {
                // Before Open the version check gives false.
                Assert.False(EnicqCommon.CheckSqlServerMinVersion(cn, 10));
                cn.Open();
                // The server reports 15.00.2000, so a minimum of 10 passes and 16 fails.
                Assert.Equal("15.00.2000", cn.ServerVersion);
                Assert.True(EnicqCommon.CheckSqlServerMinVersion(cn, 10));
                Assert.False(EnicqCommon.CheckSqlServerMinVersion(cn, 16));

                SqlException unknown = Assert.Throws<SqlException>(() => new SqlCommand("prcNoSuchProcedure", cn) { CommandType = System.Data.CommandType.StoredProcedure }.ExecuteNonQuery());
                // 2812 is SQL Server's number for an unknown procedure, and the friendly text for
                // it is the plain message.
                Assert.Equal(2812, unknown.Number);
                Assert.Equal(unknown.Message, EnicqCommon.FriendlySqlErrorMessages(unknown));
            }

            // a database the server does not hold
            SqlException noDatabase = Assert.Throws<SqlException>(() => new SqlConnection(Hosts.ConnectionString.Replace("eNICQ", "other")).Open());
            // 4060 is SQL Server's number for a database the login cannot open, and it gets a
            // friendly message.
            Assert.Equal(4060, noDatabase.Number);
            Assert.StartsWith("We were unable to connect to the database on SQL Server.", EnicqCommon.FriendlySqlErrorMessages(noDatabase));

            // nothing listening: Mono's managed network layer reports it with number 0, so the message is the client's own
            Hosts.WriteConnectionFile(Hosts.SqlConnectionString(1));
            // The configuration manager is fetched again after each rewrite so the new file is
            // read.
            elrirelEncryptedConnection.EncryptedXmlConfigurationManager.GetConfigurationManager(Hosts.ConnectionFilePath);
            // Here TestSqlConnection throws instead of returning 0.
            SqlException unreachable = Assert.Throws<SqlException>(() => EnicqCommon.TestSqlConnection(out message));
            Assert.Equal(unreachable.Message, EnicqCommon.FriendlySqlErrorMessages(unreachable));

            // no connection string
            Hosts.WriteConnectionFile("");
            elrirelEncryptedConnection.EncryptedXmlConfigurationManager.GetConfigurationManager(Hosts.ConnectionFilePath);
            // An empty connection string returns 0 with a message and no exception.
            Assert.Equal(0, EnicqCommon.TestSqlConnection(out message));
            Assert.StartsWith("We were unable to retrieve a connection string", message);
        }
    }
}
