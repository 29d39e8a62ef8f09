/*
 * Supplies its GenericServiceList base with the procedures, the @SurgeryCodes table parameter and
 * the seven columns used to read and save surgery code rows.
 */
namespace obvaRix.Models
{
    using System.Data;
    using System.Data.SqlClient;

    using garmeTra;

    public class SurgeryCodes : GenericServiceList<Surgery>
    {
        public override SqlParameter[] RetrieveSqlParameters()
        {
            return null;
        }

        public override SqlParameter[] SaveSqlParameters(DataTable dt)
        {
            return new[]
            {
                new SqlParameter("@SurgeryCodes", dt)
            };
        }

        public override string RetrieveStoredProcedure => "dbo.prcGetSurgeryCodes";

        public override string SaveStoredProcedure => "dbo.prcSaveSurgeryCodes";

        /// <summary>
        /// The columns match the birth defect layout with Order added after Category; all seven are
        /// untyped and hold strings.
        /// </summary>
        public override void AddDataTableColumns(DataTable dt)
        {
            dt.Columns.Add("Category");
            dt.Columns.Add("Order");
            dt.Columns.Add("Code");
            dt.Columns.Add("Description");
            dt.Columns.Add("StartYear");
            dt.Columns.Add("EndYear");
            dt.Columns.Add("DescriptionRequired");
        }
    }
}
