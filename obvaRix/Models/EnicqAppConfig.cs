/*
 * Represents one key and value configuration row: SetAppConfig builds an instance from a DataRow,
 * Save inserts or updates it, and Delete removes it by id. AppConfigId and Updated can be set only
 * from inside the class, by LoadData or Save.
 */
namespace obvaRix.Models
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using Elrirel;

    /// <summary>
    /// Application configuration model used to populate configurable E-MDS items in the database:
    /// - Key file validation obfuscation keys
    /// - Default URLs and credentials
    /// - Other application-specific or highly sensitive data
    /// </summary>
    public class EnicqAppConfig
    {
        public int? AppConfigId { get; private set; }
        public DateTime? Updated { get; private set; }
        public string KeyName { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// This is the only public way to build an instance from a row, because LoadData is
        /// protected.
        /// </summary>
        public static EnicqAppConfig SetAppConfig(DataRow row)
        {
            var config = new EnicqAppConfig();
            config.LoadData(row);
            return config;
        }

        public void Delete(string connectionString)
        {
            // An instance that was never saved or loaded sends a null AppConfigId here.
            Common.StoredProcedure(new SqlConnection(connectionString), "prcDeleteAppConfig",
                                   CallType.ExecuteNonQuery,
                                   new[]
                                   {
                                       new SqlParameter("@appConfigId", AppConfigId)
                                   });
        }

        public void Save(string connectionString)
        {
            // A null id marks a new record, and -1 is sent in its place.
            if (AppConfigId == null) AppConfigId = -1;

            var param = new[]
                        {
                            new SqlParameter("@AppConfigId", AppConfigId),
                            new SqlParameter("@KeyName", KeyName),
                            new SqlParameter("@Value", Value)
                        };

            var result = (int)Common.StoredProcedure(new SqlConnection(connectionString), "prcSaveAppConfig",
                                                     CallType.ExecuteNonQuery, param);

            // For a new record, the integer the procedure call returns becomes AppConfigId, so a
            // second Save sends that id instead of -1.
            if (AppConfigId == -1)
            {
                AppConfigId = result;
            }
        }

        protected void LoadData(DataRow dr)
        {
            // The casts require AppConfigId to be an int, KeyName and Value strings and Updated a
            // DateTime in the row; any other type throws InvalidCastException.
            AppConfigId = (int)Common.Nz(dr["AppConfigId"], -1);
            KeyName = (string)Common.Nz(dr["KeyName"], "");
            Value = (string)Common.Nz(dr["Value"], "");
            Updated = (DateTime)Common.Nz(dr["Updated"], DateTime.Now);
        }
    }
}
