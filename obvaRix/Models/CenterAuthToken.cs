/*
 * Carries a center id and a database GUID as one string encrypted with a license key: one
 * constructor builds the token from the values, and the other takes an existing token and decrypts
 * it back into ParsedCenterId and ParsedDbGuid.
 */
namespace obvaRix.Models
{
    using System;

    [Serializable]
    public class CenterAuthToken
    {
        public string Token { get; set; }
        public int ParsedCenterId { get; set; }
        public string ParsedDbGuid { get; set; }

        public CenterAuthToken(string licenseKey, string token)
        {
            Token = token;
            ParseToken(licenseKey);
        }

        public CenterAuthToken(string licenseKey, int centerId, string dbGuid)
        {
            // For center 42 and GUID "g1" the clear text is "42|g1"; on this path the Parsed
            // properties stay unset.
            var combinedToken = centerId + "|" + dbGuid;
            Token = EnicqEncryptor.EncryptString(licenseKey, combinedToken);
        }

        public void ParseToken(string licenseKey)
        {
            var decryptedValues = EnicqEncryptor.DecryptString(licenseKey, Token);
            var splitValues = decryptedValues.Split('|');
            // Throws if the decrypted text has no '|' or if its first part is not a number.
            ParsedCenterId = int.Parse(splitValues[0]);
            ParsedDbGuid = splitValues[1];
        }
    }
}
