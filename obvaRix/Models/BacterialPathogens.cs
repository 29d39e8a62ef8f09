/*
 * Binds the bacterial pathogen list, built from Infection items, to its get and update stored
 * procedures. Saving sends all rows in one @Infections table-valued parameter, and retrieval needs
 * no parameters.
 */
using System.Data;
using System.Data.SqlClient;
using garmeTra;
using quaraRia;

namespace obvaRix.Models
{
    public class BacterialPathogens : GenericServiceList<Infection>
    {
        public override SqlParameter[] RetrieveSqlParameters()
        {
            return null;
        }
        public override SqlParameter[] SaveSqlParameters(DataTable dt)
        {
            return new[] {
                                new SqlParameter("@Infections", dt)
                          };
        }
        public override string RetrieveStoredProcedure
        {
            get { return "dbo.prcGetBacterialPathogens"; }
        }
        public override string SaveStoredProcedure
        {
            get { return "dbo.prcUpdateBacterialPathogens"; }
        }
        /// <summary>
        /// Shares its column layout and parameter name with CongenitalInfections; only the
        /// procedures differ. Columns are positional, so this order has to match the table type.
        /// </summary>
        public override void AddDataTableColumns(DataTable dt)
        {
            dt.Columns.Add("Code");
            dt.Columns.Add("Description");
            dt.Columns.Add("StartYear");
            dt.Columns.Add("EndYear");
            dt.Columns.Add("SortOrder");
        }
    }
}
