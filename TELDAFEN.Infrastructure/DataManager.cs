using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;

namespace TELDAFEN.Infrastructure
{
    /// <summary>
    /// Class to handle all data access.
    /// wraps all access to MSSQL DB using Ado.Net.
    /// </summary>
    public class DataManager
    {
        private SqlConnection mConn;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="connStr">Connection string</param>
        public DataManager(String connStr)
        {
            mConn = new SqlConnection(connStr);
        }

        /// <summary>
        /// Opens the connection to the DB. 
        /// </summary>
        public void Open()
        {            
            mConn.Open();
        }

        /// <summary>
        /// Closes the connection to the DB. 
        /// </summary>
        public void Close()
        {
            mConn.Close();
        }

        /// <summary>
        /// Executes the query on the DB
        /// </summary>
        /// <param name="query">Query to execute</param>
        public void Execute(String query)
        {
            SqlCommand comm = new SqlCommand();
            
            comm.Connection = mConn;
            comm.CommandText = query;
            comm.ExecuteNonQuery();
        }

        /// <summary>
        /// Executes the query on the DB and returns the specific value
        /// (e.g. Count of rows)
        /// </summary>
        /// <param name="query">Query to execute</param>
        /// <returns>The value (can be null)</returns>
        public Object ExecuteScalar(String query)
        { 
            SqlCommand comm = new SqlCommand();

            comm.Connection = mConn;
            comm.CommandText = query;
            return comm.ExecuteScalar();        
        }
        
        /// <summary>
        /// Get the command object of SQL Stored Procedure
        /// </summary>
        /// <param name="spName">The SP name to execute</param>
        /// <returns>The Sql Command object</returns>
        public SqlCommand GetSqlCommandForSP(String spName)
        {
            SqlCommand comm = new SqlCommand();

            comm.Connection = mConn;
            comm.CommandType = CommandType.StoredProcedure;
            comm.CommandText = spName;
            return comm;        
        }
        
        /// <summary>
        /// Get the command object for a query
        /// </summary>
        /// <param name="query">The query</param>
        /// <returns>the object</returns>
        public SqlCommand GetSqlCommandForQuery(String query)
        {
            SqlCommand comm = new SqlCommand();

            comm.Connection = mConn;
            comm.CommandType = CommandType.Text;
            comm.CommandText = query;
            return comm;        
        }

        /// <summary>
        /// Get the data reader to loop over the results of the query
        /// </summary>
        /// <param name="query">The Query</param>
        /// <returns>The reader object</returns>
        public SqlDataReader GetReader(String query)
        {
            SqlCommand comm = new SqlCommand();

            comm.Connection = mConn;
            comm.CommandText = query;
            return comm.ExecuteReader();
        }

        /// <summary>
        /// Get a dataset from the query
        /// </summary>
        /// <param name="query">The Query</param>
        /// <returns>The dataset object</returns>
        public DataSet GetDataSet(String query)
        {
            try
            {
                SqlDataAdapter da = new SqlDataAdapter(query, mConn);
                DataSet ds = new DataSet();
                da.Fill(ds);

                return ds;
            }
            catch (Exception ex)
            {                
                Debug.WriteLine(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Gets the value of GUI screen control from the global controls DB (tbl_Controls)
        /// </summary>
        /// <param name="controlID">the control ID</param>
        /// <returns>The value string (empty string if not found)</returns>
        public String GetControlValue(String controlID)
        {
            SqlCommand comm = GetSqlCommandForQuery("SELECT ControlValue FROM tbl_Controls WHERE ControlID=@ControlID");
            comm.Parameters.AddWithValue("@ControlID", (Object)controlID ?? DBNull.Value);
            Object id = comm.ExecuteScalar();
            if ((id != null) && (id != DBNull.Value))
            {
                return id.ToString();
            }
            return "";
        }

        /// <summary>
        /// Checks if the user has a specific permission.
        /// </summary>        
        /// <param name="UserID">User ID</param>
        /// <param name="permissionID">Permission ID</param>
        /// <returns>True if the user is granted with this permission, False otherwise</returns>
        public Boolean IsPermitted(String UserID, int permissionID)
        {
            String query = " SELECT Record_ID FROM tbl_PermissionsGranted WHERE User_ID=@UserID" +
                                " AND  Permission_ID=@PermissionID AND Type=1";
            SqlCommand comm = GetSqlCommandForQuery(query);
            comm.Parameters.AddWithValue("@UserID", (Object)UserID ?? DBNull.Value);
            comm.Parameters.AddWithValue("@PermissionID", permissionID);
            Object id = comm.ExecuteScalar();
            if ((id != null) && (id != DBNull.Value))
            {
                return true;
            }
            return false;
        }
          
    }
}
