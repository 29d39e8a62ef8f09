/*
 * Holds one state row and converts it between a database record and an object array.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Xml.Linq;
using Elrirel;

namespace garmeTra
{
    public class State : ICode
    {
        [Key, Required]
        public int Code { get; set; }
        public string StateName { get; set; }
        public string StateAbbreviation { get; set; }
        public int CountryId { get; set; }

        public void ParseXml(XElement xElement, XNamespace ns) {
            throw new System.NotImplementedException();
        }

        public void LoadData(IDataRecord dr)
        {
            // The column names differ from the property names, and these three columns are cast
            // directly, so a DBNull in any of them throws InvalidCastException; only CountryId
            // goes through Common.Nz.
            Code = (int) dr["StateCode"];
            StateName = (string) dr["State"];
            StateAbbreviation = (string) dr["StateCd"];
            CountryId = (int)Common.Nz(dr["CountryId"],0);
        }

        public object[] DataRow()
        {
            return new object[] {Code, StateName, StateAbbreviation, CountryId};
        }
    }
}
