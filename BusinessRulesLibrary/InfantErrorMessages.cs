/*
 * A lookup list of InfantErrorMessage items, loaded from error elements or through the
 * prcGetInfantErrorMessages stored procedure.
 */
using System.Collections.Generic;
using System.Linq;
using garmeTra;

namespace BusinessRulesLibrary {
    public class InfantErrorMessages : GenericLookupList<InfantErrorMessage> {
        public override string XmlNodeName {
            get { return "error"; }
        }

        public override string RetrieveStoredProcedure {
            get { return "prcGetInfantErrorMessages"; }
        }

        /// <summary>
        /// Builds a new dictionary keyed by Number on each read; ToDictionary throws if two items
        /// share a number.
        /// </summary>
        public Dictionary<int, InfantErrorMessage> GetDictionary {
            get {
                return this.ToDictionary(f => f.Number, f => f);
            }
        }
    }
}
