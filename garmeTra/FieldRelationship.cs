/*
 * Links a parent field to a child field at a row and column position. It can be read from XML or a
 * data record and written back out in a fixed column order.
 */
using System.Data;
using System.Xml.Linq;

using Elrirel;

namespace garmeTra {
    public class FieldRelationship:ICode {
        public int ParentFieldId { get; set; }
        public int ChildFieldId { get; set; }
        public string ParentFieldName { get; set; }
        public string ChildFieldName { get; set; }
	    public int RowId { get; set; }
	    public int ColumnId { get; set; }
        
        public void ParseXml(XElement xElement,XNamespace ns)
        {
            // Without a ParentFieldId element, the method returns and sets nothing, so a
            // relationship with no parent is never half-filled.
            XElement xCode = xElement.Element(ns + "ParentFieldId") ?? xElement.Element("ParentFieldId");
            if (xCode == null)
                return;
            ParentFieldId = int.Parse(xCode.Value);
            xCode = xElement.Element(ns + "ChildFieldId") ?? xElement.Element("ChildFieldId");
            // Each later element is optional, but int.Parse throws if one is present with blank or
            // non-numeric text.
            if (xCode != null)
                ChildFieldId = int.Parse(xCode.Value);
            xCode = xElement.Element(ns + "ParentFieldName") ?? xElement.Element("ParentFieldName");
            if (xCode != null)
                ParentFieldName = xCode.Value;
            xCode = xElement.Element(ns + "ChildFieldName") ?? xElement.Element("ChildFieldName");
            if (xCode != null)
                ChildFieldName = xCode.Value;
            xCode = xElement.Element(ns + "RowId") ?? xElement.Element("RowId");
            if (xCode != null)
                RowId = int.Parse(xCode.Value);
            xCode = xElement.Element(ns + "ColumnId") ?? xElement.Element("ColumnId");
            if (xCode != null)
                ColumnId = int.Parse(xCode.Value);
        }

        public void LoadData(IDataRecord dr)
        {
            ParentFieldId = (int)Common.Nz(dr["ParentFieldID"], 0);
            ChildFieldId = (int)Common.Nz(dr["ChildFieldID"], 0);
            ParentFieldName = (string) Common.Nz(dr["ParentFieldName"], "");
            ChildFieldName = (string)Common.Nz(dr["ChildFieldName"], "");
            // The position comes from the Row and Column columns and is stored as RowId and
            // ColumnId. A null becomes 0.
            RowId = (int) Common.Nz(dr["Row"], 0);
            ColumnId = (int) Common.Nz(dr["Column"], 0);
        }

        public object[] DataRow()
        {
            // The order here is ParentFieldId, ChildFieldId, ParentFieldName, ChildFieldName,
            // RowId, ColumnId.
            return new object[] {ParentFieldId, ChildFieldId, ParentFieldName, ChildFieldName, RowId, ColumnId};
        }
    }
}
