/*
 * Data-access helpers for SQL Server. A connection is looked up by name in the app's config, and
 * when no entry has that name the argument itself is used as the connection string.
 * StoredProcedure then runs a named procedure and, according to CallType, gives back a reader, a
 * scalar, a row count, a DataTable or a DataSet. FetchDataTable and the params overload both go
 * through the five-argument StoredProcedure with closeConnection true. Common also keeps one JSON
 * serializer with no length limit and null-coalescing helpers.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace Elrirel
{
    public enum CallType
    {
        ExecuteReader,
        ExecuteScalar,
        ExecuteNonQuery,
        ExecuteDataTable,
        ExecuteDataSet,
        /// <summary>
        /// These aliases share the values above, so StoredProcedure treats Fill exactly like
        /// ExecuteDataTable (3). A switch cannot label both names, and ToString of such a value may
        /// give either name.
        /// </summary>
        CommandQuery = ExecuteReader,
        Scalar = ExecuteScalar,
        NonQuery = ExecuteNonQuery,
        Fill = ExecuteDataTable
    }

    public enum CertificationType
    {
        None = 0,
        NoCert = None,
        RSV34 = 1,
        RSV5 = 2,
        EXTERNAL = 3,
        ExportOnly = 4
    }

    public static class Constants
    {
        public const string ConfigDbGuid = "DBGuid";
    }

    /// <summary>
    /// Shared helpers: null handling, connections from the app's config and stored procedure calls.
    /// </summary>
    public static class Common
    {
        private static JavaScriptSerializer _serializer;

        public static JavaScriptSerializer Serializer
        {
            // Built on first read with MaxJsonLength at Int32.MaxValue, so large JSON is not
            // rejected; every later read returns that same instance.
            get { return _serializer ?? (_serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }); }
        }

        public static string MasterConnectionString
        {
            get { return LookupConnectionString("MasterConnectionString"); }
        }

        public static object Nz(object value, object ifNull)
        {
            // Both null and DBNull.Value count as missing: Nz(DBNull.Value, 0) gives 0, and Nz(5,
            // 0) gives 5.
            return value == null || value == DBNull.Value ? ifNull : value;
        }

        public static bool In<T>(T value, params T[] list)
        {
            // Uses default equality: In(3, 1, 2, 3) is true, and with no arguments after value it
            // is false.
            return list.Contains(value);
        }

        public static string ApplicationVersion()
        {
            // With no entry assembly, as under some hosts, the assembly of the method calling this
            // one supplies the version.
            return (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).GetName().Version.ToString();
        }

        /// <summary>
        /// The connection string of that name in the app's config, else null.
        /// </summary>
        public static string LookupConnectionString(string name)
        {
            return ConfigurationManager.ConnectionStrings[name]?.ConnectionString;
        }

        /// <summary>
        /// A connection, not opened, from a connection string or the name of one in the app's config.
        /// </summary>
        public static SqlConnection TryCreateConnection(string nameOrConnectionString)
        {
            // Any argument not found as a name is used as the connection string itself, so a
            // misspelled name surfaces as a connection string error.
            return new SqlConnection(LookupConnectionString(nameOrConnectionString) ?? nameOrConnectionString);
        }

        public static SqlConnection TryCreateAndOpenConnection(string nameOrConnectionString)
        {
            var cn = TryCreateConnection(nameOrConnectionString);
            cn.Open();
            return cn;
        }

        public static DataTable FetchDataTable(string connectionName, string procedure, SqlParameter[] parameters)
        {
            // The connection is made here and closed by StoredProcedure once the table is filled;
            // parameters may be null.
            return (DataTable)StoredProcedure(TryCreateConnection(connectionName), procedure, CallType.ExecuteDataTable, parameters, true);
        }

        public static object StoredProcedure(SqlConnection cn, string name, CallType callType, params SqlParameter[] parameters)
        {
            // This overload always closes the connection: after the call, or for a reader, when
            // the reader is closed.
            return StoredProcedure(cn, name, callType, parameters, true);
        }

        /// <summary>
        /// Runs a stored procedure, opening the connection when it is closed. A reader keeps the connection open
        /// until it is closed (and closes it then when closeConnection); every other call closes it after when closeConnection.
        /// </summary>
        public static object StoredProcedure(SqlConnection cn, string name, CallType callType, SqlParameter[] parameters, bool closeConnection)
        {
            var cmd = new SqlCommand(name, cn) { CommandType = CommandType.StoredProcedure };
            if (parameters != null)
            {
                // A SqlParameter belongs to one command's collection at a time, so reusing the
                // same parameter objects in a second call throws ArgumentException.
                cmd.Parameters.AddRange(parameters);
            }
            if (cn.State != ConnectionState.Open)
            {
                // An open connection is reused, so a caller can run several procedures on one
                // connection by passing closeConnection false.
                cn.Open();
            }
            if (callType == CallType.ExecuteReader)
            {
                // Returned before the try, so the finally cannot close the connection under a
                // reader that has not been read yet.
                return cmd.ExecuteReader(closeConnection ? CommandBehavior.CloseConnection : CommandBehavior.Default);
            }
            try
            {
                switch (callType)
                {
                    case CallType.ExecuteScalar:
                        return cmd.ExecuteScalar();
                    case CallType.ExecuteNonQuery:
                        return cmd.ExecuteNonQuery();
                    case CallType.ExecuteDataTable:
                        var dt = new DataTable();
                        // Fill leaves an already open connection open, so closing it rests on the
                        // finally.
                        new SqlDataAdapter(cmd).Fill(dt);
                        return dt;
                    default:
                        var ds = new DataSet();
                        new SqlDataAdapter(cmd).Fill(ds);
                        return ds;
                }
            }
            finally
            {
                // Runs even when the command throws; with closeConnection false, the connection
                // stays open for the caller.
                if (closeConnection)
                {
                    cn.Close();
                }
            }
        }
    }
}
