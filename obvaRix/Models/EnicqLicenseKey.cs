/*
 * Converts between a stored license key and its parts, where the key is the Base64 text of
 * "centerId|parsedKey". One constructor decodes a stored key, another encodes one from its parts,
 * and Save writes the key for its center.
 */
namespace obvaRix.Models
{
    using System;
    using System.Data.SqlClient;
    using System.Text;

    using Elrirel;

    public class EnicqLicenseKey
    {
        public string ParsedKey { get; set; }
        public int CenterId { get; set; }
        public string Key { get; set; }

        public EnicqLicenseKey(string currentKey)
        {
            // Null or empty input leaves every property at its default.
            if (string.IsNullOrEmpty(currentKey)) return;

            // Any decode or parse failure is swallowed, leaving whatever was assigned before the
            // failure and Key still null.
            try
            {
                // Dashes are removed before decoding, so "NDJ8-YWJj" decodes the same as
                // "NDJ8YWJj", giving center 42 and parsed key "abc".
                var cleanBase64 = currentKey.Replace("-", "");

                var encoding = Encoding.UTF8;
                var decoded = Convert.FromBase64String(cleanBase64);
                var clearTextDecodedString = encoding.GetString(decoded);
                var decodedValues = clearTextDecodedString.Split('|');

                CenterId = int.Parse(decodedValues[0]); // one decoded value
                ParsedKey = decodedValues[1]; // second decoded value
                Key = currentKey;
            }
            catch (Exception)
            {
                // Ignored
            }
        }

        public EnicqLicenseKey()
        {
        }

        public EnicqLicenseKey(string parsedKey, int centerId)
        {
            if (string.IsNullOrEmpty(parsedKey)) return;

            var encoding = Encoding.ASCII;
            // Both parts are trimmed, so center 42 with parsed key " abc " encodes "42|abc",
            // stored as "NDJ8YWJj".
            var clearTextEncodedString = centerId.ToString().Trim() + "|" + parsedKey.Trim();
            var encodedBase64 = Convert.ToBase64String(encoding.GetBytes(clearTextEncodedString));
            Key = encodedBase64;
            CenterId = centerId;
            ParsedKey = parsedKey;
        }

        public bool Save(string connectionString)
        {
            var result = false;

            try
            {
                // Nothing is written unless the center id is positive and a parsed key exists;
                // after that, success means exactly one affected row.
                if (CenterId > 0 && !string.IsNullOrEmpty(ParsedKey))
                {
                    if ((int)Common.StoredProcedure(new SqlConnection(connectionString), "prcSaveLicenseKey",
                                                    CallType.ExecuteNonQuery,
                                                    new[]
                                                    {
                                                        new SqlParameter("@CenterId", CenterId),
                                                        new SqlParameter("@LicenseKey", Key)
                                                    }) == 1)
                    {
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }
    }
}
