/*
 * Holds a surgery lookup code, which is filled from an XML element or from a database record and
 * returned as an object array for saving.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Xml.Linq;
using Elrirel;

namespace garmeTra
{
    public class Surgery : ILookupValue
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
        public void ParseXml(XElement xElement, XNamespace ns)
        {
            // Each child is looked up first in the given namespace and then with no namespace.
            // Without a code element the method returns and leaves every property unchanged.
            XElement element = xElement.Element(ns + "code") ?? xElement.Element("code");
            if (element == null) {
                return;
            }
            Code = element.Value;

            element = xElement.Element(ns + "startYear") ?? xElement.Element("startYear");
            if (element != null) {
                // int.Parse throws FormatException on a non-numeric year, while a missing year
                // leaves the current value.
                StartYear = int.Parse(element.Value);
            }

            element = xElement.Element(ns + "endYear") ?? xElement.Element("endYear");
            if (element != null) {
                EndYear = int.Parse(element.Value);
            }

            element = xElement.Element(ns + "descriptionRequired") ?? xElement.Element("descriptionRequired");
            if (element == null) {
                return;
            }
            // Case is ignored, so "1", "true" and "TRUE" give true and any other text gives false;
            // a missing element leaves the value unchanged. Name, Category and Order are never
            // read from XML.
            string isRequiredValue = element.Value.ToLower();
            if (isRequiredValue == "1" || isRequiredValue == "true") {
                DescriptionRequired = true;
            } else {
                DescriptionRequired = false;
            }
        }

        public void LoadData(IDataRecord dr)
        {
            Code = (string) dr["Code"];
            // Name comes from the Description column. Code, Name and both years are cast directly
            // and throw on DBNull.
            Name = (string)dr["Description"];
            DescriptionRequired = (bool)Common.Nz(dr["DescriptionRequired"], false);
            StartYear = (int) dr["StartYear"];
            EndYear = (int) dr["EndYear"];
            Category = (int) Common.Nz(dr["Category"],0);
            Order = (int) Common.Nz(dr["Order"], 0);
        }

        public object[] DataRow()
        {
            return new object[] { Code, Name, StartYear, EndYear, DescriptionRequired, Category, Order };
        }
    }
}
