/*
 * Holds a transfer lookup entry with center location fields, which is filled from XML or from a
 * database record and returned as an object array for saving.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Xml.Linq;
using Elrirel;

namespace garmeTra
{
    public class Transfer : ILookupValue
    {
        [Required, Key]
        public string Code { get; set; }

        public int StartYear { get; set; }
        public string CenterName { get; set; }
        public int CountryId { get; set; }
        public int StateId { get; set; }
        public string City { get; set; }

        [Required]
        public int EndYear { get; set; }
        public int Category { get; set; }
        public string Name { get; set; }
        public string SortOrder { get; set; }
        public int Order { get; set; }

        /// <summary>
        /// Always returns false and discards any assignment, which meets the ILookupValue contract
        /// without storing anything.
        /// </summary>
        public bool DescriptionRequired {
            get { return false; }
            set { }
        }

        public void ParseXml(XElement xElement, XNamespace ns)
        {
            XElement element = xElement.Element(ns + "transferCode") ?? xElement.Element("transferCode");
            if (element == null) {
                return;
            }
            // Only the code and the years are read from XML, with the code under transferCode; a
            // missing code returns with nothing changed.
            Code = element.Value;

            element = xElement.Element(ns + "startYear") ?? xElement.Element("startYear");
            if (element != null) {
                StartYear = int.Parse(element.Value);
            }

            element = xElement.Element(ns + "endYear") ?? xElement.Element("endYear");
            if (element != null) {
                EndYear = int.Parse(element.Value);
            }
        }

        public void LoadData(IDataRecord dr)
        {
            // ToString turns a DBNull into an empty string instead of throwing.
            Code = dr["TransferCode"].ToString();
            CenterName = (string) Common.Nz(dr["CenterName"], "");
            CountryId = (int) Common.Nz(dr["CountryID"], -1);
            StateId = (int)Common.Nz(dr["StateID"], -1);
            City = (string)Common.Nz(dr["City"], "");
            // Name, Category and Order are set by neither LoadData nor ParseXml.
            StartYear = (int)Common.Nz(dr["StartYear"], 1970);
            EndYear = (int)Common.Nz(dr["EndYear"], 2099);
            SortOrder = (string) Common.Nz(dr["SortOrder"], "");
        }

        public object[] DataRow()
        {
            // The row saves the string SortOrder rather than the int Order, and it leaves out Name
            // and Category.
            return new object[] {Code, CenterName, CountryId, StateId, City, StartYear, EndYear, SortOrder};
        }
    }
}
