/*
 * A named service with its URL, filled only from a data record.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;

namespace garmeTra
{
    public class ServiceInfo : ICode
    {
        [Required, Key]
        public string ServiceName { get; set; }

        [Required]
        public string ServiceUrl { get; set; }
        public void ParseXml(System.Xml.Linq.XElement xElement, System.Xml.Linq.XNamespace ns)
        {
            throw new System.NotSupportedException();
        }

        public void LoadData(IDataRecord dr)
        {
            // Both casts are direct. A null ServiceName or ServiceURL column throws
            // InvalidCastException.
            ServiceName = (string)dr["ServiceName"];
            ServiceUrl = (string)dr["ServiceURL"];
        }

        public object[] DataRow()
        {
            return new object[] { ServiceName, ServiceUrl };
        }
    }
}
