/*
 * Holds an application's version status and converts it between a database record and an object
 * array.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Xml.Linq;
using Elrirel;

namespace garmeTra
{
    public class VersionInfo : ICode
    {
        [Key, Required]
        public string ApplicationName { get; set; }
        public DateTime DateRequired { get; set; }
        public bool UpdateRequired { get; set; }
        public bool UpdateAvailable { get; set; }

        public void ParseXml(XElement xElement, XNamespace ns) {
            throw new System.NotImplementedException();
        }

        public void LoadData(IDataRecord dr)
        {
            // ApplicationName is cast directly and throws on DBNull. For dateRequired, new
            // DateTime() is DateTime.MinValue and is passed as the second argument to Common.Nz.
            ApplicationName = (string) dr["applicationName"];
            DateRequired = (DateTime) Common.Nz(dr["dateRequired"], new DateTime());
            UpdateRequired = (bool) Common.Nz(dr["UpdateRequired"],false);
            UpdateAvailable = (bool) Common.Nz(dr["UpdateAvailable"], false);
        }

        public object[] DataRow()
        {
            // The element order must match the save table's columns, since rows are added by
            // position.
            return new object[] { ApplicationName, DateRequired, UpdateRequired, UpdateAvailable };
        }
    }
}
