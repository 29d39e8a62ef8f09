/*
 * A lookup code for an infection, valid over a range of years. It can be read from XML or a data
 * record and flattened back into a row.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Xml.Linq;
using Elrirel;

namespace garmeTra {
    public class Infection: ILookupValue{
        public void ParseXml(XElement xElement,XNamespace ns) {
            // Element names here are capitalized, unlike BirthDefect's. Without a Code element,
            // the method returns and sets nothing.
            XElement xCode = xElement.Element(ns + "Code") ?? xElement.Element("Code");
            if ( xCode == null )
                return;
            Code = xCode.Value;
            xCode = xElement.Element(ns + "StartYear") ?? xElement.Element("StartYear");
            if ( xCode != null)
                StartYear = int.Parse(xCode.Value);
            xCode = xElement.Element(ns + "EndYear") ?? xElement.Element("EndYear");
            if (xCode != null)
                EndYear = int.Parse(xCode.Value);
            xCode = xElement.Element(ns + "SortOrder") ?? xElement.Element("SortOrder");
            // The XML SortOrder and Description elements fill Order and Name.
            if (xCode != null)
                Order = int.Parse(xCode.Value);
            xCode = xElement.Element(ns + "Description") ?? xElement.Element("Description");
            if (xCode != null)
                Name = xCode.Value;
        }

        public void LoadData(IDataRecord dr) {
            Code = (string)Common.Nz(dr["Code"],"");
            // Null years fall back to 2000 and 2099, so an undated row is treated as valid for
            // every year in between.
            StartYear = (int) Common.Nz(dr["StartYear"],2000);
            EndYear = (int) Common.Nz(dr["EndYear"],2099);
            Order = (int)Common.Nz(dr["SortOrder"],0);
            Name = (string)Common.Nz(dr["Description"],"");
        }

        public object[] DataRow() {
            // The order here is Code, Name, StartYear, EndYear, Order.
            return new object[] {Code,Name,StartYear,EndYear,Order};
        }

        [Required, Key]
        public string Code {get; set;}

        public int StartYear { get; set; }

        public int EndYear { get; set; }

        /// <summary>
        /// No method of this class sets DescriptionRequired or Category, so they keep whatever a
        /// caller assigns.
        /// </summary>
        public bool DescriptionRequired { get; set; }

        public int Category { get; set; }
        public string Name { get; set; }

        public int Order { get; set; }
    }
}
