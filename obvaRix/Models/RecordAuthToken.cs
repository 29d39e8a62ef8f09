/*
 * Works like CenterAuthToken with a third part, the local PHI flag. A token built from values sets
 * the Parsed properties directly, while one built from an existing token fills them by decrypting
 * it with the license key.
 */
namespace obvaRix.Models
{
    public class RecordAuthToken
    {
        public string Token { get; set; }
        public int ParsedCenterId { get; set; }
        public string ParsedDbGuid { get; set; }
        public bool ParsedLocalPhiFlag { get; set; }

        public RecordAuthToken(string licenseKey, string token)
        {
            Token = token;
            ParseToken(licenseKey);
        }

        public RecordAuthToken(string licenseKey, int centerId, string dbGuid, bool localPhiEnabled)
        {
            ParsedCenterId = centerId;
            ParsedDbGuid = dbGuid;
            ParsedLocalPhiFlag = localPhiEnabled;

            // Center 42, GUID "g1" and PHI enabled give the clear text "42|g1|1" before
            // encryption.
            var combinedToken = centerId
                                + "|"
                                + dbGuid
                                + "|"
                                + (localPhiEnabled ? "1" : "0");

            Token = EnicqEncryptor.EncryptString(licenseKey, combinedToken);
        }

        public void ParseToken(string licenseKey)
        {
            var decryptedValues = EnicqEncryptor.DecryptString(licenseKey, Token);
            var splitValues = decryptedValues.Split('|');
            ParsedCenterId = int.Parse(splitValues[0]);
            ParsedDbGuid = splitValues[1];
            // Any third part other than "1" reads as false, and a token with fewer than three
            // parts throws.
            ParsedLocalPhiFlag = splitValues[2] == "1";
        }
    }
}
