/*
 * Supplies its GenericServiceList base with the procedures, the @States table parameter and the
 * four columns used to read and save state rows.
 */
namespace obvaRix.Models
{
    using System.Data;
    using System.Data.SqlClient;

    using garmeTra;

    public class States : GenericServiceList<State>
    {
        public override SqlParameter[] RetrieveSqlParameters()
        {
            return null;
        }

        public override SqlParameter[] SaveSqlParameters(DataTable dt)
        {
            return new[]
            {
                new SqlParameter("@States", dt)
            };
        }

        public override string RetrieveStoredProcedure => "dbo.prcGetStates";

        public override string SaveStoredProcedure => "dbo.prcSaveStates";

        /// <summary>
        /// CountryID is added untyped like the other columns, so the id is carried in the table as
        /// text.
        /// </summary>
        public override void AddDataTableColumns(DataTable dt)
        {
            dt.Columns.Add("Code");
            dt.Columns.Add("State");
            dt.Columns.Add("StateAbbreviation");
            dt.Columns.Add("CountryID");
        }
    }
}
