/*
 * Keeps a list of InfantRecord objects and writes their validation results through stored
 * procedures on one static SqlConnection. LoadData builds and validates a record per DataRow.
 * SaveInfantErrors then sets each record's CertificationFlag, collects one form-status row and its
 * error rows, or a single "NoErrors" row, and sends them as table-valued parameters. The
 * connection is created from ConnectionString on first use, opened by the first command, and left
 * open.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Elrirel;
using garmeTra;

namespace BusinessRulesLibrary
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class InfantRecords : List<InfantRecord>
    {
        /// <summary>
        /// Static, so every InfantRecords instance shares one connection. ConnectionString must be
        /// set before Connection is first read, because later changes do not affect a connection
        /// already created.
        /// </summary>
        private static SqlConnection _conn;
        public static string ConnectionString { get; set; }

        /// <summary>
        /// Retrieves a sqlconnection object which is created at first usage. Creation is
        /// based on the stored ConnectionString value
        /// </summary>
        public static SqlConnection Connection
        {
            get
            {
                return _conn ?? (_conn = new SqlConnection(ConnectionString));
            }
            set
            {
                _conn = value;
            }
        }

        private static SqlCommand CreateCommand(string procedureName, params SqlParameter[] list)
        {
            // Before we can call any commands, we have to make sure the connection is ready to go.
            if (Connection.State == ConnectionState.Closed)
            {
                Connection.Open();
            }

            // Basic initializer for our command.
            SqlCommand cmdReturn = new SqlCommand { CommandText = procedureName, CommandType = CommandType.StoredProcedure, Connection = Connection };

            // This adds all of the parameters passed in to the command if there are any.
            foreach (SqlParameter parm in list)
            {
                cmdReturn.Parameters.Add(parm);
            }

            return cmdReturn;
        }

        /// <summary>
        /// Each row becomes a new record that LoadFlatData fully validates, so loading runs the
        /// whole rule set once per row.
        /// </summary>
        public void LoadData(DataRowCollection dtRows)
        {
            foreach (DataRow dr in dtRows)
            {
                var ir = new InfantRecord();
                ir.LoadFlatData(dr);
                Add(ir);
            }
        }

        /// <summary>
        /// The STAT28, STATDS, STATXF and STATSD columns are declared but not filled by this
        /// method, so those cells go out as DBNull.
        /// </summary>
        public void SaveInfantErrors(string procedureName = "dbo.prcSaveInfantErrorsEnicq6", bool saveFormStatus = false)
        {
            DataTable infantErrors = new DataTable();
            infantErrors.Columns.Add("Hospno");
            infantErrors.Columns.Add("ID");
            infantErrors.Columns.Add("FieldName");
            infantErrors.Columns.Add("ErrorNumber");
            infantErrors.Columns.Add("BYear");
            infantErrors.Columns.Add("ErrorMessage");
            infantErrors.Columns.Add("ErrorType");
            DataTable formStatus = new DataTable();
            formStatus.Columns.Add("HOSPNO");
            formStatus.Columns.Add("ID");
            formStatus.Columns.Add("RECSTAT");
            formStatus.Columns.Add("STAT28");
            formStatus.Columns.Add("STATDS");
            formStatus.Columns.Add("STATXF");
            formStatus.Columns.Add("STATSD");
            formStatus.Columns.Add("BRVersion");
            formStatus.Columns.Add("LastValidationDate");

            foreach (InfantRecord record in this)
            {
                bool notExportFlag;
                // Uses the same CertificationFlag handling as InfantRecord.Status; the local
                // notExportFlag is needed below to filter export-only errors.
                if (record.RecordData.ContainsKey("CertificationFlag"))
                {
                    // Credentialing flag exists, and it has data
                    if (!String.IsNullOrEmpty(record.RecordData["CertificationFlag"].Value))
                    {
                        // Flag 2 is zero, set it to export (not 1)
                        notExportFlag = (Convert.ToInt32(record.RecordData["CertificationFlag"].Value) & 2) != 0;
                    }
                    // Credentialing flag exists and it's empty
                    else
                    {
                        // Determine the value based on the old depreciated way credentiling was checked 
                        notExportFlag = record.RecordData.ContainsKey("EXPDATA") && record.RecordData["EXPDATA"].Value == "1";
                        record.RecordData["CertificationFlag"].Value = notExportFlag ? "3" : "1";
                    }
                }
                else
                {
                    // Determine the value based on the old depreciated way credentiling was checked 
                    notExportFlag = record.RecordData.ContainsKey("EXPDATA") && record.RecordData["EXPDATA"].Value == "1";
                    record.RecordData.Add("CertificationFlag", new FieldData("CertificationFlag", notExportFlag ? "3" : "1"));
                }

                DataRow recordFieldStatus = formStatus.NewRow();
                recordFieldStatus["HOSPNO"] = record.CenterID;
                recordFieldStatus["ID"] = record.InfantId;
                recordFieldStatus["RECSTAT"] = record.Status;
                recordFieldStatus["BRVersion"] = InfantRecord.Version;
                recordFieldStatus["LastValidationDate"] = DateTime.Now;
                formStatus.Rows.Add(recordFieldStatus);

                // hasMissing starts true and turns false once an error row is written. A record
                // whose errors are all filtered out, for example only code -1 on an export-only
                // field with flag "1", still gets the NoErrors row.
                var hasErrors = record.RecordData.Sum(fd => fd.Value.Errors.Count);
                var hasMissing = true;
                if (hasErrors > 0)
                {
                    foreach (var value in record.RecordData)
                    {
                        BusinessFieldDefinition bfd = ((BusinessFieldDefinition)RulesController.FieldDefinitions[record.BirthYear][value.Key]);
                        if (bfd != null && bfd.CertType != CertificationType.NoCert)
                        {
                            // PHI field errors are written only when PHIDATA exists and is "1".
                            // This is stricter than FormStatus, which skips PHI fields only when
                            // PHIDATA is "0".
                            if (bfd.PhiField && (!record.RecordData.ContainsKey("PHIDATA") || record.RecordData["PHIDATA"].Value != "1"))
                            {
                                continue;
                            }

                            foreach (var err in value.Value.Errors)
                            {
                                // Only error code -1 is dropped for export-only fields when the
                                // not-export bit is clear; any other code is still written.
                                if (bfd.CertType == CertificationType.ExportOnly && !notExportFlag && err == -1)
                                {
                                    continue;
                                }

                                InfantErrorMessage iem = RulesController.ErrorMessages[err];
                                DataRow infantError = infantErrors.NewRow();
                                infantError["Hospno"] = record.CenterID;
                                infantError["ID"] = record.InfantId;
                                infantError["FieldName"] = bfd.FieldName;
                                infantError["ErrorNumber"] = err;
                                infantError["BYear"] = record.BirthYear;
                                // The "[var]" placeholder takes the field's upper-cased display
                                // name, and ErrorType keeps just the first letter of the type's
                                // name, upper-cased.
                                infantError["ErrorMessage"] = iem.Message.Replace("[var]",bfd.DisplayName.ToUpper());
                                infantError["ErrorType"] = iem.Type.ToString().Substring(0, 1).ToUpper();
                                infantErrors.Rows.Add(infantError);
                                hasMissing = false;
                            }
                        }
                    }
                }

                if (hasErrors == 0 || hasMissing)
                {
                    // No Errors Row
                    DataRow infantError = infantErrors.NewRow();
                    infantError["Hospno"] = record.CenterID;
                    infantError["ID"] = record.InfantId;
                    infantError["FieldName"] = "NoErrors";
                    infantError["ErrorNumber"] = 0;
                    infantError["BYear"] = record.BirthYear;
                    infantError["ErrorMessage"] = "No Errors";
                    infantError["ErrorType"] = "0";
                    infantErrors.Rows.Add(infantError);
                }
            }

            // An empty list sends nothing. The form-status table is sent only when saveFormStatus
            // is true, and only after the error procedure has run.
            if (Count > 0)
            {
                ExecuteNonQuery(procedureName, new SqlParameter("@InfantErrors", infantErrors));
                if (saveFormStatus)
                {
                    ExecuteNonQuery("prcSaveFormStatus", new SqlParameter("@formStatusTable", formStatus));
                }
            }
        }

        /// <summary>
        /// Wraps a call to ExecuteNonQuery in standardized commands
        /// </summary>
        /// <param name="procedureName"></param>
        /// <param name="list"></param>
        private void ExecuteNonQuery(string procedureName, params SqlParameter[] list)
        {
            // Disposing the command leaves the shared connection open. Clearing the parameters
            // detaches the passed SqlParameter objects so they can be added to another command.
            using (var cmd = CreateCommand(procedureName, list))
            {
                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
            }
        }
    }
}
