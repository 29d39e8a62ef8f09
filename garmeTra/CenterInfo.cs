/*
 * Describes a center: contact details, PHI switches and a list of certifications that CertValid
 * checks for a given birth year. LoadData fills only the basic columns. The PHI flags, DbGuid,
 * E5Center, LocalInstall, MaxElrirelId and Certs must be set separately before PhiEnabled or
 * CertValid give meaningful results.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using Elrirel;

namespace garmeTra {
    public class CenterInfo : ICode
    {
        [Required, Key]
        public int CenterId { get; set; }
        public string CenterName { get; set; }
        public string AccountManager { get; set; }
        public string AccountManagerPhone { get; set; }
        public string AccountManagerEmail { get; set; }

        [Required]
        public long? BlindId { get; set; }

        [Required]
        [IgnoreDataMember]
        public bool PhiEnabled {
            // PHI counts as enabled only when both the center flag and the Elrirel flag are true.
            // For example, true and false give false.
            get { return CenterPhiEnabled && ElrirelPhiEnabled; }
        }

        [Required]
        [IgnoreDataMember]
        public bool CenterPhiEnabled { get; set; }

        [Required]
        public bool ElrirelPhiEnabled { get; set; }

        [Required]
        public string DbGuid { get; set; }
        public bool E5Center { get; set; }
        public bool Active { get; set; }
	    public bool LocalInstall { get; set; }
        public int MaxElrirelId { get; set; }

        public List<Certification> Certs { get; set; }

        /// <summary>
        /// Counts the certificates of the requested type whose inclusive year range covers byear. A
        /// null list or no match gives false, and exactly one gives true.
        /// </summary>
        public bool CertValid(CertificationType type, int byear)
        {
            if (Certs == null)
                return false;
            switch (Certs.Count(f => f.Type == type && f.IsValidFor(byear)))
            {
                case 0:
                    return false;
                case 1:
                    return true;
                default:
                    // Two or more overlapping certificates of the same type for one year are
                    // treated as inconsistent data and raise an exception rather than a yes.
                    throw new System.Exception("Multiple Valid " + type + " Certs for BYEAR: " + byear);
            }
        }

        public void ParseXml(System.Xml.Linq.XElement xElement, System.Xml.Linq.XNamespace ns)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Virtual, so a subclass can read more columns while keeping the base mapping.
        /// </summary>
        public virtual void LoadData(IDataRecord dr)
        {
            CenterId = (int) Elrirel.Common.Nz(dr["CenterID"],0);
            CenterName= (string) Elrirel.Common.Nz(dr["CenterName"],"");
            AccountManager = (string)Elrirel.Common.Nz(dr["AccountManager"],"");
            AccountManagerPhone = (string)Elrirel.Common.Nz(dr["AMPhone"],"");
            AccountManagerEmail = (string)Elrirel.Common.Nz(dr["AMEmail"],"");
            // The int cast means the BlindID column must hold an int, and so must the fallback.
            // The value then widens to long? on assignment.
            BlindId = (int)Elrirel.Common.Nz(dr["BlindID"],0);
            Active =(bool) Elrirel.Common.Nz(dr["Active"],false);
        }

        public virtual object[] DataRow()
        {
            return new object[] { CenterId, CenterName, AccountManager, AccountManagerPhone, AccountManagerEmail, BlindId, Active };
        }
    }
}
