/*
 * Moves infant records between the database and InfantRecord objects for the validator. Fetching
 * turns rows of one field each into one record per center and infant pair. Saving validates each
 * recent record and checks its MRN against the database and within the batch. It then writes the
 * record through a table-valued stored procedure and merges the rows each call returns. Finally it
 * writes the field errors of the whole list in one call. The MRN check can also be used on its own
 * for a single center, infant and value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Elrirel;
using obvaRix;
using BusinessRulesLibrary;

namespace E6Validator.Model
{
    /// <summary>
    /// Loads, validates and saves infant records for the validator
    /// </summary>
    public static class ValidatorInfantRecordInterface
    {
        /// <summary>
        /// A public wrapper around the fetch; callers receive null instead of an exception when a
        /// SqlException occurs.
        /// </summary>
        public static List<InfantRecord> FetchAllInfantRecords(int centerId)
        {
            return FetchDataFromDatabase(centerId);
        }
        /// <summary>
        /// Fetches the infant data of a center from SQL Server and builds one InfantRecord per infant
        /// (one row for each input field)
        /// </summary>
        /// <param name="centerId">center to fetch</param>
        /// <returns>list of infant records, or null when the database call fails</returns>
        private static List<InfantRecord> FetchDataFromDatabase(int centerId)
        {
            try
            {
                var returnRecords = new List<InfantRecord>();
                var cn = Common.TryCreateConnection(EnicqCommon.ConnectionString);
                SqlParameter[] parms = 
                {
                    new SqlParameter("@CenterId", centerId), new SqlParameter("@ElrirelInfantId", -1), 
                    new SqlParameter("@PhiFlag", 1), new SqlParameter("@mrn", "")
                };

                var dr = (SqlDataReader)Common.StoredProcedure(cn, "dbo.prcGetInfantData", CallType.ExecuteReader, parms);
                // Both ids start at 0 and remember the previous row's infant, so consecutive rows
                // for the same infant skip the list search.
                int currCenterId = 0;
                int currInfantId = 0;
                InfantRecord currRecord = null;
                if (dr.HasRows)
                {
                    foreach (var dataRow in dr.Cast<IDataRecord>())
                    {
                        int cId = (int)dataRow["CenterID"];
                        int iId = (int)dataRow["ELRIRELInfantID"];
                        // On a change of ids the list is searched, so rows for an infant that
                        // reappear later still attach to its existing record; a miss yields null
                        // and a new record below.
                        if (cId != currCenterId || iId != currInfantId) currRecord = returnRecords.Find(f => (f.CenterID == cId && f.InfantId == iId));
                        if (currRecord == null)
                        {
                            // A new record is seeded with the row's center id as HOSPNO and infant
                            // id as ID before any field rows are applied.
                            currRecord = new InfantRecord(false);
                            currRecord.UpdateFieldValue("HOSPNO", cId.ToString(), false);
                            currRecord.UpdateFieldValue("ID", iId.ToString(), false);
                            returnRecords.Add(currRecord);
                        }

                        var fieldName = (string)dataRow["FieldName"];
                        // A null value becomes an empty string and is trimmed; null flags become
                        // false.
                        var fieldValue = ((string)Common.Nz(dataRow["Value"], "")).Trim();
                        var externalField = (bool)Common.Nz(dataRow["ExternalField"], false);
                        var overridden = (bool)Common.Nz(dataRow["Overridden"], false);
                        currRecord.UpdateFieldValue(fieldName, fieldValue, false, externalField: externalField, overridden: overridden);
                        currInfantId = iId;
                        currCenterId = cId;
                    }
                }
                dr.Close();
                return returnRecords;
            }
            catch (SqlException e)
            {
                // SQL errors are logged and turned into a null result, which callers must check
                // for.
                obvaRix.EnicqCommon.LogEnicqError(e, "E6Validator");
                return null;
            }

        }
        /// <summary>
        /// Validates the records of recent years, checks their MRNs, saves them and then saves their field errors
        /// </summary>
        /// <param name="infantRecords">list of InfantRecords which have the fields data</param>
        /// <param name="importConnectionId">import connection Id; 1 validates as a batch import</param>
        /// <param name="batchValidate">when true, deleted records are not validated</param>
        /// <returns>returns table of batch validation results</returns>
        public static DataTable SaveInfantRecords(List<InfantRecord> infantRecords, int importConnectionId = 0, bool batchValidate = true)
        {
            // Starts with no columns; the first procedure result is copied to set the schema, and
            // later results have their rows imported into it.
            var validatedData = new DataTable();
            foreach (var infantRecord in infantRecords)
            {
                // A fresh table is built per record, so each save call carries only that record's
                // rows. Only records born in the last three calendar years are validated; in 2024
                // that means birth years 2021 and later.
                var dt = InfantRecord.DataTableToFill();
                // validate records of recent years; when batch validating, deleted records are skipped
                if (infantRecord.BirthYear >= DateTime.Now.Year - 3 && (!batchValidate || infantRecord.Deleted == false)) infantRecord.ValidateRecord(false, importRecord: importConnectionId == 1);
                //check for uniqueness of MRN for all other records in the batch
                var dupMrnResult = CheckMrn(infantRecord);
                // CheckMrn has already added error -200 when the database reports the MRN as used
                // or too long. Only when it passes is the MRN compared with the rest of this list,
                // where a count above 1 (the record itself plus another) adds the same -200 error.
                if (String.IsNullOrEmpty(dupMrnResult))
                {
                    if (!String.IsNullOrEmpty(infantRecord.MRN) && infantRecords.Count(inf => inf.RecordData.ContainsKey("MEDICALRECORDNUMBER") && inf.RecordData["MEDICALRECORDNUMBER"].Value == infantRecord.MRN)>1) infantRecord.RecordData["MEDICALRECORDNUMBER"].Errors.Add(-200);
                }
                dt = infantRecord.RecordToSave(dt);
                infantRecord.UpdateFieldValue("Saved", "1", false, false);
                try
                {
                    // Each record opens its own connection, disposed at the end of the block, and
                    // is saved by its own procedure call.
                    using (var cn = Common.TryCreateConnection(EnicqCommon.ConnectionString))
                    {
                        var errors = (DataTable)Common.StoredProcedure(cn, "dbo.prcUpdateInfantData", CallType.ExecuteDataTable, new[] { new SqlParameter("@InfantData", dt) });

                        if (validatedData.Columns.Count == 0) validatedData = errors.Copy();
                        else
                        {
                            foreach (DataRow r in errors.Rows)
                            {
                                validatedData.ImportRow(r);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }

            }
            // Field errors are saved once, after every record has been written, and only if no
            // save threw.
            SaveInfantErrors(infantRecords);

            return validatedData;
        }

        /// <summary>
        /// Collects every error number on certified fields of every infant into one four-column
        /// table and sends it in a single stored procedure call; an empty list returns before
        /// touching the database.
        /// </summary>
        public static void SaveInfantErrors(List<InfantRecord> infants)
        {
            if (infants.Count <= 0) return;
            var errorTable = new DataTable();
            errorTable.Columns.Add("Hospno");
            errorTable.Columns.Add("ID");
            errorTable.Columns.Add("FieldID");
            errorTable.Columns.Add("ErrorNumber");
            foreach (var infant in infants)
            {
                int hasErrorsCount = infant.RecordData.Count(fd => fd.Value.Errors.Count > 0);
                if (hasErrorsCount <= 0) continue; //no point saving infant's WITHOUT errors
                foreach (var fd in infant.RecordData)
                {
                    // Field definitions are looked up first by the infant's birth year and then by
                    // field key.
                    var bfd = (BusinessFieldDefinition)RulesController.FieldDefinitions[infant.BirthYear][fd.Key];
                    // Fields with no definition or no certification are skipped, but the MRN field
                    // is kept regardless of its certification.
                    if ((bfd == null || bfd.CertType == CertificationType.None) && fd.Key != "MEDICALRECORDNUMBER") continue;
                    foreach (var e in fd.Value.Errors)
                    {
                        // One row per error number: a field holding errors -200 and 5 yields two
                        // rows with the same center, infant and field id.
                        var dr = errorTable.NewRow();
                        dr["Hospno"] = infant.CenterID;
                        dr["ID"] = infant.InfantId;
                        dr["FieldID"] = bfd.FieldId;
                        dr["ErrorNumber"] = e;
                        errorTable.Rows.Add(dr);
                    }
                }
            }
            try
            {
                var cn = Common.TryCreateConnection(EnicqCommon.ConnectionString);
                SqlParameter[] parms = { new SqlParameter("@BatchErrors", errorTable) };
                Common.StoredProcedure(cn, "dbo.prcSaveBatchInfantErrors", CallType.ExecuteNonQuery, parms);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Checks the record's own MRN and, when a message comes back, marks its MRN field with
        /// error -200 before returning the message.
        /// </summary>
        public static string CheckMrn(InfantRecord infant)
        {
            string returnValue = CheckMrn(infant.CenterID, infant.InfantId, infant.MRN);
            if (!string.IsNullOrEmpty(returnValue)) infant.RecordData["MEDICALRECORDNUMBER"].Errors.Add(-200);
            return returnValue;
        }
        /// <summary>
        /// Returns an empty string when the MRN is empty or unused, and a user-facing message
        /// otherwise; the database is queried only for MRNs of at most 50 characters.
        /// </summary>
        public static string CheckMrn(int centerId, int infantId, string mrn)
        {
            var returnValue = "";

            if (!string.IsNullOrEmpty(mrn))
            {
                if (mrn.Length <= 50)
                {
                    var cn = Common.TryCreateConnection(EnicqCommon.ConnectionString);
                    // The procedure receives the center, MRN and infant id and returns a count;
                    // any count above zero is reported as already used.
                    var mrnCount = (int)Common.StoredProcedure(cn, "prcCheckMRN", CallType.ExecuteScalar, new[] { new SqlParameter("Center", centerId), new SqlParameter("MRN", mrn), new SqlParameter("ID", infantId) });
                    if (mrnCount > 0)
                    {
                        returnValue = "The MRN entered has already been used";
                        return returnValue;
                    }
                }
                else
                {
                    // A 51-character MRN, for instance, is rejected here without a database call.
                    returnValue = "The MRN entered is too long. It cannot be longer than 50 characters.";
                    return returnValue;
                }
            }
            return returnValue;
        }
    }
}
