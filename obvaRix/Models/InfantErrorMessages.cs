/*
 * Supplies its GenericServiceList base with the procedures, the @InfantErrorMessages table
 * parameter and the three columns used for infant error message rows.
 */
namespace obvaRix.Models
{
    using System.Data;
    using System.Data.SqlClient;

    using garmeTra;

    public class InfantErrorMessages : GenericServiceList<InfantErrorMessage>
    {
        public override SqlParameter[] RetrieveSqlParameters()
        {
            return null;
        }

        public override SqlParameter[] SaveSqlParameters(DataTable dt)
        {
            return new[]
                   {
                       new SqlParameter("@InfantErrorMessages", dt)
                   };
        }

        public override string RetrieveStoredProcedure => "dbo.prcGetInfantErrorMessages";

        public override string SaveStoredProcedure => "dbo.prcUpdateInfantErrorMessage";

        /// <summary>
        /// The columns are string-typed because no type is given, and their order sets the layout
        /// of the table.
        /// </summary>
        public override void AddDataTableColumns(DataTable dt)
        {
            dt.Columns.Add("ErrorNumber");
            dt.Columns.Add("ErrorMessage");
            dt.Columns.Add("Type");
        }
    }
}
