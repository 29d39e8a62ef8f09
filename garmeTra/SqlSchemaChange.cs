/*
 * Holds one schema query tagged with a dotted version string, and converts it between database
 * records and object arrays.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Elrirel;

namespace garmeTra {
    public class SqlSchemaChange : ICode
    {
        [Key, Required]
        public int QueryId { get; set; }
        [Required]
        public string Version { get; set; }
        /// <summary>
        /// Each access splits Version again. For "2.5.1", MajorRev, MinorRev and PointRev give 2, 5
        /// and 1. Fewer than three parts throws IndexOutOfRangeException, a non-numeric part throws
        /// FormatException, and a null Version throws NullReferenceException.
        /// </summary>
        [IgnoreDataMember]
        private string[] SplitVersion { get { return Version.Split('.'); }}
        [IgnoreDataMember]
        public int MajorRev { get { return int.Parse(SplitVersion[0]); }}
        [IgnoreDataMember]
        public int MinorRev { get { return int.Parse(SplitVersion[1]); } }
        [IgnoreDataMember]
        public int PointRev { get { return int.Parse(SplitVersion[2]); } }
        [Required]
        public string Query { get; set; }
        [Required]
        public int SortOrder { get; set; }
        public string Description { get; set; }

        public void ParseXml(XElement xElement, XNamespace ns) {
            throw new System.NotImplementedException();
        }

        public void LoadData(IDataRecord dr)
        {
            QueryId = (int)Common.Nz(dr["QueryID"], 0);
            Version = (string) Common.Nz(dr["Version"], "");
            Query = (string)Common.Nz(dr["Query"], "");
            SortOrder = (int)Common.Nz(dr["SortOrder"], 0);
            Description = (string)Common.Nz(dr["Description"], "");

        }

        /// <summary>
        /// Only the stored fields go into the row; the computed revision parts are left out.
        /// </summary>
        public object[] DataRow()
        {
            return new object[] { QueryId, Version, Query, SortOrder, Description };
        }
    }
}
