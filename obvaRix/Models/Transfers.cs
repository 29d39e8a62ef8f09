/*
 * Supplies its GenericServiceList base with the procedures, the table parameter and the eight
 * columns used to read and save transfer code rows.
 */
namespace obvaRix.Models
{
    using System.Data;
    using System.Data.SqlClient;

    using garmeTra;

    public class Transfers : GenericServiceList<Transfer>
    {
        public override SqlParameter[] RetrieveSqlParameters()
        {
            return null;
        }

        public override SqlParameter[] SaveSqlParameters(DataTable dt)
        {
            // The table parameter is named @TransferCode, singular, and not after the class.
            return new[]
            {
                new SqlParameter("@TransferCode", dt)
            };
        }

        public override string RetrieveStoredProcedure => "dbo.prcGetTransferCodes";

        public override string SaveStoredProcedure => "dbo.prcSaveTransferCodes";

        /// <summary>
        /// CountryID, StateID and the years are added untyped like the other columns, so they hold
        /// strings.
        /// </summary>
        public override void AddDataTableColumns(DataTable dt)
        {
            dt.Columns.Add("TransferCode");
            dt.Columns.Add("CenterName");
            dt.Columns.Add("CountryID");
            dt.Columns.Add("StateID");
            dt.Columns.Add("City");
            dt.Columns.Add("StartYear");
            dt.Columns.Add("EndYear");
            dt.Columns.Add("SortOrder");
        }
    }
}
