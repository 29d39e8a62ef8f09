/*
 * Reads the centers from the database into E6Center objects. It makes one stored procedure call
 * and lets each center fill itself from its data record.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Elrirel;
using obvaRix;
using obvaRix.Models;

namespace E6Validator.Model
{
    public static class Centers
    {

        /// <summary>
        ///     Populates a List of centers from the database
        /// </summary>
        public static List<E6Center> CollectCenters()
        {
            var cn = Common.TryCreateConnection(EnicqCommon.ConnectionString);
            var retList = new List<E6Center>();
            SqlParameter[] parms = { new SqlParameter("@centerId", -1) };
            using (var centerList = (SqlDataReader)Common.StoredProcedure(cn, "prcGetCenterInfo", CallType.ExecuteReader, parms))
            {
                // When the reader has no rows the loop is skipped and an empty list is returned,
                // not null.
                if (centerList.HasRows)
                {
                    foreach (IDataRecord centerData in centerList)
                    {
                        E6Center center = new E6Center();
                        // Each record is handed to LoadData while the reader is positioned on it,
                        // so the center must copy what it needs before the next iteration moves
                        // the reader.
                        center.LoadData(centerData);
                        retList.Add(center);
                    }
                }
            }
            return retList;
        }

    }

}
