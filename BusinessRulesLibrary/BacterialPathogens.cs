/*
 * Holds the infection codes loaded through the prcGetBacterialPathogenCodes procedure from
 * "Infection" XML nodes. They can be read as a dictionary keyed by code.
 */
using System.Collections.Generic;
using System.Linq;
using garmeTra;

namespace BusinessRulesLibrary
{
    public class BacterialPathogens : GenericLookupList<Infection>
    {
        public override string XmlNodeName
        {
            get { return "Infection"; }
        }

        public override string RetrieveStoredProcedure
        {
            get { return "prcGetBacterialPathogenCodes"; }
        }

        public Dictionary<string, ILookupValue> GetDictionary
        {
            get
            {
                // ToDictionary throws if two entries share a Code, so codes must be unique within
                // this list.
                return this.ToDictionary(f => f.Code, f => (ILookupValue)f);
            }
        }
    }
}
