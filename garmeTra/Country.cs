/*
 * Maps a country code to its name for lookups, filled only from a data record.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;

namespace garmeTra
{
    public class Country : ICode {
        [Required, Key]
        public int Code { get; set; }
        public string CountryName { get; set; }
       
        public void ParseXml(System.Xml.Linq.XElement xElement, System.Xml.Linq.XNamespace ns) {
            throw new System.NotSupportedException();
        }

        public void LoadData(IDataRecord dr) {
            // Both casts are direct. A null CountryID or CountryDesc raises an
            // InvalidCastException instead of getting a default.
            Code = (int) dr["CountryID"];
            CountryName = (string)dr["CountryDesc"];
        }

        public object[] DataRow() {
            return new object[] { Code, CountryName };
        }
    }
}
