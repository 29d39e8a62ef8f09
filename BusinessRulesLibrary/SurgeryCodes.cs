/*
 * A lookup list of surgery entries. It names the XML node and stored procedure the base list loads
 * from.
 */
using System.Collections.Generic;
using System.Linq;
using garmeTra;

namespace BusinessRulesLibrary
{
    public class SurgeryCodes : GenericLookupList<Surgery>
    {
        public override string XmlNodeName => "surgery";

        public override string RetrieveStoredProcedure => "prcGetSurgeryCodes";

        public Dictionary<string, ILookupValue> GetDictionary
        {
            get
            {
                // Builds a new dictionary keyed by Code on every access, and two entries with the
                // same Code make ToDictionary throw.
                return this.ToDictionary(f => f.Code, f => (ILookupValue)f);
            }
        }
    }
}
