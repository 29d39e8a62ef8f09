/*
 * Gives its GenericServiceList base the procedures, the @Countries table parameter and the two
 * columns used to read and save country rows.
 */
namespace obvaRix.Models
{
    using System.Data;
    using System.Data.SqlClient;

    using garmeTra;

    public class Countries : GenericServiceList<Country>
    {
        public override SqlParameter[] RetrieveSqlParameters()
        {
            return null;
        }

        public override SqlParameter[] SaveSqlParameters(DataTable dt)
        {
            return new[]
            {
                new SqlParameter("@Countries", dt)
            };
        }

        public override string RetrieveStoredProcedure => "dbo.prcGetCountries";

        public override string SaveStoredProcedure => "dbo.prcSaveCountries";

        /// <summary>
        /// Code and Name are added without a type, so both hold strings.
        /// </summary>
        public override void AddDataTableColumns(DataTable dt)
        {
            dt.Columns.Add("Code");
            dt.Columns.Add("Name");
        }
    }
}
