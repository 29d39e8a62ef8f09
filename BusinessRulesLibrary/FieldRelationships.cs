/*
 * A lookup list of FieldRelationship items, read from XML Relationship elements or through the
 * prcGetFieldRelationships stored procedure.
 */
using garmeTra;

namespace BusinessRulesLibrary {
    public class FieldRelationships : GenericLookupList<FieldRelationship> {
        public override string XmlNodeName {
            get { return "Relationship"; }
        }

        public override string RetrieveStoredProcedure {
            get { return "prcGetFieldRelationships"; }
        }
    }
}
