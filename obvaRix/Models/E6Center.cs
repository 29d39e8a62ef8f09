/*
 * Models the local center: it loads center settings and certifications through two procedures,
 * writes changes back through several update procedures, and derives encrypted center and record
 * tokens from its license key. Every constructor first reads the database GUID from application
 * configuration. The int constructor then fills the rest from the database, while the long
 * constructor takes the values as arguments and builds a license key. Tokens are created on first
 * read and then cached, so LicenseKey, CenterId and DbGuid must be final before either token is
 * read. Each save opens its own connection, and most report success by comparing the procedure's
 * result with an expected count.
 */
namespace obvaRix.Models
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using Elrirel;
    using garmeTra;

    public class E6Center : CenterInfo
    {
        /// <summary>
        /// Used for MRN masking, also known as starting 2 digits
        /// </summary>
        public string MrnMask { get; set; }

        /// <summary>
        /// Vision Detection Enabled
        /// </summary>
        public bool VdetEnabled { get; set; }

        /// <summary>
        /// Max ID of ALL infants on E6, or central LocalMaxInfantId
        /// </summary>
        public int LocalMaxId => _localMaxInfantId > MaxElrirelId ? _localMaxInfantId : MaxElrirelId;

        public string ActiveDirectoryAdminGroup { get; set; }

        public string ActiveDirectoryUserGroup { get; set; }

        /// <summary>
        /// Must be set before CenterToken or RecordToken is first read, because both read its
        /// ParsedKey.
        /// </summary>
        public EnicqLicenseKey LicenseKey { get; set; }

        /// <summary>
        /// Config value to set all newly created infants and infant updates as locally "inactive".
        /// Inactive infants wll not be loaded or be submitted to ELRIREL.
        /// </summary>
        public bool IsLocallyInactive { get; set; }

        /// <summary>
        /// Config property when no E-MDS submissions should be made from the selected Center.
        /// </summary>
        public bool SubmissionInactive { get; set; }

        /// <summary>
        /// Once built, the token caches are never rebuilt, even if the values they encode change
        /// later.
        /// </summary>
        private CenterAuthToken _centerToken;
        private RecordAuthToken _recordToken;
        /// <summary>
        /// Filled from the LocalMaxId column; LocalMaxId exposes the larger of this and
        /// MaxElrirelId, so 120 and 95 give 120.
        /// </summary>
        private int _localMaxInfantId;

        public CenterAuthToken CenterToken
        {
            get
            {
                // Built from ParsedKey, the decoded key text, not from the encoded Key.
                return _centerToken ?? (_centerToken =
                new CenterAuthToken(LicenseKey.ParsedKey, CenterId, DbGuid));
            }
        }

        public RecordAuthToken RecordToken
        {
            get
            {
                // The record token also encodes CenterPhiEnabled, so it keeps that flag as it
                // stood on first read.
                return _recordToken ?? (_recordToken =
                    new RecordAuthToken(LicenseKey.ParsedKey, CenterId, DbGuid, CenterPhiEnabled));
            }
        }

        /// <summary>
        /// Use to validate tokens on current center. "Thick" model needed
        /// </summary>
        public E6Center()
        {
            // Null when the setting is absent; a failed configuration load throws out of every
            // constructor, since they all chain here.
            DbGuid = ApplicationConfiguration.GetAppSetting(Constants.ConfigDbGuid)?.Value;
        }

        public E6Center(int centerId)
            : this()
        {
            // If no center row exists, the object keeps only the configured DbGuid and default
            // values.
            CollectCenterInfo(centerId);
        }

        public E6Center(int centerId, string centerName, string accountManager, string accountManagerPhone,
                        string accountManagerEmail, long? blindId, bool active, string dbGuid, string edsKey)
            : this()
        {
            CenterId = centerId;
            CenterName = centerName;
            AccountManager = accountManager;
            AccountManagerPhone = accountManagerPhone;
            AccountManagerEmail = accountManagerEmail;
            BlindId = blindId;
            Active = active;
            // Replaces the GUID that this() read from configuration, so the argument wins.
            DbGuid = dbGuid;

            // Assign new license key.
            if (string.IsNullOrEmpty(edsKey)) edsKey = "nokey";
            // Null or empty keys become "nokey", so LicenseKey is never null after this
            // constructor; for center 42 the stored Key is the Base64 of "42|nokey".
            LicenseKey = new EnicqLicenseKey(edsKey, CenterId);
        }

        /// <summary>
        /// A centerId of -1 means reload the center already held in CenterId; includeInactive is
        /// passed only to the first procedure.
        /// </summary>
        public void CollectCenterInfo(int centerId = -1, bool includeInactive = false)
        {
            using (var conn = Common.TryCreateConnection(EnicqCommon.ConnectionString))
            {
                using (var dr = (SqlDataReader)Common.StoredProcedure(conn, "prcGetCenterInfo",
                                                                      CallType.ExecuteReader,
                                                                      new[]
                                                                      {
                                                                          new SqlParameter("@centerId",
                                                                                           centerId == -1
                                                                                               ? CenterId
                                                                                               : centerId),
                                                                          new SqlParameter("@includeInactive",
                                                                                           includeInactive)
                                                                      }))
                {
                    // With no center row the method returns before the certification query runs,
                    // leaving every field as it was.
                    if (!dr.HasRows) return;

                    // If several rows come back, each is loaded in turn and the values of the last
                    // one remain.
                    while (dr.Read())
                    {
                        LoadData(dr);
                    }

                    // The reader is closed before the second procedure runs on the same
                    // connection, because a SqlConnection without multiple active result sets
                    // allows only one open reader at a time.
                    dr.Close();

                    using (var dr1 = (SqlDataReader)Common.StoredProcedure(conn, "prcGetCenterCertifications",
                                                                      CallType.ExecuteReader,
                                                                      new[]
                                                                      {
                                                                          new SqlParameter("@centerId",
                                                                                           centerId == -1
                                                                                               ? CenterId
                                                                                               : centerId)
                                                                      }))
                    {
                        // With no certification rows, Certs keeps its previous value and does not
                        // become an empty list.
                        if (!dr1.HasRows) return;
                        Certs = new List<Certification>();
                        while (dr1.Read())
                        {
                            var cert = new Certification();
                            cert.LoadData(dr1);
                            Certs.Add(cert);
                        }
                    }
                }
            }
        }

        public override void LoadData(IDataRecord dr)
        {
            // The base fields load first; the columns below are the ones specific to this model.
            base.LoadData(dr);
            VdetEnabled = (bool)Common.Nz(dr["VDETEnabled"], false);
            MrnMask = (string)Common.Nz(dr["MRNMask"], "");
            ActiveDirectoryAdminGroup = (string)Common.Nz(dr["ADAdminGroup"], "");
            ActiveDirectoryUserGroup = (string)Common.Nz(dr["ADUserGroup"], "");
            CenterPhiEnabled = (bool)Common.Nz(dr["PhiEnabled"], false);

            // An empty LicenseKey column leaves the current LicenseKey untouched, so a key that a
            // constructor assigned survives the load.
            var key = (string)Common.Nz(dr["LicenseKey"], "");
            if (!string.IsNullOrEmpty(key))
            {
                // A key that fails to decode still yields an object, with ParsedKey null and
                // CenterId 0, because the one-argument constructor swallows parse errors.
                LicenseKey = new EnicqLicenseKey(key);
            }

            IsLocallyInactive = (bool)Common.Nz(dr["LocallyInactive"], false);
            SubmissionInactive = (bool)Common.Nz(dr["SubmissionInactive"], false);

            _localMaxInfantId = (int)Common.Nz(dr["LocalMaxId"], 0);
        }

        public override object[] DataRow()
        {
            // The base values come first and these eight follow in a fixed order; reordering them
            // changes the row layout that any consumer of DataRow reads. The license key
            // contributes its encoded Key, or null when no key is set.
            var p1 = base.DataRow();
            var p2 = new object[] {
                                      VdetEnabled,
                                      MrnMask,
                                      ActiveDirectoryAdminGroup,
                                      ActiveDirectoryUserGroup,
                                      LicenseKey?.Key,
                                      MaxElrirelId,
                                      IsLocallyInactive,
                                      SubmissionInactive
                                  };

            return p1.Concat(p2).ToArray();
        }

        public bool SaveServiceData()
        {
            var result = false;

            try
            {
                // Certifications go to the procedure as a table parameter with one row per Certs
                // entry; when Certs is null the table is sent with no rows.
                var dt = new DataTable();
                dt.Columns.Add("TypeID");
                dt.Columns.Add("StartYear");
                dt.Columns.Add("EndYear");
                if (Certs != null)
                    foreach (var cert in Certs)
                    {
                        var dr = dt.NewRow();
                        // The certification type is stored as its integer enum value.
                        dr["TypeID"] = (int)cert.Type;
                        dr["StartYear"] = cert.StartYear;
                        dr["EndYear"] = cert.EndYear;
                        dt.Rows.Add(dr);
                    }

                // Success means the procedure reported exactly one affected row; any other count
                // returns false without raising an error.
                if (
                    (int)
                    Common.StoredProcedure(Common.TryCreateConnection(EnicqCommon.ConnectionString),
                                           "prcUpdateCenterInfoFromService", CallType.ExecuteNonQuery,
                                           new[]
                                           {
                                               new SqlParameter("@CenterId", CenterId),
                                               new SqlParameter("@CenterName", CenterName),
                                               new SqlParameter("@AccountManager", Common.Nz(AccountManager, "")),
                                               new SqlParameter("@AMPhone", Common.Nz(AccountManagerPhone, "")),
                                               new SqlParameter("@AMEmail", Common.Nz(AccountManagerEmail, "")),
                                               new SqlParameter("@BlindId", Common.Nz(BlindId, 0)),
                                               new SqlParameter("@MaxElrirelId", Common.Nz(MaxElrirelId, 0)),
                                               new SqlParameter("@Active", Common.Nz(Active, 1)),
                                               new SqlParameter("@Certs", dt),
                                               new SqlParameter("@LocallyInactive", Common.Nz(IsLocallyInactive, false))
                                           }
                        ) == 1)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        public bool SaveActiveDirectoryGroupData()
        {
            var result = false;

            try
            {
                // Returns true only when exactly one row is reported as updated.
                if ((int)Common.StoredProcedure(Common.TryCreateConnection(EnicqCommon.ConnectionString),
                                                "prcUpdateCenterActiveDirectoryGroups", CallType.ExecuteNonQuery,
                                                new[]
                                                {
                                                    new SqlParameter("@CenterId", CenterId),
                                                    new SqlParameter("@ADAdminGroup", ActiveDirectoryAdminGroup),
                                                    new SqlParameter("@ADUserGroup", ActiveDirectoryUserGroup)
                                                }) == 1)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        public bool SavePhiSubmission()
        {
            var result = false;

            try
            {
                // This save, like SaveSubmissionInactive, counts -1 as success where the other
                // saves look for 1, so a result of 1 returns false here.
                if ((int)Common.StoredProcedure(Common.TryCreateConnection(EnicqCommon.ConnectionString),
                                                "prcUpdateCenterPhiEnabled", CallType.ExecuteNonQuery,
                                                new[]
                                                {
                                                    new SqlParameter("@CenterId", CenterId),
                                                    new SqlParameter("@PhiEnabled", CenterPhiEnabled)
                                                }) == -1)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        public bool SaveSubmissionInactive()
        {
            var result = false;

            try
            {
                // As in SavePhiSubmission, only a result of -1 returns true.
                if ((int)Common.StoredProcedure(Common.TryCreateConnection(EnicqCommon.ConnectionString),
                                                "prcUpdateCenterSubmissionInactive", CallType.ExecuteNonQuery,
                                                new[]
                                                {
                                                    new SqlParameter("@CenterId", CenterId),
                                                    new SqlParameter("@SubmissionInactive", SubmissionInactive)
                                                }) == -1)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        public void SetAllInfantsToUpdated()
        {
            try
            {
                // The procedure's result is discarded, so only an exception signals failure.
                Common.StoredProcedure(Common.TryCreateConnection(EnicqCommon.ConnectionString),
                                       "prcSetInfantDataUpdatedByCenter", CallType.ExecuteNonQuery,
                                       new[]
                                       {
                                           new SqlParameter("@CenterId", CenterId)
                                       });
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
