/*
 * Defines one data-entry field: its name and display text, data type, the year range it applies
 * to, and three XML rule blocks. It can be filled from XML or from a data record and flattened
 * back to a row. Static helpers convert values between strings and the DataTypeOption types and
 * give each type's maximum value. The rule blocks are kept both as XElements and as strings, and
 * setting the string form parses it into the element.
 */
using System;
using System.Data;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Elrirel;

namespace garmeTra {
    public class FieldDefinition:ICode {

        public int FieldId { get; set; }
        public string FieldName { get; set; }

        public DateTime Created { get; set; }

        public DateTime Updated { get; set; }

        private string _displayName;
        public string DisplayName {
            // An empty or null display name falls back to FieldName. For example, FieldName
            // "Weight" with no display name shows "Weight".
            get { return string.IsNullOrEmpty(_displayName) ? FieldName : _displayName; }
            set { _displayName = value; }
        }

        public string Description { get; set; }

        public DataTypeOption DataType { get; set; }

        public int ControlId { get; set; }

        public int SetId { get; set; }

        public int StartYear { get; set; }
        
        public int EndYear { get; set; }

        [IgnoreDataMember]
        public virtual XElement BusinessRules { get; set; }
        public string BusinessRulesString
        {
            // Returns null when no rules are set. The setter, by contrast, calls XElement.Parse
            // and throws on null, empty or malformed text.
            get { return BusinessRules?.ToString(); }
            set { BusinessRules = XElement.Parse(value); }
        }

        [IgnoreDataMember]
        public virtual XElement InteractionRules { get; set; }
        public string InteractionRulesString
        {
            get { return InteractionRules?.ToString(); }
            set { InteractionRules = XElement.Parse(value); }
        }

        [IgnoreDataMember]
        public virtual XElement CalculationRules { get; set; }
        public string CalculationRulesString
        {
            get { return CalculationRules?.ToString(); }
            set { CalculationRules = XElement.Parse(value); }
        }

        public bool ExternalSource { get; set; }

        public bool Destination { get; set; }

        public int DisplayOrder { get; set; }

        public string HelpText { get; set; }
        public bool PhiField { get; set; }
        public bool MinimumDataField { get; set; }

        public CertificationType CertType { get; set; }
	    public string ToolTip { get; set; }

        public string DataTypeString
        {
            get { return DataType.ToString(); }
            // Case-insensitive, so "integer" and "Integer" both work. Text that names no member
            // throws.
            set { DataType = (DataTypeOption) Enum.Parse(typeof(DataTypeOption), value, true); }
        }

        /// <summary>
        /// A null culture lets the culture-aware parses use the current culture. Byte, Integer,
        /// Short and Long always parse with the current culture, whatever culture is passed.
        /// </summary>
        public static object ConvertStringToDataType(String value, DataTypeOption dataType, CultureInfo culture = null)
        {
            switch (dataType)
            {
                case DataTypeOption.Byte:
                    return byte.Parse(value);
                case DataTypeOption.Date:
                    // The literal "Unknown" comes back as a string, not a DateTime, so Date fields
                    // may return either type.
                    if (value.Equals("Unknown"))
                        return value;
                    return DateTime.Parse(value, culture);
                case DataTypeOption.Integer:
                    return int.Parse(value);
                case DataTypeOption.Short:
                    return short.Parse(value);
                case DataTypeOption.Long:
                    return long.Parse(value);
                case DataTypeOption.Single:
                    return float.Parse(value, culture);
                case DataTypeOption.Decimal:
                    // NumberStyles.Number allows group separators and a sign. With the invariant
                    // culture, "1,234.5" gives 1234.5m.
                    return decimal.Parse(value, NumberStyles.Number, culture);
                case DataTypeOption.String:
                    return value;
                default:
                    throw new NotSupportedException("Unrecognized Data Type");
            }
        }

        /// <summary>
        /// Dates use the fixed yyyy-MM-dd form under a null or invariant culture. Under any other
        /// culture they use ToShortDateString, which follows the current culture, not the culture
        /// passed in.
        /// </summary>
        public static string ConvertDataTypeToString(Object value, CultureInfo culture = null)
        {
            string valueString;
            if (value is DateTime)
            {
                if (culture == null || culture.Equals(CultureInfo.InvariantCulture))
                {
                    valueString = ((DateTime) value).ToString("yyyy-MM-dd");
                }
                else
                {
                    valueString = ((DateTime) value).ToShortDateString();
                }
                    
            }
            else if (value is Single && value.ToString().Contains("."))
            {
                valueString = string.Format("{0:0.0}", value);
            }
            else
                valueString = String.Format(culture, "{0}", value);
        
            return valueString;
        }


        /// <summary>
        /// String has no case here and ends up in the default branch, so it throws like any unknown
        /// type.
        /// </summary>
        public static object GetMaxValueForDataType(DataTypeOption dataType)
        {
            switch (dataType)
            {
                case DataTypeOption.Byte:
                    return byte.MaxValue;
                case DataTypeOption.Date:
                    return DateTime.MaxValue;
                case DataTypeOption.Integer:
                    return int.MaxValue;
                case DataTypeOption.Short:
                    return Int16.MaxValue;
                case DataTypeOption.Long:
                    return Int64.MaxValue;
                case DataTypeOption.Single:
                    return Single.MaxValue;
                case DataTypeOption.Decimal:
                    return decimal.MaxValue;
                default:
                    throw new NotSupportedException();
            }
        }
        
        /// <summary>
        /// Most element names are matched unqualified only. Only Rules, Interactions and
        /// Calculation also try the namespace first.
        /// </summary>
        public void ParseXml(XElement xElement,XNamespace ns)
        {
            XElement xDef = xElement.Element("FieldName");
            if (xDef != null)
                FieldName = xDef.Value;
            
            xDef = xElement.Element("DisplayName");
            if ( xDef != null)
                DisplayName = xDef.Value.Trim();
            
            xDef = xElement.Element("Description");
            if (xDef != null)
                Description = xDef.Value.Trim();

            xDef = xElement.Element("ControlID");
            // Numeric elements that are present but empty are skipped, so the property keeps its
            // earlier value.
            if (xDef != null && xDef.Value != "")
                ControlId = int.Parse(xDef.Value);

            xDef = xElement.Element("SetID");
            if (xDef != null && xDef.Value != "")
                SetId = int.Parse(xDef.Value);

            // The type is reset to Integer before reading, so a missing DataType element gives
            // Integer, not the previous value. An empty one still goes to Enum.Parse and throws.
            DataType = DataTypeOption.Integer;
            xDef = xElement.Element("DataType");
            if (xDef != null)
              DataTypeString = xDef.Value;

            xDef = xElement.Element("PHIField");
            if (xDef != null && xDef.Value != "")
                PhiField = Boolean.Parse(xDef.Value);

            xDef = xElement.Element("StartYear");
            if (xDef != null && xDef.Value != "")
                StartYear = int.Parse(xDef.Value);

            xDef = xElement.Element("EndYear");
            if (xDef != null && xDef.Value != "")
                EndYear = int.Parse(xDef.Value);

            xDef = xElement.Element("DisplayOrder");
		    if (xDef != null && xDef.Value != "")
		        DisplayOrder = int.Parse(xDef.Value);

            xDef = xElement.Element("CertType");
            if (xDef != null)
            {
                CertificationType result;
                // If parsing fails, the enum's zero value is stored and no error is raised.
                Enum.TryParse(xDef.Value, out result);
                CertType = result;
            }

            xDef = xElement.Element(ns + "Rules") ?? xElement.Element("Rules");
            // The XElement is stored as is, not copied, so it stays attached to the source
            // document.
            if (xDef != null)
                BusinessRules = xDef;

            xDef = xElement.Element(ns + "Interactions") ?? xElement.Element("Interactions");
            if (xDef != null)
                InteractionRules = xDef;

            xDef = xElement.Element(ns + "Calculation") ?? xElement.Element("Calculation");
            if (xDef != null)
                CalculationRules = xDef;
        }

        public void LoadData(IDataRecord dr)
        {
            // DataType, Code, Created, Updated, ControlID, FieldName and both year columns are
            // cast directly and throw when null.
            DataTypeString = (string)dr["DataType"];
            FieldId = (int)dr["Code"];
            Created = (DateTime)dr["Created"];
            Updated = (DateTime)dr["Updated"];
            ControlId = (int)dr["ControlID"];
            SetId = (int)Elrirel.Common.Nz(dr["SetID"], 0);
            DisplayName = (string)Elrirel.Common.Nz(dr["DisplayName"],"");
            Description = (string)Elrirel.Common.Nz(dr["Description"],"");
            FieldName = (string)dr["FieldName"];
            StartYear = (int)dr["StartYear"];
            EndYear = (int)dr["EndYear"];
            // A null rules column falls back to an empty root element, so the rules are never left
            // null after a load. An empty string skips the parse, which would otherwise throw.
            var s = (string) Elrirel.Common.Nz(dr["BusinessRules"], "<Rules/>");
            if (!String.IsNullOrEmpty(s))
                BusinessRulesString = s;
            s = (string) Elrirel.Common.Nz(dr["InteractionRules"], "<Interactions/>");
            if (!String.IsNullOrEmpty(s))
                InteractionRulesString = s;
            s = (string) Elrirel.Common.Nz(dr["CalculationRules"], "<Calculation/>");
            if (!String.IsNullOrEmpty(s))
                CalculationRulesString = s;
            ExternalSource = (bool)Elrirel.Common.Nz(dr["ExternalSource"], false);
            Destination = (bool)Elrirel.Common.Nz(dr["Destination"], false);
            DisplayOrder = (int)Elrirel.Common.Nz(dr["DisplayOrder"],0);
            HelpText = (string) Elrirel.Common.Nz(dr["HelpText"],"");
            PhiField = (bool) Elrirel.Common.Nz(dr["PhiField"],false);
            MinimumDataField = (bool) Elrirel.Common.Nz(dr["MinimumDataField"],false);
	        // A null column gives CertificationType.None. A stored int unboxes to the enum because
	        // the enum's underlying type is int.
	        CertType = (CertificationType) Elrirel.Common.Nz(dr["CertType"], CertificationType.None);
	        ToolTip = (string) Elrirel.Common.Nz(dr["ToolTip"],"");
        }

        public object[] DataRow()
        {
            // Dates are cut to yyyy-MM-dd, dropping the time. DisplayName is trimmed after its
            // FieldName fallback is applied. CertType is written as its int value.
            return new object[] { FieldName, Created.ToString("yyyy-MM-dd"),Updated.ToString("yyyy-MM-dd"),DisplayName.Trim(),
                Description?.Trim(), DataTypeString,ControlId,SetId,
                StartYear,EndYear, BusinessRulesString, InteractionRulesString,CalculationRulesString,
                ExternalSource, Destination, DisplayOrder, HelpText,PhiField, MinimumDataField,(int)CertType,ToolTip};
        }
    }
}
