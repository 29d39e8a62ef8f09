/*
 * Carries a login, an encrypted password and a center identifier for a user request. The
 * two-argument constructor encrypts a plaintext password itself and asks the database for the
 * center identifier. GetDecryptedPassword later looks up the passphrase for that center and
 * decrypts with it.
 */
using System.Data.SqlClient;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;
using System;
using obvaRix;
using obvaRix.Models;

namespace Elrirel.Security.Models {
    [Serializable]
    [DataContract]
    public class UserRequest {
        [Required]
        [DataMember]
        public string Login { get; set; }

        [Required]
        [DataMember]
        public string EncryptedPassword { get; set; }

        [Required]
        [DataMember]
        public int CenterId { get; set; }

        /// <summary>
        /// Not a data member, so it is not serialized; GetDecryptedPassword fills it in.
        /// </summary>
        public string DbGuid { get; set; }


        public UserRequest() {}

        public UserRequest(string login, string plaintextPassword) {
            Login = login;
            EncryptedPassword = EnicqEncryptor.EncryptString(EnicqCommon.LocalDbGuid, plaintextPassword);
            CenterId = (int)Common.StoredProcedure(Common.TryCreateConnection(EnicqCommon.ConnectionString), "prcGetUserServicePassphraseIdentifier", CallType.ExecuteScalar, null, false);
        }

        public UserRequest(string login, string encryptedPassword, int centerId) {
            Login = login;
            EncryptedPassword = encryptedPassword;
            CenterId = centerId;
        }

        /// <summary>
        /// Stores the looked-up passphrase in DbGuid as a side effect; when that value is null or
        /// empty, it is returned in place of a password.
        /// </summary>
        public virtual string GetDecryptedPassword() {
            DbGuid = (string)Common.StoredProcedure(Common.TryCreateConnection(Common.LookupConnectionString("SecurityConnection")), "prcGetUserServicePassphrase", CallType.ExecuteScalar,
                new SqlParameter[] {
                    new SqlParameter("@CenterId", CenterId),
                }, false);

            if (!string.IsNullOrEmpty(DbGuid))
                return EnicqEncryptor.DecryptString(DbGuid, EncryptedPassword);
            return DbGuid;
        }
    }
}
