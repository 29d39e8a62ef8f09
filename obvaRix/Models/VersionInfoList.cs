/*
 * Reads version information through a parameterless stored procedure. No save parameters, save
 * procedure name or columns are defined here.
 */
using System.Data;
using System.Data.SqlClient;
using garmeTra;

namespace obvaRix.Models
{
    public class VersionInfoList : GenericServiceList<VersionInfo>
    {
        /// <summary>
        /// Looks up the connection string by the ConnectionStringCenter name each time the property
        /// is read.
        /// </summary>
        public override string ConnectionString
        {
            get { return Elrirel.Common.LookupConnectionString("ConnectionStringCenter"); }
        }

        public override SqlParameter[] RetrieveSqlParameters()
        {
            return null;
        }

        public override SqlParameter[] SaveSqlParameters(DataTable dt)
        {
            return null;
        }

        public override string RetrieveStoredProcedure
        {
            get { return "dbo.prcGetVersionInfo"; }
        }

        public override string SaveStoredProcedure => "";

        public override void AddDataTableColumns(DataTable dt)
        {
        }
    }
}
