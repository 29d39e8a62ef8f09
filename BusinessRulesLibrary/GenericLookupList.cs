/*
 * Base for read-only lookup lists that load items from XML or a parameterless stored procedure;
 * every save-related member throws NotImplementedException.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Linq;
using garmeTra;

namespace BusinessRulesLibrary {
    public abstract class GenericLookupList<T> : GenericServiceList<T> where T : ICode, new() {
        public abstract string XmlNodeName { get; }

        public override SqlParameter[] RetrieveSqlParameters() { return null; }
        public override SqlParameter[] SaveSqlParameters(DataTable dt) { throw new NotImplementedException("The library does not use this functionality"); }
        public override string SaveStoredProcedure { get { throw new NotImplementedException("The library does not use this functionality"); } }
        public override void AddDataTableColumns(DataTable dt) { throw new NotImplementedException("The library does not use this functionality"); }

        /// <summary>
        /// Child elements are matched by XmlNodeName with no namespace, while ns is passed only to
        /// each item's ParseXml; nothing here removes items already in the list.
        /// </summary>
        public void LoadFromXml(XElement xElement, XNamespace ns) {
            foreach (XElement xe in xElement.Elements(XmlNodeName)) {
                T g = new T();
                g.ParseXml(xe, ns);
                this.Add(g);
            }
        }
    }
}
