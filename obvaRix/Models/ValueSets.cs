/*
 * Maps a list of FieldSetValue items to stored procedures. Retrieval passes no parameters. Saving
 * sends a DataTable as the @FieldSets parameter, which ADO.NET treats as a table-valued parameter.
 */
using System.Data;
using System.Data.SqlClient;
using garmeTra;

namespace obvaRix.Models
{
    public class ValueSets : GenericServiceList<FieldSetValue>
    {
        public override SqlParameter[] RetrieveSqlParameters()
        {
            return null;
        }

        public override SqlParameter[] SaveSqlParameters(DataTable dt)
        {
            return new[]
            {
                new SqlParameter("@FieldSets", dt)
            };
        }

        public override string RetrieveStoredProcedure
        {
            get { return "dbo.prcGetFieldSets"; }
        }

        public override string SaveStoredProcedure
        {
            get { return "dbo.prcUpdateFieldSets"; }
        }

        public override void AddDataTableColumns(DataTable dt)
        {
            dt.Columns.Add("SetID");
            dt.Columns.Add("Value");
            dt.Columns.Add("Description");
            dt.Columns.Add("SortOrder");
            dt.Columns.Add("LastUpdatedBy");
            dt.Columns.Add("Active");
        }
    }
}
