/*
 * Runs SQL Server queries against a stored connection string. TestConn opens and disposes a
 * connection to report whether it opened. ExecuteDataSet uses BuildCommand to prepare a command,
 * then fills and returns a DataSet through an adapter. SqlConnSting must be set before either
 * call; DataBase is stored but not read here.
 */
using System;
using System.Data.SqlClient;
using System.Data;


namespace AccessDataBase
{
    public class Access
    {
        private string sqlConnSting;

        public string SqlConnSting
        {
            get { return sqlConnSting; }
            set { sqlConnSting = value; }
        }
        private string dataBase;

        public string DataBase
        {
            get { return dataBase; }
            set { dataBase = value; }
        }

        public bool TestConn() 
        {
            bool isConnected = false;
            SqlConnection  sqlConnection = new SqlConnection ();
            try
            {
                sqlConnection.ConnectionString = SqlConnSting;
                sqlConnection.Open();
                if (sqlConnection.State == System.Data.ConnectionState.Open) isConnected = true;
                else isConnected = false;
            }
            catch 
            {
                // Any exception while opening, such as a null or malformed connection string or an
                // unreachable server, returns false instead of propagating.
                isConnected = false;
            }
            finally
            {
                sqlConnection.Dispose();
            }
            return isConnected;
        }
        /// <summary>
        /// Opens the connection if closed and picks the command type from the text: "GetUsers" has
        /// no space, so it runs as a stored procedure, while "SELECT * FROM T" runs as plain SQL.
        /// </summary>
        private void BuildCommand(SqlConnection conn, SqlCommand cmd, string cmdText, SqlParameter[] prams)
        {
            conn.ConnectionString = sqlConnSting;
            if (conn.State == ConnectionState.Closed) conn.Open();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.StoredProcedure;
            if (cmdText.IndexOf(" ") != -1)
            {
                cmd.CommandType = CommandType.Text;
            }
            cmd.CommandText = cmdText;
            if (prams != null)
            {
                foreach (SqlParameter pram in prams)
                {
                    cmd.Parameters.Add(pram);
                }
            }
        }
        public DataSet ExecuteDataSet(string cmdText)
        {
            // The null array reaches BuildCommand, which then adds no parameters.
            return ExecuteDataSet(cmdText, (SqlParameter[])null);
        }
        public DataSet ExecuteDataSet(string cmdText, params SqlParameter[] prams)
        {
            using (SqlConnection conn = new SqlConnection())
            {
                SqlCommand command = new SqlCommand();
                BuildCommand(conn, command, cmdText, prams);
                SqlDataAdapter sda = new SqlDataAdapter(command);
                DataSet ds = new DataSet();
                sda.Fill(ds);
                // Detaches the parameters so the same SqlParameter objects can be added to another
                // command without an exception.
                command.Parameters.Clear();
                return ds;
            }
        }  
    }
}
