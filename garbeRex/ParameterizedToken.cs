/*
 * Builds query-string-style text from Parameters and encodes it to bytes with EncodingType.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace garbeRex
{
    public class ParameterizedToken
    {
        public Dictionary<string, string> Parameters { get; set; }
        public Encoding EncodingType { get; set; }

        public override string ToString()
        {
            // Pairs are joined without escaping, so {a:1, b:2} gives "a=1&b=2". TrimEnd also
            // strips any '&' that ends the last value.
            return Parameters.Aggregate("", (current, kvp) => current + kvp.Key + "=" + kvp.Value + "&").TrimEnd('&');
        }

        public byte[] ToByteArray()
        {
            return EncodingType.GetBytes(ToString());
        }
    }
}
