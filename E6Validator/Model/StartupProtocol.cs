/*
 * Runs the checks that decide whether the validator may start, and gathers the messages that
 * explain a refusal. RunStartupProtocol first reads the encrypted connection file, then tests the
 * SQL connection. Only when both succeed does it load the rule code tables and the value set,
 * country and state lookups. A failing step clears the run flag and adds text to a shared static
 * message string, which is copied with the loaded value sets into one shared StartupResult and
 * returned. All state is static, so a second call appends to the messages and numbering left by
 * the first.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using elrirelEncryptedConnection;
using obvaRix;
using obvaRix.Models;
using Elrirel;
using BusinessRulesLibrary;

namespace E6Validator.Model
{
    public static class StartupProtocol
    {
        private static string _servicesUrl;
        private static string _actualFeVersionFromApp;
        /// <summary>
        /// Accumulates the text explaining a failed start; starting empty lets every step append
        /// without a null check.
        /// </summary>
        private static string _startupResult = "";
        /// <summary>
        /// Counter used to number the messages appended by ConcatResultString, so they read 1), 2)
        /// and so on.
        /// </summary>
        private static int _resultCount;
        
        /// <summary>
        /// Set only by LoadAllLookupsFromDatabase, so it stays null, and so does
        /// StartupResult.ValueSets, when the file or SQL check fails.
        /// </summary>
        public static ValueSets ValueSets { get; private set; }
        public static Countries Countries { get; private set; }
        public static States States { get; private set; }
        /// <summary>
        /// One shared result object is updated and returned on every call, so all callers see the
        /// same instance.
        /// </summary>
        public static StartupResult StartupResult = new StartupResult();

        public static StartupResult RunStartupProtocol()
        {
            // The flag starts true and failing steps only ever clear it, so a single failure
            // anywhere leaves it false.
            StartupResult.RunEnicqFlag = true;
            _actualFeVersionFromApp = Common.ApplicationVersion();
            //check the connection file for available settings
            if (CheckConnectionFile())
            {
                //can we connect to the SQL server?
                if (TestSqlConnection())
                {
                    // Reached only when both checks pass; loading can still clear the flag itself
                    // if any table comes back empty.
                    LoadAllLookupsFromDatabase();
                }
                else
                {
                    StartupResult.RunEnicqFlag = false;
                }
            }
            else
            {
                StartupResult.RunEnicqFlag = false;
            }
            // Copied after all steps have run, so it holds every text appended along the way.
            StartupResult.StartupResultMessage = _startupResult;
            StartupResult.ValueSets = ValueSets;
            return StartupResult;
        }

        /// <summary>
        /// Loads each rule table through RulesController and records the name of each one that
        /// comes back empty; the error message table is loaded but not checked. For example, if
        /// only the surgery codes and states come back empty, the flag is cleared and the message
        /// lists Surgery Codes and State Data on separate lines.
        /// </summary>
        private static void LoadAllLookupsFromDatabase()
        {
            var errList = new List<string>();
            RulesController.LoadBirthDefectCodesFromDatabase(EnicqCommon.ConnectionString);
            if (RulesController.BirthDefects.Count == 0) errList.Add("Birth Defect Codes");
            RulesController.LoadSurgeryCodesFromDatabase(EnicqCommon.ConnectionString);
            if (RulesController.SurgeryCodes.Count == 0) errList.Add("Surgery Codes");
            RulesController.LoadTransferCodesFromDatabase(EnicqCommon.ConnectionString);
            if (RulesController.TransferCodes.Count == 0) errList.Add("Transfer Codes");
            RulesController.LoadBacterialPathogensFromDatabase(EnicqCommon.ConnectionString);
            if (RulesController.BacterialPathogens.Count == 0) errList.Add("Bacterial Pathogen Codes");
            RulesController.LoadCongenitalInfectionsFromDatabase(EnicqCommon.ConnectionString);
            if (RulesController.CongenitalInfections.Count == 0) errList.Add("Congenital Infection Codes");
            RulesController.LoadFieldRelationshipsFromDatabase(EnicqCommon.ConnectionString);
            if (RulesController.FieldRelationships.Count == 0) errList.Add("Field Relationships");
            RulesController.LoadFieldDefinitionsFromDatabase(EnicqCommon.ConnectionString);
            if (RulesController.FieldDefinitions.Count == 0) errList.Add("Field Definitions");
            RulesController.LoadErrorMessagesFromDataBase(EnicqCommon.ConnectionString);
            // The lookups receive the connection string and are stored in the static properties
            // before LoadLookups fetches their data, so they exist even if a fetch throws.
            ValueSets = new ValueSets { ConnectionString = EnicqCommon.ConnectionString };
            Countries = new Countries { ConnectionString = EnicqCommon.ConnectionString };
            States = new States { ConnectionString = EnicqCommon.ConnectionString };
            LoadLookups();

            // A lookup whose fetch was cut short by an exception can be empty here, so it is
            // reported in this list as well.
            if (ValueSets.Count == 0) errList.Add("Values Set Data");
            if (Countries.Count == 0) errList.Add("Country Data");
            if (States.Count == 0) errList.Add("State Data");
            // With no empty tables the method returns, leaving the flag and message as they were.
            if (errList.Count <= 0) return;
            StartupResult.RunEnicqFlag = false;

            var list = String.Join(Environment.NewLine, errList);
            // Unlike ConcatResultString output, this block is appended without a number.
            _startupResult += Environment.NewLine + "The following codes could not be loaded from the database: " + Environment.NewLine + Environment.NewLine +
                             list + Environment.NewLine + Environment.NewLine + "The eNICQ application cannot function without this information.  " +
                             "Please contact Harbor Clinical Alliance technical support for assistance.";
        }
        /// <summary>
        /// Fetches the three lookups in order. An exception from any of them skips the remaining
        /// fetches, and its message replaces the whole message gathered so far instead of being
        /// appended.
        /// </summary>
        private static void LoadLookups()
        {
            try
            {
                ValueSets.FetchDataFromDatabase();
                Countries.FetchDataFromDatabase();
                States.FetchDataFromDatabase();
            }
            catch (Exception e)
            {
                _startupResult = e.Message;
            }
        }


        //maintains the results that the enicq program should run
        private static void ConcatResultString(string newMessage)
        {
            // Null or empty text is ignored, so it neither uses up a number nor adds blank lines.
            if (string.IsNullOrEmpty(newMessage)) return;
            _resultCount++;
            // Each message is numbered and followed by a blank line; two failures give "1) first"
            // and "2) second" separated by an empty line.
            _startupResult += _resultCount + ") " + newMessage + Environment.NewLine + Environment.NewLine;
        }

        //---validates the presence of the connection file---
        private static bool CheckConnectionFile()
        {
            // The file name comes from the ConnectionFileName app setting and is looked up in the
            // machine-wide common application data folder.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ConfigurationManager.AppSettings["ConnectionFileName"]);
            if (File.Exists(path))
            {
                // Every exception from reading the file is caught, from the most specific handler
                // to the general one, and becomes a numbered message, so the method reports false
                // instead of throwing.
                try
                {
                    var encryptedXmlConfigurationManager = EncryptedXmlConfigurationManager.GetConfigurationManager(path);
                    // A file that opens but defines no connections counts as a failure, just like
                    // one that cannot be read.
                    if (encryptedXmlConfigurationManager != null && encryptedXmlConfigurationManager.Connections.Count != 0)
                    {
                        return true;
                    }
                    ConcatResultString("We were unable to read usable settings from your connection file.  Please contact ELRIREL Technical Support for further assistance.");
                    return false;
                }
                catch (FormatException)
                {
                    ConcatResultString("Your connection file appears to be corrupted.  Please contact ELRIREL Technical Support for further assistance.");
                    return false;
                }
                catch (XmlException)
                {
                    ConcatResultString("A format problem was encountered in attempting to read your connection file.  Please contact ELRIREL Technical Support for further assistance.");
                    return false;
                }
                catch (UnauthorizedAccessException)
                {
                    ConcatResultString("An authorization problem was encountered in attempting to read your connection file.  Please contact ELRIREL Technical Support for further assistance.");
                    return false;
                }
                catch (Exception e)
                {
                    ConcatResultString("An unknown problem occurred while reading your connection file.  Please contact ELRIREL Technical Support for further assistance.  " + e.Message);
                    return false;
                }
            }
            //file not present
            ConcatResultString("We were unable to find your connection file in the expected location.  Please contact ELRIREL Technical Support for further assistance.");
            return false;
        }


        //---this tests connectivity to the SQL server.
        public static bool TestSqlConnection()
        {
            string sqlResult;
            try
            {
                int response = EnicqCommon.TestSqlConnection(out sqlResult);
                // Any response other than 1 falls through, carrying the message the call placed in
                // sqlResult.
                if (response == 1) return true; //if all is well, return true
            }
            catch (SqlException e1)
            {
                // A SqlException is turned into a readable message, which is then added like any
                // other failure text.
                sqlResult = EnicqCommon.FriendlySqlErrorMessages(e1);
            }
            ConcatResultString(sqlResult);
            return false;
        }



       
    }
}
