/*
 * Carries the login and database identifier needed to request a password reset; both are required
 * and serialized as data members.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Elrirel.Security.Models {
    [Serializable]
    [DataContract]
    public class ResetPasswordRequest {
        /// <summary>
        /// Takes the login before the database identifier.
        /// </summary>
        public ResetPasswordRequest(string login, string dbGuid) {
            DbGuid = dbGuid;
            Login = login;
        }

        [Required]
        [DataMember]
        public string DbGuid { get; set; }

        [Required]
        [DataMember]
        public string Login { get; set; }
    }
}
