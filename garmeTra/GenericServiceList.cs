/*
 * Provides a list base that fills itself from a JSON web service or from a stored procedure, and
 * saves its items by packing them into a DataTable handed to the save procedure's parameters.
 * Subclasses supply the procedure names, parameters and table columns, and each item type T
 * converts itself through ICode.LoadData and DataRow. Both fetch methods append to the existing
 * items, so callers clear the list first when they want a fresh set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Data.SqlClient;
using obdaZa;
using quaraRia;
using garmeTra.Connectors;

namespace garmeTra {
    public abstract class GenericServiceList<T> : List<T>, IDatabaseInteractions where T : ICode, new() {
        /// <summary>
        /// Because the field is static in a generic class, there is one connector per closed type
        /// T, created on first use and shared by every list of that T.
        /// </summary>
        private static ElrirelConnector _elrirelConnector;
        public abstract SqlParameter[] RetrieveSqlParameters();
        public abstract SqlParameter[] SaveSqlParameters(DataTable dt);

        private static ElrirelConnector ElrirelConnector {
            get { return _elrirelConnector ?? (_elrirelConnector = new ElrirelConnector()); }
        }

        private string _restfulReturnMessage;
        public string ResponseMessage { get { return _restfulReturnMessage; } }
        private HttpStatusCode _responseCode;
        public HttpStatusCode ResponseCode { get { return _responseCode; } }

        public abstract String RetrieveStoredProcedure { get; }
        public abstract String SaveStoredProcedure { get; }
        public virtual String ConnectionString { get; set; }

        public abstract void AddDataTableColumns(DataTable dt);

        public void SaveToDatabase() {
            DataTable dt = new DataTable();
            // Columns are added before any rows, and their order must match each item's DataRow
            // array, since rows are added by position.
            AddDataTableColumns(dt);
            foreach (T code in this) {
                dt.Rows.Add(code.DataRow());
            }
            try {
                Elrirel.Common.StoredProcedure(Elrirel.Common.TryCreateConnection(ConnectionString), SaveStoredProcedure, Elrirel.CallType.NonQuery, SaveSqlParameters(dt), false);
            }
            catch (SqlException ex) {

                ElrirelEvent.RecordEvent(this.GetType().ToString(), EventType.CompilerErrors, "Save to Database SQL Exception - " + ex, "");
                // Using throw; keeps the original stack trace after the event is recorded, and
                // non-SQL exceptions pass through without being recorded.
                throw;
            }
        }

        public void FetchDataFromWebService(string serviceUrl, string jsonData = null, WebProxy webProxy = null) {
            HttpWebResponse response = ElrirelConnector.MakeRequest(serviceUrl, jsonData, webProxy);
            // The message is copied right after the call, before another request on the shared
            // connector can overwrite it, and it is captured even when the response is null.
            _restfulReturnMessage = ElrirelConnector.ReturnMessage;
            if (response != null) {
                string jsonResults = RestfulInterface.StreamToString(response.GetResponseStream());
                // The whole body is deserialized as a JSON array of T. A null result adds nothing,
                // but the status code is still recorded; on a null response ResponseCode keeps its
                // earlier value.
                List<T> listData = Elrirel.Common.Serializer.Deserialize<List<T>>(jsonResults);
                if (listData != null) {
                    AddRange(listData);
                }
                _responseCode = response.StatusCode;
            }
        }

        public void FetchDataFromDatabase() {
            try {
                using (var connection = Elrirel.Common.TryCreateConnection(ConnectionString)) {

                    // Each record builds a fresh T through the new() constraint and fills it with
                    // LoadData.
                    foreach (IDataRecord dr in (SqlDataReader)Elrirel.Common.StoredProcedure(connection, RetrieveStoredProcedure, Elrirel.CallType.CommandQuery, RetrieveSqlParameters(), false)) {

                        T tableObject = new T();
                        tableObject.LoadData(dr);
                        Add(tableObject);
                    }
                }
            }
            catch (System.Exception exception) {
                // Every failure, including one thrown inside LoadData, is wrapped in a new
                // Exception whose prefix shows whether it was a SqlException, and the original is
                // kept as InnerException.
                throw new Exception((exception is SqlException ? "Retrieve from Database SQL Exception - " : "Attempt to collect Service data failed with the following exception: ") +
                    exception.Message, exception);
            }
        }
    }
    /// <summary>
    /// LoadData fills an item from one record, and DataRow returns its values in the order of the
    /// save columns.
    /// </summary>
    public interface ICode {
        void ParseXml(System.Xml.Linq.XElement xElement, System.Xml.Linq.XNamespace ns);

        void LoadData(IDataRecord dr);
        object[] DataRow();
    }

    public interface IDatabaseInteractions {
        String ConnectionString { get; set; }
        SqlParameter[] RetrieveSqlParameters();
        SqlParameter[] SaveSqlParameters(DataTable dt);
        String RetrieveStoredProcedure { get; }
        String SaveStoredProcedure { get; }
        void AddDataTableColumns(DataTable dt);
        void SaveToDatabase();

        void FetchDataFromWebService(string serviceUrl, string jsonData = null, WebProxy webProxy = null);
    }

    public interface ILookupValue : ICode {
        string Code { get; set; }
        int StartYear { get; set; }
        int EndYear { get; set; }
        bool DescriptionRequired { get; set; }
        int Category { get; set; }
        int Order { get; set; }
        string Name { get; set; }
    }
}
