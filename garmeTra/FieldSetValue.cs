/*
 * One selectable value in a field's value set (SetId links it to FieldDefinition.SetId), filled
 * only from a data record.
 */
using System.Data;
using System.Xml.Linq;
using Elrirel;

namespace garmeTra
{
    public class FieldSetValue: ICode
    {

        public int SetId { get; set; }
        public string Value { get; set; }
        public string Description { get; set; }
        public int SortOrder { get; set; }
        public int LastUpdatedBy { get; set; }
        public bool Active { get; set; }

        public void ParseXml(XElement xElement, XNamespace ns)
        {
            // Always throws, so value-set entries cannot come from XML.
            throw new System.NotSupportedException();
        }

        public void LoadData(IDataRecord dr)
        {
            SetId = (int)Common.Nz(dr["SetID"], 0);
            Value = (string)Common.Nz(dr["Value"],"");
            Description = (string)Common.Nz(dr["Description"],"");
            SortOrder = (int)Common.Nz(dr["SortOrder"],0);
            LastUpdatedBy = (int) Common.Nz(dr["LastUpdatedBy"],0);
            // Entries count as active unless the column says false, since the fallback is true.
            Active = (bool) Common.Nz(dr["Active"],true);
        }

        public object[] DataRow()
        {
            // The order here is SetId, Value, Description, SortOrder, LastUpdatedBy, Active.
            return new object[] {SetId, Value, Description, SortOrder,LastUpdatedBy,Active};
        }
    }
}
