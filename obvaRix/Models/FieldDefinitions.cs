/*
 * Describes the field definition list to its GenericServiceList base: the procedures that read and
 * update it, the table parameter that carries changes, and the twenty-one columns that make up one
 * definition row.
 */
namespace obvaRix.Models
{
    using System.Data;
    using System.Data.SqlClient;

    using garmeTra;

    public class FieldDefinitions : GenericServiceList<FieldDefinition>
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
                       new SqlParameter("@FieldDefinitions", dt)
                   };
        }

        public override string RetrieveStoredProcedure => "dbo.prcGetFieldDefinitions";

        public override string SaveStoredProcedure => "dbo.prcUpdateFieldDefinitions";

        /// <summary>
        /// Every column is added without a type and so holds strings, including dates, numbers and
        /// flags such as Created, DisplayOrder and PHIField. A DataTable sent as a table-valued
        /// parameter is matched to the SQL table type by column position, so this order matters.
        /// </summary>
        public override void AddDataTableColumns(DataTable dt)
        {
            dt.Columns.Add("FieldName");
            dt.Columns.Add("Created");
            dt.Columns.Add("Updated");
            dt.Columns.Add("DisplayName");
            dt.Columns.Add("Description");
            dt.Columns.Add("DataType");
            dt.Columns.Add("ControID");
            dt.Columns.Add("SetID");
            dt.Columns.Add("StartYear");
            dt.Columns.Add("EndYear");
            dt.Columns.Add("BusinessRules");
            dt.Columns.Add("InteractionRules");
            dt.Columns.Add("CalculationRules");
            dt.Columns.Add("ExternalSource");
            dt.Columns.Add("Destination");
            dt.Columns.Add("DisplayOrder");
            dt.Columns.Add("HelpLink");
            dt.Columns.Add("PHIField");
            dt.Columns.Add("MinimumDataField");
            dt.Columns.Add("CertType");
            dt.Columns.Add("ToolTip");
        }
    }
}
