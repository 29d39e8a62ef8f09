/*
 * Reads a center's service record and all its certifications with one procedure call that returns
 * two result sets, using a connection named by a fixed setting. FetchDataFromDatabase requires
 * exactly one center row in the first set, loads it through LoadData, then rebuilds Certs from the
 * second set. Members marked ScriptIgnore are left out when the object is serialized with
 * JavaScriptSerializer.
 */
namespace obvaRix.Models
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Web.Script.Serialization;
    using Elrirel;
    using garmeTra;

    public class ElrirelCenter : CenterInfo, IDatabaseInteractions
    {
        [ScriptIgnore]
        public string ConnectionString
        {
            // The getter always returns the same fixed name, and the setter discards any value
            // assigned to it.
            get { return "ConnectionStringELRIREL"; }
            set { }
        }

        public SqlParameter[] RetrieveSqlParameters()
        {
            // Only the center id is sent, so CenterId must be set before FetchDataFromDatabase
            // runs.
            var p = new SqlParameter[]
            {
                new SqlParameter("@CenterID", CenterId)
            };
            return p;
        }

        public SqlParameter[] SaveSqlParameters(DataTable dt)
        {
            throw new NotImplementedException();
        }

        [ScriptIgnore]
        public string RetrieveStoredProcedure => "dbo.prcGetCenterServiceInfo";

        [ScriptIgnore]
        public string EdsKey { get; set; }

        [ScriptIgnore]
        public int PhiStartYear { get; set; }

        [ScriptIgnore]
        public string SaveStoredProcedure => throw new NotImplementedException();

        public void AddDataTableColumns(DataTable dt)
        {
            throw new NotImplementedException();
        }

        public void SaveToDatabase()
        {
            throw new NotImplementedException();
        }

        public void FetchDataFromWebService(string serviceUrl, string jsonData = null,
                                            System.Net.WebProxy webProxy = null)
        {
            throw new NotImplementedException();
        }

        public void FetchDataFromDatabase()
        {
            try
            {
                using (var conn = Common.TryCreateAndOpenConnection(ConnectionString))
                {
                    var ds = (DataSet)Common.StoredProcedure(conn, RetrieveStoredProcedure,
                                                             CallType.ExecuteDataSet,
                                                             RetrieveSqlParameters());
                    var dt = ds.Tables[0];
                    // Zero rows or more than one row raise an exception before any certifications
                    // are read.
                    if (dt.Rows.Count == 1)
                    {
                        LoadData(new DataRowAdapter(dt.Rows[0]));
                    }
                    else
                    {
                        throw new NotImplementedException("There should only be 1 record in this table!");
                    }

                    // Load Certifications, all types
                    Certs = new List<Certification>();
                    // Certs is replaced, never merged, and stays empty when the second result set
                    // has no rows; a missing second set throws.
                    dt = ds.Tables[1];
                    foreach (DataRow r in dt.Rows)
                    {
                        var c = new Certification();
                        c.LoadData(new DataRowAdapter(r));
                        Certs.Add(c);
                    }
                }
            }
            catch (SqlException ex)
            {
                // Only a SqlException is wrapped with context; other failures, including the
                // row-count check, pass up unchanged.
                throw new Exception("Retrieve from Database SQL Exception", ex);
            }
        }

        public override void LoadData(IDataRecord dr)
        {
            // The shared fields load first; the service-specific columns below are read after
            // them.
            base.LoadData(dr);
            DbGuid      = (string)Common.Nz(dr["DbGuid"], "");
            EdsKey      = (string)Common.Nz(dr["EdsKey"], "");
            LocalInstall = (bool)Common.Nz(dr["LocalInstall"], false);
            MaxElrirelId    = (int)Common.Nz(dr["MaxElrirelId"], 0);
            ElrirelPhiEnabled = (bool)Common.Nz(dr["PhiEnabled"], false);
            E5Center    = (bool)Common.Nz(dr["E5Center"], false);

            PhiStartYear = (int)Common.Nz(dr["PHIStartYear"], 0);
        }
    }
}
