/*
 * An error message tied to a number and an ErrorType, loadable from XML or a data record. In both
 * paths an unparsable type quietly becomes the enum's zero value instead of failing.
 */
using System;
using System.Data;
using System.Xml.Linq;

namespace garmeTra {
    public class InfantErrorMessage : ICode {
        public int Number { get; set; }
        public ErrorType Type { get; set; }
        public string Message { get; set; }

        public void ParseXml(XElement singleError, XNamespace ns)
        {
            // Each element is tried in the namespace first and then unqualified. A missing element
            // leaves its property unchanged.
            XElement xDef = singleError.Element(ns + "number") ?? singleError.Element("number");
            if (xDef != null)
                Number = int.Parse(xDef.Value);
            xDef = singleError.Element(ns + "message") ?? singleError.Element("message");
            if (xDef != null)
                Message = xDef.Value;
            xDef = singleError.Element(ns + "type") ?? singleError.Element("type");
            if (xDef != null)
            {
                ErrorType type;
                // Enum.TryParse also accepts numeric text, so "2" yields value 2 even if no member
                // has that value.
                Enum.TryParse(xDef.Value, out type);
                Type = type;
            }
        }

        public void LoadData(IDataRecord dr)
        {
            // Going through ToString lets any numeric column type parse. A null column gives
            // DBNull's empty string, which int.Parse rejects.
            Number = int.Parse(dr["ErrorNumber"].ToString());
            Message = dr["ErrorMessage"].ToString();
            ErrorType type;
            Enum.TryParse(dr["ErrorType"].ToString(), out type);
            Type = type;
        }


        public object[] DataRow()
        {
            // Type is written as its int value, not its name.
            return new object[] {Number, Message, (int)Type};
        }

    }
}
