using System;
using System.Data.SqlClient;

namespace SlimDbFunc
{
    /// <summary>
    /// Reads single values from SQL Server. Each call opens and closes the connection it is given.
    /// A query that fails gives "" or 0, so the save that follows fails and is counted by the caller.
    /// </summary>
    public class ClassDB
    {
        public string GetOneFieldByCondition(SqlConnection conn, string Table, string Field, string Condition)
        {
            object retVal = GetScalar(conn, "Select " + Field + " From " + Table + " Where " + Condition);

            return (retVal == null || retVal == DBNull.Value) ? "" : retVal.ToString();
        }

        /// <summary>
        /// Where is the whole clause, "Where ..." included. Gives 0 when no row matches.
        /// </summary>
        public int GetLastFieldNumByWhere(SqlConnection conn, string Table, string Field, string Where)
        {
            int retVal = 0;

            int.TryParse(Convert.ToString(GetScalar(conn, "Select Max(" + Field + ") From " + Table + " " + Where)), out retVal);
            return retVal;
        }

        private object GetScalar(SqlConnection conn, string Sql)
        {
            try
            {
                conn.Open();
                using (SqlCommand Cmd = new SqlCommand(Sql, conn))
                {
                    return Cmd.ExecuteScalar();
                }
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                conn.Close();
            }
        }
    }
}
