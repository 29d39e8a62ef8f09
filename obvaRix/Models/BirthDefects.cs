/*
 * Supplies its GenericServiceList base with the procedure names, the save parameter and the column
 * layout used to read and write birth defect rows.
 */
namespace obvaRix.Models
{
    using System.Data;
    using System.Data.SqlClient;

    using garmeTra;

    public class BirthDefects : GenericServiceList<BirthDefect>
    {
        public override SqlParameter[] RetrieveSqlParameters()
        {
            // No parameters are supplied to the retrieve procedure.
            return null;
        }

        public override SqlParameter[] SaveSqlParameters(DataTable dt)
        {
            return new[]
                   {
                       new SqlParameter("@BirthDefects", dt)
                   };
        }

        public override string RetrieveStoredProcedure => "dbo.prcGetBirthDefects";

        public override string SaveStoredProcedure => "dbo.prcSaveBirthDefects";

        /// <summary>
        /// Columns added by name alone are string-typed, so every value goes into the table as
        /// text, including the years and the DescriptionRequired flag.
        /// </summary>
        public override void AddDataTableColumns(DataTable dt)
        {
            dt.Columns.Add("Category");
            dt.Columns.Add("Code");
            dt.Columns.Add("Description");
            dt.Columns.Add("StartYear");
            dt.Columns.Add("EndYear");
            dt.Columns.Add("DescriptionRequired");
        }
    }
}
