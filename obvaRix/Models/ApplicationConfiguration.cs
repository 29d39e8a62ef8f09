/*
 * Keeps one process-wide, lazily loaded cache of configuration rows read through prcGetAppConfig
 * and answers lookups by key name. Setting ConnectionString discards the cache, the private
 * AppConfigs property loads it on first use, and GetAppSetting searches it. All state is static,
 * so every caller shares the same list.
 */
namespace obvaRix.Models
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using Elrirel;

    public static class ApplicationConfiguration
    {
        private static string _connectionString;
        private static List<EnicqAppConfig> _enicqAppConfigs;

        public static string ConnectionString
        {
            get
            {
                return _connectionString;
            }
            set
            {
                _connectionString = value;
                // Clearing the cache here makes the next read reload from the new database instead
                // of serving rows read from the old one.
                _enicqAppConfigs = null;
            }
        }

        private static IEnumerable<EnicqAppConfig> AppConfigs
        {
            get
            {
                // An empty list also counts as not loaded, so a table with no rows is queried
                // again on every access; with no connection string nothing loads and null is
                // returned.
                if (_enicqAppConfigs == null || _enicqAppConfigs.Count == 0)
                {
                    if (!string.IsNullOrEmpty(ConnectionString))
                        LoadApplicationConfiguration();
                }

                return _enicqAppConfigs;
            }
        }

        private static void LoadApplicationConfiguration()
        {
            _enicqAppConfigs = new List<EnicqAppConfig>();

            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    using (var dt = (DataTable)Common.StoredProcedure(conn, "prcGetAppConfig",
                                                                      CallType.ExecuteDataTable,
                                                                      new[]
                                                                      {
                                                                          new SqlParameter("@appConfigId", -1)
                                                                      }))
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            _enicqAppConfigs.Add(EnicqAppConfig.SetAppConfig(row));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Resetting to null before rethrowing keeps a half-filled list from being served,
                // and the next access tries the load again.
                _enicqAppConfigs = null;
                throw;
            }
        }

        public static EnicqAppConfig GetAppSetting(string keyName, bool forceReload = false)
        {
            if (forceReload) _enicqAppConfigs = null;

            // The key comparison ignores case, so "DbGuid" finds a row named "DBGUID";
            // SingleOrDefault returns null when nothing matches and throws if two rows match.
            return AppConfigs?.SingleOrDefault(f => f.KeyName.ToLower().Equals(keyName.ToLower()));
        }
    }
}
