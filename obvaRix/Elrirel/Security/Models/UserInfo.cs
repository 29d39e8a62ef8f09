/*
 * Describes a user for serialization: identity, name, active and admin flags, an authentication
 * state and a hashtable of admin pairs. Every serialized property is marked required, and UserId
 * is the key.
 */
using System;
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Elrirel.Security.Models {
    [Serializable]
    [DataContract]
    public class UserInfo {
        [DataMember]
        [Required]
        [Key]
        public int UserId { get; set; }

        [DataMember]
        [Required]
        public bool  Active { get; set; }

        [DataMember]
        [Required]
        public string Login { get; set; }

        [DataMember]
        [Required]
        public string FirstName { get; set; }

        [DataMember]
        [Required]
        public string LastName { get; set; }

        [DataMember]
        [Required]
        public Hashtable E6centerAdminPairs { get; set; }

        [DataMember]
        [Required]
        public AuthenticationState Authentication { get; set; }


        [DataMember]
        [Required]
        public bool Admin { get; set; }

        /// <summary>
        /// Leaves all properties at their defaults: flags false, UserId zero and references null.
        /// </summary>
        public UserInfo(){}

        /// <summary>
        /// Active ends up as the active argument, because the later assignment replaces the earlier
        /// true; Admin always starts false and must be set separately.
        /// </summary>
        public UserInfo(int userId, string login, string firstName, string lastName, AuthenticationState authState, bool active, Hashtable AdminPairs) {
            UserId = userId;
            Active = true;
            Login = login;
            FirstName = firstName;
            LastName = lastName;
            Authentication = authState;
            Active = active;
            Admin = false;
            E6centerAdminPairs = AdminPairs;
        }
    }
}
