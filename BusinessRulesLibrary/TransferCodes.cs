/*
 * A lookup list of transfer entries, read from "center" nodes or a stored procedure, and keyed by
 * code.
 */
using System.Collections.Generic;
using System.Linq;
using garmeTra;

namespace BusinessRulesLibrary
{
    public class TransferCodes : GenericLookupList<Transfer>
    {
        public override string XmlNodeName => "center";

        public override string RetrieveStoredProcedure => "prcGetTransferCodes";

        public Dictionary<string, ILookupValue> GetDictionary
        {
            get
            {
                // Builds a new dictionary on every access, and a repeated Code makes ToDictionary
                // throw.
                return this.ToDictionary(f => f.Code, f => (ILookupValue)f);
            }
        }
    }
}
