/*
 * Binds application error message records to their stored procedures. Saving sends every fetched
 * row as one table-valued parameter named @ApplicationErrorMessages with the seven columns below,
 * and retrieval takes no parameters.
 */
using System.Data;
using System.Data.SqlClient;
using garmeTra;
using quaraRia;

namespace obvaRix.Models
{
    public class ApplicationErrorMessages : GenericServiceList<ApplicationErrorMessage>
    {
        public override SqlParameter[] RetrieveSqlParameters()
        {
            return null;
        }
        public override SqlParameter[] SaveSqlParameters(DataTable dt)
        {
            return new[] {
                                new SqlParameter("@ApplicationErrorMessages", dt)
                          };
        }
        public override string RetrieveStoredProcedure
        {
            get { return "dbo.prcGetApplicationErrorMessages"; }
        }
        public override string SaveStoredProcedure
        {
            get { return "dbo.prcUpdateApplicationErrorMessages"; }
        }
        /// <summary>
        /// Table-valued parameter columns are matched by position, so this order has to line up
        /// with the table type behind the save procedure.
        /// </summary>
        public override void AddDataTableColumns(DataTable dt)
        {
            dt.Columns.Add("ErrorCode");
            dt.Columns.Add("SqlErrorCode");
            dt.Columns.Add("FriendlyMessage");
            dt.Columns.Add("Subroutine");
            dt.Columns.Add("Application");
            dt.Columns.Add("Severity");
            dt.Columns.Add("Active");
        }
    }
}
