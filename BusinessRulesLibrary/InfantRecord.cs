/*
 * Holds one infant's fields as a name-to-FieldData dictionary and derives statuses from it, using
 * the field definitions that RulesController keys by birth year. Loading a DataRow, or updating a
 * value with validate set, runs ValidateRecord. That call first hides, shows and recalculates
 * every defined field, with BYEAR first because the birth year picks the definition set. It then
 * re-runs range checks on every field, so each field's Status and Errors are current before
 * Status, OldStatus or FormStatus read them. Status and FormStatus both use bit 2 of
 * CertificationFlag and the PHIDATA flag to decide which fields count. RecordToSave flattens the
 * dictionary into rows and adds a computed RecordStatus row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Elrirel;
using garmeTra;

namespace BusinessRulesLibrary
{
    /// <summary>
    /// Exposed to COM with an automatically generated dual interface, so its public members are
    /// callable from COM clients as well as .NET.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class InfantRecord
    {
        /// <summary>
        /// Backing field for IsDirty; ProcessField sets it to true when a field's value changes,
        /// and nothing in this class resets it.
        /// </summary>
        private bool _isDirty;

        /// <summary>
        /// Keyed by field name. Several members index keys such as HOSPNO, ID, PHIDATA, FDISP and
        /// CertificationFlag directly, so those keys must exist or a KeyNotFoundException is
        /// thrown.
        /// </summary>
        public Dictionary<string, FieldData> RecordData { get; set; }

        public bool IsDirty
        {
            get { return _isDirty; }
            set { _isDirty = value; }
        }

        /// <summary>
        /// When true, ProcessField skips Hide criteria and ValidateField skips Lock criteria, so
        /// Hidden and Locked keep whatever values they already have.
        /// </summary>
        public bool SuppressInteractionRulesOnValidate { get; set; }

        public InfantRecord(bool suppressInteractionRulesOnValidate = false)
        {
            SuppressInteractionRulesOnValidate = suppressInteractionRulesOnValidate;
            RecordData = new Dictionary<string, FieldData>();
        }

        /// <summary>
        /// Evaluates this record with the original form mode business rules.
        /// </summary>
        public string OldStatus
        {
            get
            {
                // The forms are checked in this order, and the first one whose FormStatus is "E"
                // decides the result at once. For example, if 28D gives "P" and XFR gives "E", the
                // getter returns "E" without checking SUP.
                var forms = new[] { "28D", "DIS", "XFR", "SUP" };
                bool foundData = false;

                foreach (var value in forms)
                {
                    switch (FormStatus(value))
                    {
                        case "E":
                            return "E";
                        case "I":
                        case "P":
                            foundData = true;
                            break;
                    }
                }

                // Reached only when no form returned "E"; a single "I" or "P" is enough, while
                // forms giving "C" or "N" add nothing.
                if (foundData)
                {
                    return IsStillInHouse() ? "S" : "I";
                }

                return "C";
            }
        }

        public string Status
        {
            get
            {

                // Precedence is fixed: any field with status "D" wins, then any with "E". Both
                // checks come before the certification flag is read or written.
                if (RecordData.Values.Where(rd => rd.Status == "D").Count() > 0)
                {
                    return "D";
                }

                var errorCount = RecordData.Values.Where(rd => rd.Status == "E").Count();
                if (errorCount > 0)
                {
                    return "E";
                }
                //Always using CertFlag2 as it was always 1. 
                bool isNotExport;
                // Bit 2 of CertificationFlag marks a record as not-export; for example, "3" gives
                // 3 & 2 = 2, so true, and "1" gives 0, so false. An empty or missing flag is
                // derived from EXPDATA and written back as "3" or "1". As a result, this getter
                // changes RecordData, and FormStatus can later int.Parse the flag.
                if (RecordData.ContainsKey("CertificationFlag"))
                {
                    // Credentialing flag exists, and it has data
                    if (!String.IsNullOrEmpty(RecordData["CertificationFlag"].Value))
                    {
                        // Flag 2 is zero, set it to export (not 1)
                        isNotExport = (Convert.ToInt32(RecordData["CertificationFlag"].Value) & 2) != 0;
                    }
                    // Credentialing flag exists and it's empty
                    else
                    {
                        // Determine the value based on the old depreciated way credentiling was checked 
                        isNotExport = RecordData.ContainsKey("EXPDATA") && RecordData["EXPDATA"].Value == "1";
                        RecordData["CertificationFlag"].Value = isNotExport ? "3" : "1";
                    }
                }
                else
                {
                    // Determine the value based on the old depreciated way credentiling was checked 
                    isNotExport = RecordData.ContainsKey("EXPDATA") && RecordData["EXPDATA"].Value == "1";
                    RecordData.Add("CertificationFlag", new FieldData("CertificationFlag", isNotExport ? "3" : "1"));
                }

                // ENICQ6 set to "1" also turns on PHI inclusion, but only when a PHIDATA key
                // exists; without that key PHI fields are never counted here.
                var enicq6 = RecordData.ContainsKey("ENICQ6") && RecordData["ENICQ6"].Value == "1";
                bool includePhiData = false;
                if (RecordData.ContainsKey("PHIDATA"))
                {
                    includePhiData = RecordData["PHIDATA"].Value == "1" || enicq6;
                }
                var sawBlank = false;
                // A blank field counts only when its definition has a certification type other
                // than NoCert. Export-only fields also require the not-export bit, and PHI fields
                // require includePhiData.
                foreach (var fd in RecordData.Values.Where(f => f.Status == "B"))
                {
                    BusinessFieldDefinition bfd = ((BusinessFieldDefinition)RulesController.FieldDefinitions[BirthYear][fd.Name]);
                    if (bfd != null && bfd.CertType != CertificationType.NoCert)
                    {
                        if (!isNotExport && bfd.CertType == CertificationType.ExportOnly)
                        {
                            continue;
                        }

                        if (!includePhiData && bfd.PhiField)
                        {
                            continue;
                        }

                        sawBlank = true;
                    }
                }

                // For ENICQ6 records a counted blank always gives "I", even when the infant is
                // still in house. Without blanks the result is "S" or "C", depending on
                // IsStillInHouse.
                if (enicq6)
                {
                    // There are still missing values, it is what is withheld
                    if (sawBlank)
                    {
                        return "I";
                    }

                    return IsStillInHouse() ? "S" : "C";
                }
                // Without ENICQ6, a counted blank gives "S" when IsStillInHouse is true and "I"
                // otherwise. With no counted blank the result is "C" regardless of house status.
                return sawBlank ? IsStillInHouse() ? "S" : "I" : "C";
            }
        }

        /// <summary>
        /// For ENICQ6 records the answer is just whether either SIH flag is "1". Otherwise, a
        /// FinalDisposition of 1, 3 or 5 gives false. After that, FDISP decides: empty means the
        /// record is checked against the active certified fields, "2" means a stricter check is
        /// applied, and any other value gives false.
        /// </summary>
        protected bool IsStillInHouse()
        {
            if (RecordData.ContainsKey("ENICQ6") && RecordData["ENICQ6"].Value == "1")
            {
                return
                    (RecordData.ContainsKey("SIHTHISCENTER") && RecordData["SIHTHISCENTER"].Value == "1") ||
                    (RecordData.ContainsKey("SIHOTHERCENTER") && RecordData["SIHOTHERCENTER"].Value == "1");
            }

            //If it is discharged, it is always considered complete, regardless of the data
            if (RecordData.ContainsKey("FinalDisposition"))
            {
                var validDispositions = new[] { "1", "3", "5" };
                var fd = RecordData["FinalDisposition"];
                if (validDispositions.Contains(fd.Value))
                {
                    return false;
                }
            }

            // If the field is missing, and we have one of these values, we will allow it
            // As if it was complete. We do this because these were added to the Hospital 
            // Report and were retro-deployed to 2008.0.
            var refineList = new[]
            {
                // These two are ignored because of a business rule that they don't need to be complete to submit
                "DURVENT", "VENTDAYS",
                // These are ignored because of business rule
                "ECMOP", "COOLED", "COOLMETH", "HYPOIEP", "HYPOIES",
                // These three are ignored New to 2017 form requirement
                "MECASP", "TRCSUCMA", "SEIZURE"
            };

            // PHIDATA and FDISP are indexed directly here, so records that reach this point must
            // contain both keys.
            var phiData = RecordData["PHIDATA"].Value == "1";
            var fdisp = RecordData["FDISP"];
            if (String.IsNullOrEmpty(fdisp.Value))
            {
                // Without a disposition, required fields must have data, while the fields of the final tab
                // must still be empty. These fields are not required when deciding if complete.
                var ignoredNavFields = new string[]{
                    "ENTFEED", "ACFINAL", "OXFINAL", "VENTFINAL", "HFVFINAL","HFNCFINAL","NIMVFINAL","CPAPFINAL","FDISP","DWGT","DHEADCIR","DID","LOS1","TRANSCODE","XFER_CTR","F2DISP","F3DISP","F3WGT","UDISP","DFD","LOSTOT"
                };

                string[] exceptionalSihCenter = { "SIHTHISCENTER", "SIHOTHERCENTER" };

                // Only definitions active for the birth year, with a certification type above
                // None, and not PHI unless PHIDATA is "1", are checked. Fields absent from
                // RecordData are passed over on this path.
                foreach (var bfd in RulesController.FieldDefinitions[BirthYear].Values.Cast<BusinessFieldDefinition>().Where(d => d.StartYear <= BirthYear && d.EndYear >= BirthYear && d.CertType > CertificationType.None && (phiData || !d.PhiField)))
                {
                    if (RecordData.ContainsKey(bfd.FieldName))
                    {
                        var value = RecordData[bfd.FieldName];
                        // A required field that is empty, not on any exemption list and not hidden
                        // means the infant is not counted as still in house.
                        if (String.IsNullOrEmpty(value.Value) && !ignoredNavFields.Contains(bfd.FieldName) && !refineList.Contains(bfd.FieldName) && !exceptionalSihCenter.Contains(bfd.FieldName) && !value.Hidden)
                        {
                            return false;
                        }

                        // Fields of the final tab must stay empty while FDISP is blank; any value
                        // in one of them gives false.
                        if (!String.IsNullOrEmpty(value.Value) && ignoredNavFields.Contains(bfd.FieldName))
                        {
                            return false;
                        }
                    }
                }

                // Reached only when every checked field passed both tests.
                return true;
            }
            else if (fdisp.Value == "2")
            {
                // XFER*, and SIH* are allowed to be blank after NAV DEC
                string[] navDischargedRefineList = new[]
                {
                    "SIHTHISCENTER", "SIHOTHERCENTER", "TRANSCODE", "XFER_CTR", "F2DISP", "F3DISP", "F3WGT", "UDISP", "LOSTOT"
                };

                // Date of death (DFD), UDISP (UDISP) and Length of Stay (LOSTOT) with a value
                // for Nav Discharge still cause you to fail complete.
                string[] navDischargeAccepted = new[]
                {
                    "DFD", "UDISP", "LOSTOT"
                };

                // The same definition filter as above is used, but here a definition whose field
                // is missing from RecordData gives false.
                foreach (var bfd in RulesController.FieldDefinitions[BirthYear].Values.Cast<BusinessFieldDefinition>().Where(d => d.StartYear <= BirthYear && d.EndYear >= BirthYear && d.CertType > CertificationType.None && (phiData || !d.PhiField)))
                {
                    if (RecordData.ContainsKey(bfd.FieldName))
                    {
                        var value = RecordData[bfd.FieldName];

                        // Ex: It you are not an exception to not having data, and have no data, AND you are not hidden
                        if (!(!String.IsNullOrEmpty(value.Value) || navDischargedRefineList.Contains(bfd.FieldName)
                              || refineList.Contains(bfd.FieldName) || value.Hidden))
                        {
                            return false;
                        }

                        // Means there is a value in one of these fields, return false
                        if (navDischargeAccepted.Contains(bfd.FieldName) && !String.IsNullOrEmpty(value.Value))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// A missing HOSPNO key throws; an empty value gives 0, and a non-numeric value makes
        /// int.Parse throw.
        /// </summary>
        public int CenterID => String.IsNullOrEmpty(RecordData["HOSPNO"].Value)
                ? 0
                : int.Parse(RecordData["HOSPNO"].Value);

        /// <summary>
        /// Same rules as CenterID, applied to the ID field.
        /// </summary>
        public int InfantId => String.IsNullOrEmpty(RecordData["ID"].Value)
                ? 0
                : int.Parse(RecordData["ID"].Value);

        /// <summary>
        /// Falls back to the current calendar year when BYEAR is absent or empty. Because this
        /// value selects RulesController.FieldDefinitions everywhere, changing BYEAR changes which
        /// definitions apply.
        /// </summary>
        public int BirthYear
        {
            get
            {
                if (RecordData.ContainsKey("BYEAR") && !String.IsNullOrEmpty(RecordData["BYEAR"].Value))
                {
                    return int.Parse(RecordData["BYEAR"].Value);
                }

                return DateTime.Now.Year;
            }
        }

        /// <summary>
        /// Null when the MEDICALRECORDNUMBER key is absent; otherwise the stored string, which may
        /// be empty.
        /// </summary>
        public string MRN => RecordData.ContainsKey("MEDICALRECORDNUMBER") ? RecordData["MEDICALRECORDNUMBER"].Value : null;

        public bool Deleted
        {
            get
            {
                // True only when the DELETED key exists and its converted value equals 1.
                return RecordData.ContainsKey("DELETED") && Convert.ToInt32(Common.Nz(RecordData["DELETED"].Value, 0)) == 1;
            }
        }

        public void LoadFlatData(DataRow row)
        {
            // Clearing comes before the null check, so a null row leaves the record empty and
            // skips validation.
            RecordData.Clear();
            if (row == null)
            {
                return;
            }

            foreach (DataColumn column in row.Table.Columns)
            {
                // Every column becomes a field holding the cell's string form; DBNull cells become
                // empty strings.
                RecordData.Add(column.ColumnName, new FieldData { Name = column.ColumnName, Value = row[column.ColumnName].ToString() });
            }

            // Runs the full hide, calculate and validate pass so field statuses are ready right
            // after loading.
            ValidateRecord(false);
        }

        /// <summary>
        /// BYEAR is processed before the loop because BirthYear reads it to choose
        /// FieldDefinitions[BirthYear]. The loop then skips BYEAR so it is not processed twice.
        /// </summary>
        public void HideAndCalculateFieldValues(bool clearOnHidden, bool importRecord = false)
        {
            BusinessFieldDefinition birthYearField = RulesController.GetBusinessFieldDefinitionByFieldName("BYEAR");
            ProcessField(birthYearField, clearOnHidden);

            foreach (BusinessFieldDefinition fieldDefinition in RulesController.FieldDefinitions[BirthYear].Values)
            {
                // Skip BYEAR field, as it should have been processed before migrating the rest of the form
                if (fieldDefinition.FieldName == "BYEAR")
                {
                    continue;
                }

                try
                {
                    ProcessField(fieldDefinition, clearOnHidden, importRecord);
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// Missing fields are first added as empty placeholders, so every later step can index
        /// RecordData safely. A definition outside the birth-year range hides the field and stops,
        /// leaving its value untouched.
        /// </summary>
        public void ProcessField(BusinessFieldDefinition fieldDefinition, bool clearOnHidden, bool importRecord = false)
        {
            if (!RecordData.ContainsKey(fieldDefinition.FieldName))
            {
                UpdateFieldValue(fieldDefinition.FieldName, "", false, clearOnHidden, false, false, true);
            }

            if (fieldDefinition.StartYear > BirthYear || fieldDefinition.EndYear < BirthYear)
            {
                RecordData[fieldDefinition.FieldName].Hidden = true;
                return;
            }

            // Fields without criteria can never stay hidden once their year range applies.
            if (fieldDefinition.Criterias == null && RecordData[fieldDefinition.FieldName].Hidden)
            {
                RecordData[fieldDefinition.FieldName].Hidden = false;
            }

            if (fieldDefinition.Formulas == null && fieldDefinition.Criterias == null)
            {
                return;
            }

            var fieldName = fieldDefinition.FieldName;

            var controlVal = RecordData[fieldName].Value;
            var newValue = "";

            // The formula result is written when ControlId is 0 or 7, or when the result is
            // non-empty. Other controls keep their current value when the formula yields nothing.
            // A written value is validated at once.
            if (fieldDefinition.Formulas != null)
            {
                newValue = FieldDefinition.ConvertDataTypeToString(fieldDefinition.Value(RecordData), CultureInfo.InvariantCulture);
                if (Common.In(fieldDefinition.ControlId, new[] { 0, 7 }) || !String.IsNullOrEmpty(newValue))
                {
                    UpdateFieldValue(fieldName, newValue, false, clearOnHidden);
                    var fieldData = RecordData[fieldName];
                    ValidateField(fieldName, fieldData);
                }
            }

            if (fieldDefinition.Criterias != null)
            {
                // diagnosisException is set when any Hide criteria refers to one of the five
                // code-list fields.
                if (fieldDefinition.Criterias.Exists(f => f.Action == "Hide") && !SuppressInteractionRulesOnValidate)
                {
                    var diagnosisException = false;
                    foreach (Criteria c in fieldDefinition.Criterias)
                    {
                        if (c.Action.Equals("Hide"))
                        {
                            if (c.Fields != null && c.Fields.Exists(f => f.FieldName.Equals("BIRTHDEFECTCODES") ||
                                                        f.FieldName.Equals("SURGERYCODES") ||
                                                        f.FieldName.Equals("EBSEPSCODES") ||
                                                        f.FieldName.Equals("LBPATHCODES") ||
                                                        f.FieldName.Equals("CONGENINFORG")))
                            {
                                diagnosisException = true;
                                break;
                            }
                        }
                    }
                    var newHide = fieldDefinition.FieldInteraction(RecordData, "Hide");
                    // During a normal validation, a field that is already hidden and covered by
                    // the code-list exception keeps Hidden as it is, unless its name ends in "1".
                    // Every other case recomputes Hidden.
                    if (importRecord || diagnosisException == false || fieldName.EndsWith("1") || !RecordData[fieldName].Hidden)
                    {
                        // Since && binds tighter than ||, this is (import and exception and both
                        // values empty) or newHide. On import, a code-list field with no old or
                        // new value is therefore hidden even when the criteria say show.
                        RecordData[fieldName].Hidden = importRecord && diagnosisException && string.IsNullOrEmpty(controlVal) && string.IsNullOrEmpty(newValue) || newHide;
                    }
                }
            }

            // controlVal was captured before any formula ran, so this compares the value before
            // and after processing. Two empty or null values never mark the record dirty, and
            // neither do fields with a negative FieldId.
            var updValue = RecordData[fieldName].Value;
            controlVal = controlVal ?? "";
            updValue = updValue ?? "";

            if (!string.IsNullOrEmpty(controlVal) || !string.IsNullOrEmpty(updValue))
            {
                if (!controlVal.Equals(updValue) && fieldDefinition.FieldId >= 0)
                {
                    IsDirty = true;
                }
            }

        }

        /// <summary>
        /// For an existing field only Value changes; ClearValue, ExternalField and Overridden apply
        /// only when the entry is created. The regex is unanchored, so any placeholder name
        /// containing "CD" followed by a digit, such as "XCD3", starts hidden.
        /// </summary>
        public void UpdateFieldValue(string fieldName, string fieldValue, bool validate = false, bool clearOnHidden = false, bool externalField = false, bool overridden = false, bool placeHolder = false)
        {
            FieldData fd;

            if (RecordData.ContainsKey(fieldName))
            {
                fd = RecordData[fieldName];
                fd.Value = fieldValue;
            }
            else
            {
                fd = new FieldData { Name = fieldName, Value = fieldValue, ClearValue = clearOnHidden, ExternalField = externalField, Overridden = overridden };
                var regex = new Regex("CD[0-9]");
                if (placeHolder && regex.IsMatch(fieldName))
                {
                    fd.Hidden = true;
                }

                RecordData.Add(fieldName, fd);
            }

            // Without validate, the caller must run ValidateRecord later for statuses and hidden
            // flags to reflect the new value.
            if (!validate)
            {
                return;
            }

            ValidateRecord(clearOnHidden);
        }

        public void ValidateRecord(bool clearOnHidden, bool importRecord = false)
        {
            // Must come first: it adds placeholder entries and updates hidden flags, which the
            // loop below and ValueInRange depend on.
            HideAndCalculateFieldValues(clearOnHidden, importRecord);

            foreach (var kvp in RecordData)
            {
                ValidateField(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Fields without a definition for the birth year are left unchanged. Lock is applied only
        /// to visible fields, so a hidden field is always unlocked when Lock criteria run.
        /// </summary>
        public void ValidateField(string fieldName, FieldData fieldData)
        {
            if (RulesController.FieldDefinitions[BirthYear].Contains(fieldName))
            {
                BusinessFieldDefinition bfd = (BusinessFieldDefinition)RulesController.FieldDefinitions[BirthYear][fieldName];
                if (bfd.Criterias != null)
                {
                    if (bfd.Criterias.Exists(f => f.Action == "Lock") && !SuppressInteractionRulesOnValidate)
                    {
                        fieldData.Locked = !fieldData.Hidden && bfd.FieldInteraction(RecordData, "Lock");
                    }
                }

                // The old error codes are kept as a set, then the list is rebuilt by ValueInRange.
                // For example, old {5} and new {7} have the same count, but 7 is new, so the
                // change event still fires. Identical errors raise no event.
                var oldErrors = new HashSet<int>(fieldData.Errors);
                fieldData.Errors.Clear();
                bfd.ValueInRange(fieldData, RecordData, true);

                bool newErrors = fieldData.Errors.Any(error => !oldErrors.Contains(error));

                if ((fieldData.Errors.Count != oldErrors.Count) || newErrors)
                {
                    fieldData.RaiseValueChangedEvent();
                }
            }
        }

        /// <summary>
        /// A missing key gives "-1", and a null or non-numeric value parses to -1, so absent data
        /// never matches the unknown combinations below.
        /// </summary>
        public static bool ParentIsUnknown(string type, InfantRecord ir)
        {
            var necSurg = ir.RecordData.ContainsKey("NECSURG") ? ir.RecordData["NECSURG"]?.Value : "-1";
            var oSurg = ir.RecordData.ContainsKey("OSURG") ? ir.RecordData["OSURG"]?.Value : "-1";
            var pdaSurg = ir.RecordData.ContainsKey("PDASURG") ? ir.RecordData["PDASURG"]?.Value : "-1";
            switch (type)
            {
                // Past 2017, NECSURG and OSURG have changed their option values for unknown to 9, but they were still checking
                // for the old values 0 and 9. For the sake of safety in case files that are being imported with the unknown
                // values that are 0, we will keep the checks around, in addition to the new values.

                // NECSURG == Primary focus of operation Unknown or 9 
                // OSURG == Other focus of operation Unknown or 9
                // PDASURG == None or Unknown
                // Published 2018.1 Statistical Guidelines introduced PDASURG 
                case "SRG":
                    int value;
                    int necSurgValue = int.TryParse(necSurg, out value) ? value : -1;
                    int oSurgValue = int.TryParse(oSurg, out value) ? value : -1;
                    int pdaSurgValue = int.TryParse(pdaSurg, out value) ? value : -1;
                    // For birth years after 2017, NECSURG 9 with OSURG 0 and PDASURG 1 matches the
                    // first clause. NECSURG 0, OSURG 0 and PDASURG 9 matches the last clause.
                    // NECSURG 0 with OSURG 9 matches none of them.
                    if (ir.BirthYear > 2017)
                    {
                        return (necSurgValue == 9 && (oSurgValue == 9 || oSurgValue == 0) && (pdaSurgValue == 0 || pdaSurgValue == 1)) ||
                               (necSurgValue == 9 && oSurgValue == 9 && (pdaSurgValue == 0 || pdaSurgValue == 9)) || // Neonatal/Other surg = 9 and PDA = 0 or 9
                               (necSurgValue == 0 && oSurgValue == 0 && pdaSurgValue == 9); // Neonatal/Other surg = 0 and PDA = 9
                    }

                    // Up to 2017 PDASURG is ignored: NECSURG 0 or 9 with OSURG 9, or NECSURG 9
                    // with OSURG 0, counts as unknown, while both being 0 does not.
                    return
                        ((necSurgValue == 9 || necSurgValue == 0) && oSurgValue == 9) ||
                        (necSurgValue == 9 && (oSurgValue == 0 || oSurgValue == 9));

                // CMAL == Congenital malformation of anatomical origin Unknown or 9
                case "BD":
                    var cmal = ir.RecordData.ContainsKey("CMAL") ? ir.RecordData["CMAL"].Value : "-1";
                    int cmalValue;
                    return int.TryParse(cmal, out cmalValue) && cmalValue == 9;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Each column added by name only holds strings, so RecordToSave's integer values are
        /// stored in their text form.
        /// </summary>
        public static DataTable DataTableToFill()
        {
            return new DataTable { Columns = { "CenterId", "ElrirelInfantId", "FieldName", "Value" } };
        }

        /// <summary>
        /// Empty values are skipped, and any existing RecordStatus field is replaced by one freshly
        /// computed row. Status is read after the field rows are written, so a CertificationFlag
        /// that Status adds or fills in at this point is not among them.
        /// </summary>
        public DataTable RecordToSave(DataTable dt)
        {
            foreach (FieldData field in RecordData.Values)
            {
                if (field.Name == "RecordStatus" || String.IsNullOrEmpty(field.Value))
                {
                    continue;
                }

                var row = dt.NewRow();
                row["CenterId"] = CenterID;
                row["ElrirelInfantId"] = InfantId;
                row["FieldName"] = field.Name;
                row["Value"] = field.Value;
                dt.Rows.Add(row);
            }

            var statusRow = dt.NewRow();
            statusRow["CenterId"] = CenterID;
            statusRow["ElrirelInfantId"] = InfantId;
            statusRow["FieldName"] = "RecordStatus";
            statusRow["Value"] = Status;
            dt.Rows.Add(statusRow);

            return dt;
        }

        public static string Version
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return $"{version.Major}.{version.Minor}.{version.Build}";
            }
        }

        /// <summary>
        /// Returns "C" when no form fields are loaded. Fields missing from the record, definitions
        /// marked NoCert, and PHI fields when PHIDATA is exactly "0" are skipped. Any counted field
        /// with status "E" returns "E" immediately.
        /// </summary>
        public string FormStatus(string form)
        {
            if (RulesController.FormFields == null)
            {
                return "C";
            }

            var incomplete = false;
            var precomplete = true;

            var mode = "C";

            foreach (RulesController.FormField formField in RulesController.FormFields.Where(formField => formField.Form == form))
            {
                if (RecordData.ContainsKey(formField.Field))
                {
                    var fd = RecordData[formField.Field];
                    BusinessFieldDefinition bfd = ((BusinessFieldDefinition)RulesController.FieldDefinitions[BirthYear][formField.Field]);
                    if (bfd != null && bfd.CertType != CertificationType.NoCert)
                    {
                        if (bfd.PhiField && RecordData["PHIDATA"].Value == "0")
                        {
                            continue;
                        }

                        if (fd.Status == "E")
                        {
                            return "E";
                        }

                        incomplete = incomplete || fd.Status == "B";
                        // precomplete stays true only while every counted field is neither "W" nor
                        // "C", or is hidden and empty. A form with no counted fields therefore
                        // ends as "P", unless an "N" rule below applies.
                        precomplete = precomplete && ((fd.Status != "W" && fd.Status != "C") || fd.Hidden && String.IsNullOrEmpty(fd.Value));
                    }
                }

            }

            // A transfer form does not apply when FDISP holds any value other than "2". This check
            // needs an FDISP key.
            if (form == "XFR")
            {
                if (!String.IsNullOrEmpty(RecordData["FDISP"]?.Value))
                {
                    if (RecordData["FDISP"]?.Value != "2")
                    {
                        return "N";
                    }
                }
            }

            // CertificationFlag must already hold a number, as InfantRecord.Status or
            // InfantRecords.SaveInfantErrors leave it; otherwise int.Parse or the lookup throws.
            bool notExportFlag = (int.Parse(RecordData["CertificationFlag"].Value) & 2) != 0;

            if (form == "SUP" && !notExportFlag)
            {
                return "N";
            }

            // "P" outranks "I", and "C" is returned only when neither applies.
            if (precomplete)
            {
                mode = "P";
            }
            else if (incomplete)
            {
                mode = "I";
            }

            return mode;
        }
    }
}
