/*
 * Holds one application error-message row, read from a data record and written back out as an
 * object array in a fixed column order. XML parsing is not supported, so instances come only from
 * LoadData or from setting properties directly.
 */
using System;
using System.Data;
using System.Xml.Linq;

namespace garmeTra
{
    public class ApplicationErrorMessage: ICode
    {
        public int ErrorCode { get; set; }
        public int SqlErrorCode { get; set; }
        public string FriendlyMessage { get; set; }
        public string Subroutine { get; set; }
        public string Application { get; set; }
        public byte Severity { get; set; }

        /// <summary>
        /// Always throws, so this type can only be filled from a data record, never from XML.
        /// </summary>
        public void ParseXml(XElement xElement, XNamespace ns)
        {
            throw new NotSupportedException();
        }

        public bool Active { get; set; }

        public void LoadData(IDataRecord dr)
        {
            ErrorCode = (int)Elrirel.Common.Nz(dr["ErrorCode"],0);
            SqlErrorCode = (int)Elrirel.Common.Nz(dr["SqlErrorCode"],0);
            FriendlyMessage = (string)Elrirel.Common.Nz(dr["FriendlyMessage"],"");
            Subroutine = (string)Elrirel.Common.Nz(dr["Subroutine"],"");
            Application = (string)Elrirel.Common.Nz(dr["Application"],"");
            // The fallback is a byte because the cast unboxes. A boxed int 0 cannot be unboxed to
            // byte, so an int fallback would throw whenever Nz returned it.
            Severity = (byte)Elrirel.Common.Nz(dr["Severity"],(byte)0);
            // Rows are treated as active unless the column says otherwise, because the fallback
            // here is true.
            Active = (bool)Elrirel.Common.Nz(dr["Active"],true);
        }

        public object[] DataRow()
        {
            // Column order is ErrorCode, SqlErrorCode, FriendlyMessage, Subroutine, Application,
            // Severity, Active, and any consumer of this array depends on it.
            return new object[] { ErrorCode, SqlErrorCode, FriendlyMessage, Subroutine, Application, Severity, Active };
        }
    }
}
