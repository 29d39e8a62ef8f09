/*
 * Loads a list of events through the same stored procedure used for single fetches, filtered by
 * id, application and start time. Each row becomes an ElrirelEvent that starts with its dirty flag
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Elrirel;

namespace obdaZa {
    /// <summary>
    /// Holds a collection of Events, pulled from the database by list.
    /// </summary>
    public class ElrirelEvents : List<ElrirelEvent> {
        /// <summary>
        /// Private, so lists are built only through GetEvents.
        /// </summary>
        private ElrirelEvents() {
            
        }
        
        public static ElrirelEvents GetEvents(int elrirelEventId = -1, string application = "", DateTime startDateTime = new DateTime()) {
            ElrirelEvents list = new ElrirelEvents();
            list.FetchData(elrirelEventId, application, startDateTime);
            return list;
        }
      
        private void FetchData(int elrirelEventId = -1, string application = "", DateTime startDateTime = new DateTime()) {
            
            // An unset startDateTime (the default DateTime, year 1) is sent as
            // SqlDateTime.MinValue, because SQL Server datetime cannot hold dates before 1753.
            try {
                // create a connection
                using (SqlConnection conn = new SqlConnection(ElrirelEvent.ConnectionString)) {
                    // fetch the data
                    using (DataTable dt = (DataTable) Common.StoredProcedure(conn, "prcGetobdaZa", CallType.Fill,
                        new SqlParameter("@elrirelEventID", elrirelEventId),
                        new SqlParameter("@application", application),
                        new SqlParameter("@startDateTime", startDateTime == new DateTime() ? (DateTime)System.Data.SqlTypes.SqlDateTime.MinValue : startDateTime))) {
                        // add all of the events pulled from the database to the list
                        foreach (DataRow dr in dt.Rows) {
                            // If any row fails to load, the whole list fails, and the wrapped
                            // exception's message includes the inner exception's text.
                            Add(ElrirelEvent.GetElrirelEvent(dr));
                        }
                    }
                }
            } catch (Exception e) {throw new Exception("Load of Elrirel Events Failed: " + e);}}}}
