/*
 * Describes field relationship rows to its GenericServiceList base: the read and update
 * procedures, the @FieldRelationships table parameter and six columns.
 */
namespace obvaRix.Models
{
    using System.Data;
    using System.Data.SqlClient;

    using garmeTra;

    public class FieldRelationships : GenericServiceList<FieldRelationship>
    {
        public override SqlParameter[] RetrieveSqlParameters()
        {
            return null;
        }

        public override SqlParameter[] SaveSqlParameters(DataTable dt)
        {
            return new[]
                   {
                       new SqlParameter("@FieldRelationships", dt)
                   };
        }

        public override string RetrieveStoredProcedure => "dbo.prcGetFieldRelationships";

        public override string SaveStoredProcedure => "dbo.prcUpdateFieldRelationships";

        /// <summary>
        /// Each row names a parent and a child field by id and by name and adds a Row and a Column;
        /// all six are untyped, so they hold strings.
        /// </summary>
        public override void AddDataTableColumns(DataTable dt)
        {
            dt.Columns.Add("ParentFieldID");
            dt.Columns.Add("ChildFieldID");
            dt.Columns.Add("ParentFieldName");
            dt.Columns.Add("ChildFieldName");
            dt.Columns.Add("Row");
            dt.Columns.Add("Column");
        }
    }
}
