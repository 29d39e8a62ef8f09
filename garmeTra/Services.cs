/*
 * Lists the service entries returned by dbo.prcGetServices over the master connection, and uses
 * that list to probe a web service and to look up service URLs by name.
 */
using System;
using System.Data;
using System.Net;
using obdaZa;

namespace garmeTra {
    public class Services : GenericServiceList<ServiceInfo>
    {
        /// <summary>
        /// Only the getter is overridden, so assigning ConnectionString stores into the base
        /// property, but reads always return the master connection string.
        /// </summary>
        public override String ConnectionString
        {
            get { return Elrirel.Common.MasterConnectionString;}
        }

        public override System.Data.SqlClient.SqlParameter[] RetrieveSqlParameters()
        {
            return null;
        }

        public override String RetrieveStoredProcedure
        {
            get { return "dbo.prcGetServices"; }
        }

        public override System.Data.SqlClient.SqlParameter[] SaveSqlParameters(System.Data.DataTable dt)
        {
            throw new NotImplementedException();
        }

        public override String SaveStoredProcedure
        {
            get { throw new NotImplementedException(); }
        }

        public override void AddDataTableColumns(DataTable dt)
        {
            throw new NotImplementedException();
        }

        public bool TestWebService(string serviceUrl, WebProxy webProxy)
        {
            // Clearing first makes Count reflect only this call, since fetching appends; a null
            // response or an empty array returns false.
            Clear();
            FetchDataFromWebService(serviceUrl, null, webProxy);
            return Count > 0;
        }

        public string GetServiceUrl(string serviceName)
        {
            ServiceInfo service =
                Find(f => f.ServiceName == serviceName);
            // Find returns the first entry whose name matches exactly; when there is no match, the
            // method returns an empty string.
            return service == null ? "" : service.ServiceUrl;
        }

        public static bool ServiceIsActive(string serviceName) {
            // The scalar result is cast to bool, so a null or non-boolean result throws.
            return (bool)Elrirel.Common.StoredProcedure(new System.Data.SqlClient.SqlConnection(Elrirel.Common.MasterConnectionString), "prcServiceIsActive", Elrirel.CallType.Scalar, new[] { new System.Data.SqlClient.SqlParameter("@serviceName", serviceName) }, false);

        }
    }
}
