/*
 * Describes a birth-defect lookup code that is valid for a range of years. It can be filled from
 * an XML element or from a data record, and DataRow turns it back into a row. ParseXml and
 * LoadData set different subsets of the properties.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Xml.Linq;

namespace garmeTra
{
    public class BirthDefect : ILookupValue
    {
        [Required, Key]
        public string Code { get; set; }
        
 	    public int Category { get; set; }

	    public int Order { get; set; }

        public string Name { get; set; }

        public bool DescriptionRequired { get; set; }

        [Required]
        public int StartYear { get; set; }

        [Required]
        public int EndYear { get; set; }

        /// <summary>
        /// Each element is looked up first in the given namespace and then unqualified. The names
        /// are lowercase here, unlike Infection's.
        /// </summary>
        public void ParseXml(XElement xElement, XNamespace ns)
        {
            XElement xCode = xElement.Element(ns + "code") ?? xElement.Element("code");
            // With no code element, the method returns before touching any other property, so the
            // object is left as it was.
            if (xCode == null)
                return;
            Code = xCode.Value;
            xCode = xElement.Element(ns + "startYear") ?? xElement.Element("startYear");
            if (xCode != null)
                StartYear = int.Parse(xCode.Value);
            xCode = xElement.Element(ns + "endYear") ?? xElement.Element("endYear");
            if (xCode != null)
                EndYear = int.Parse(xCode.Value);
            xCode = xElement.Element(ns + "descriptionRequired") ?? xElement.Element("descriptionRequired");
            if (xCode != null)
            {
                // The match ignores case: "1", "true" and "TRUE" give true. Any other text, such
                // as "yes" or "0", gives false.
                var str = xCode.Value.ToLower();
                if (str == "1" || str == "true")
                    DescriptionRequired = true;
                else
                    DescriptionRequired = false;
            }
        }

        public void LoadData(IDataRecord dr)
        {
            // ToString accepts a numeric or text Code column alike, but a null value becomes
            // DBNull's empty string rather than null.
            Code = dr["Code"].ToString();
            // Name is read from the Description column. The direct cast throws if that column is
            // null.
            Name = (string)dr["Description"];
            DescriptionRequired = (bool)Elrirel.Common.Nz(dr["DescriptionRequired"],false);
            StartYear = (int)dr["StartYear"];
            EndYear = (int)dr["EndYear"];
            Category = (int) Elrirel.Common.Nz(dr["Category"], 0);
        }

        public object[] DataRow()
        {
            // The order here is Code, Name, StartYear, EndYear, DescriptionRequired, Category.
            // Order is not written.
            return new object[] {Code, Name, StartYear, EndYear, DescriptionRequired, Category};
        }
    }
}
