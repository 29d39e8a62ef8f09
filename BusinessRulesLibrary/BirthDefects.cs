/*
 * Holds the birth defect codes loaded through prcGetBirthDefectCodes from "birthDefect" XML nodes.
 * They can be read as a dictionary keyed by code, and GetDictionary throws if two entries share a
 * code.
 */
using System.Collections.Generic;
using System.Linq;
using garmeTra;

namespace BusinessRulesLibrary
{
    public class BirthDefects : GenericLookupList<BirthDefect>
    {
        public override string XmlNodeName
        {
            get { return "birthDefect"; }
        }

        public override string RetrieveStoredProcedure
        {
            get { return "prcGetBirthDefectCodes"; }
        }

        public Dictionary<string, ILookupValue> GetDictionary
        {
            get { return this.ToDictionary(f => f.Code, f => (ILookupValue)f); }
        }
    }
}
