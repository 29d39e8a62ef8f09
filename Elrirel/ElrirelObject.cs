/*
 * Base for objects that are read from and written to SQL Server through stored procedures named by
 * each subclass. FetchData runs the retrieve procedure with RequestParameters and passes the one
 * row it returns to LoadData. Save runs the save procedure with SaveParameters only when IsValid
 * and IsDirty are both true.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Elrirel
{
    [Serializable]
    public abstract class ElrirelObjectClassBase
    {
        public abstract string ConnectionName { get; }
        protected abstract string RetrieveStoredProcedure { get; }
        protected abstract string SaveStoredProcedure { get; }

        protected virtual SqlParameter[] RequestParameters { get; set; }

        public abstract void LoadData(DataRow dr);
        protected abstract SqlParameter[] SaveParameters();

        protected virtual void FetchData()
        {
            DataTable dt = Common.FetchDataTable(ConnectionName, RetrieveStoredProcedure, RequestParameters);

            // Exactly one row is accepted, so zero or several matching rows throw instead of
            // loading partial data.
            if (dt.Rows.Count == 1)
            {
                LoadData(dt.Rows[0]);
            }
            else
            {
                throw new Exception("FetchData retured " + dt.Rows.Count + " rows where 1 row was expected.");
            }
        }

        public void Save()
        {
            if (IsValid && IsDirty)
            {
                using (SqlConnection cn = Common.TryCreateAndOpenConnection(ConnectionName))
                {
                    int newId = (int)Common.StoredProcedure(cn, SaveStoredProcedure, CallType.ExecuteScalar, SaveParameters(), false);

                    // An Id of -1 marks an object that has never been saved, so only a new object
                    // takes the value the procedure returns, and a saved object keeps its Id.
                    if (Id == -1)
                    {
                        Id = newId;
                    }
                }

                // The flag is cleared only after the save call returns, so an exception leaves the
                // object dirty and a later Save tries again.
                IsDirty = false;
            }
        }

        protected bool IsDirty { get; set; } = false;
        protected virtual bool IsValid { get; } = true;
        protected virtual int Id { get; set; } = -1;
    }
}
