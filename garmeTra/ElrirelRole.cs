/*
 * Holds one role row and converts it between a database record and an object array, which are the
 * two forms the generic list uses to load and to save.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Xml.Linq;
using Elrirel;

namespace garmeTra
{
    public class ElrirelRole : ICode
    {
        [Key, Required]
        public int RoleId { get; set; }
        public string RoleDesc { get; set; }
        public string RoleTypeDesc { get; set; }
        public bool SecurityEnabled { get; set; }
        public bool Active { get; set; }
        public void ParseXml(XElement xElement, XNamespace ns) {
            throw new System.NotImplementedException();
        }

        public void LoadData(IDataRecord dr)
        {
            // Each Common.Nz result is cast straight to the property type, so the cast throws
            // unless the result is a boxed value of exactly that type; note the column is RoleID
            // while the property is RoleId.
            RoleId =(int)Common.Nz(dr["RoleID"],0);
            RoleDesc = (string) Common.Nz(dr["RoleDesc"], "");
            RoleTypeDesc = (string)Common.Nz(dr["RoleTypeDesc"], "");
            SecurityEnabled = (bool)Common.Nz(dr["SecurityEnabled"], false);
            Active = (bool)Common.Nz(dr["Active"], false);
        }

        /// <summary>
        /// The element order must match the columns the owning list adds in AddDataTableColumns,
        /// because SaveToDatabase adds this array as a row by position.
        /// </summary>
        public object[] DataRow()
        {
            return new object[] {RoleId, RoleDesc, RoleTypeDesc, SecurityEnabled, Active };
        }
    }
}
