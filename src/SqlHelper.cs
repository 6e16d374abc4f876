/*
 * Wraps SQL Server access through System.Data.SqlClient. Two static methods sign in to the default
 * local instance with a SQL login to look up or create a database by name. The instance methods
 * run scalar queries, non-queries, table fills and multi-statement transactions, either against
 * the connection string stored in _connectString or against one passed to each call. Failures are
 * handled in three ways: the scalar, non-query and database methods show a MessageBox and rethrow,
 * GetDataTable returns null, and ExcuteTransaction returns false. CheckTableExists and
 * GetTableNameList both go through GetDataTable(string), so the stored connection string must be
 * set before either is called.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace SDK.TALTANO.Common
{
    public class SqlHelper
    {
        /// <summary>
        /// Connection string used by every overload that takes no connectString argument, and by
        /// CheckTableExists and GetTableNameList; it stays null after the parameterless constructor
        /// until ConnectString is assigned.
        /// </summary>
        private string _connectString;
        /// <summary>
        /// With no connection string, ExecuteScalar(string) and ExecuteNonQuery(string) return -1
        /// and ExcuteTransaction(List) returns false until ConnectString is set.
        /// </summary>
        public SqlHelper()
        {
        }
        public SqlHelper(string connectString)
        {
            this._connectString = connectString;
        }

        public string ConnectString 
        { 
            get{ return _connectString;} 
            set { _connectString = value; }
        }
        /// <summary>
        /// 检查数据库是否存在
        /// </summary>
        public static bool CheckDatabaseExists(string databaseName,string UID="sa",string PWD=null)
        {
            // Returns true when sys.databases on the local default instance has a row whose name
            // equals databaseName; any failure is shown and rethrown rather than returned as
            // false.
            string cmdText;
            bool Exists = false;
            try
            {
                // An omitted password is read from the setting MSSQL_SA_PASSWORD, not kept in the source.
                PWD = PWD ?? Environment.GetEnvironmentVariable("MSSQL_SA_PASSWORD");
                string constr =string.Empty;
                
                // Both branches build the same string, so an empty UID only changes which branch
                // runs; a null UID throws here, and the catch below shows and rethrows that
                // exception.
                if (UID.Length > 0)
                {
                    //连接本地数据库
                    constr = "SERVER =.;UID=" + UID + ";PWD=" + PWD + ";Integrated Security=false;Connect Timeout=30;Encrypt=False;TrustServerCertificate=False;ApplicationIntent=ReadWrite;MultiSubnetFailover=False;";
                }
                else
                {
                    constr = "SERVER =.;UID=" + UID + ";PWD=" + PWD + ";Integrated Security=false;Connect Timeout=30;Encrypt=False;TrustServerCertificate=False;ApplicationIntent=ReadWrite;MultiSubnetFailover=False;";
                }

                System.Data.SqlClient.SqlConnection sqlCon;
                sqlCon = new System.Data.SqlClient.SqlConnection(constr);

                // The name is passed as a parameter rather than spliced into the text, so quotes
                // in databaseName need no escaping.
                cmdText = "SELECT database_id from sys.databases WHERE Name  = @name";
                using (sqlCon)
                {
                    using (SqlCommand cmd = new SqlCommand(cmdText, sqlCon))
                    {
                        // The 128-character NVarChar matches the length of a sysname; a null name
                        // is sent as DBNull, and Name = NULL matches no row, so the result is
                        // false.
                        cmd.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = (object)databaseName ?? DBNull.Value;
                        sqlCon.Open();
                        object obj = cmd.ExecuteScalar();
                        int DatabaseID = 0;
                        if (obj != null)
                        {
                            // database_id comes back as an int; if ExecuteScalar returns null
                            // because no row matched, or the parse fails, DatabaseID stays 0. For
                            // example, a result of 5 gives 5 > 0, so the method returns true.
                            int.TryParse(obj.ToString(), out DatabaseID);
                        }
                        sqlCon.Close();
                        Exists = (DatabaseID > 0);
                    }
                }
            }
            catch (Exception ex)
            {
                // The dialog shows the full exception text, and the new Exception carries that
                // text as its message, so callers see a plain Exception rather than the original
                // SqlException type.
                MessageBox.Show(ex.ToString());
                throw new Exception(ex.ToString());
            }
            return Exists;
        }
        /// <summary>
        /// 创建数据库
        /// </summary>
        public static bool CreateDatabase(string databaseName, string UID = "sa", string PWD = null)
        {
            try
            {
                // An omitted password is read from the setting MSSQL_SA_PASSWORD, not kept in the source.
                PWD = PWD ?? Environment.GetEnvironmentVariable("MSSQL_SA_PASSWORD");
                string cmdText;
                string constr =string.Empty;
                if (UID.Length > 0)
                {
                    //连接本地数据库
                    constr = "SERVER =.;UID=" + UID + ";PWD=" + PWD + ";Integrated Security=false;Connect Timeout=30;Encrypt=False;TrustServerCertificate=False;ApplicationIntent=ReadWrite;MultiSubnetFailover=False;";
                }
                else
                {
                    constr = "SERVER =.;UID=" + UID + ";PWD=" + PWD + ";Integrated Security=false;Connect Timeout=30;Encrypt=False;TrustServerCertificate=False;ApplicationIntent=ReadWrite;MultiSubnetFailover=False;";
                }

                System.Data.SqlClient.SqlConnection sqlCon;
                sqlCon = new System.Data.SqlClient.SqlConnection(constr);
                // CREATE DATABASE cannot take the name as a parameter, so the name is
                // bracket-quoted and each ']' is doubled, turning "a]b" into [a]]b]. A null name
                // becomes [], which the server rejects, and that rejection goes down the exception
                // path.
                cmdText = string.Format("CREATE DATABASE  [{0}]",
                    (databaseName ?? string.Empty).Replace("]", "]]"));
                using (sqlCon)
                {
                    using (SqlCommand cmd = new SqlCommand(cmdText, sqlCon))
                    {
                        sqlCon.Open();
                        cmd.ExecuteNonQuery();
                        sqlCon.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                throw new Exception(ex.ToString());
            }

            // Every failure ends in the rethrow above, so the method either returns true or
            // throws; it never returns false.
            return true;
        }

        public bool CheckTableExists(string tableName)
        {
            // SysObjects lists every object kind, not only tables, so a view or procedure with
            // this name also counts. Single quotes are doubled to keep the name inside the
            // literal, so O'Hara becomes 'O''Hara'.
            string sql = string.Format("SELECT NAME FROM SysObjects WHERE NAME = ('{0}')", (tableName ?? string.Empty).Replace("'", "''"));
            DataTable dt = GetDataTable(sql);

            // The result is true only for exactly one matching row. A failed query, where
            // GetDataTable returns null, gives false, and so do two same-named objects in
            // different schemas.
            return dt != null && dt.Rows.Count==1;
        }

        public List<string> GetTableNameList()
        {
            // xtype 'u' selects user tables; the first column of sysobjects is name, which is what
            // row[0] reads below.
            string sql = "select * from sysobjects  where xtype='u'";

            DataTable dt = GetDataTable(sql);

            // A failed query and a database with no user tables both give an empty list, so
            // callers cannot tell them apart.
            if (dt == null || dt.Rows.Count == 0) return new List<string>();

            List<string> list = new List<string>();

            for(int i=0;i<dt.Rows.Count;i++)
            {
                DataRow row = dt.Rows[i];

                list.Add(row[0].ToString());
            }

            return list;
        }
       

        /// <summary>
        /// 执行SQL Count
        /// </summary>
        /// <param name="commandStr"></param>
        /// <returns></returns>
        public int ExecuteScalar(string connectString,string commandStr)
        {
            string errMessage = string.Empty;
            int result = 0;
            // An empty connection string returns -1 before any connection is made. Otherwise the
            // first column of the first row is converted: no rows gives null, which becomes 0, and
            // a COUNT(*) of 42 gives 42.
            if (string.IsNullOrEmpty(connectString)) return -1;

            using (SqlConnection conn = new SqlConnection(connectString))
            {
                SqlCommand comm = new SqlCommand(commandStr, conn);
                try
                {
                    conn.Open();
                    // A DBNull or non-numeric first value makes Convert.ToInt32 throw, which takes
                    // the show-and-rethrow path below.
                    result = System.Convert.ToInt32(comm.ExecuteScalar());
                    conn.Close();
                }
                catch (Exception ex)
                {
                    errMessage = ex.Message;
                    MessageBox.Show(ex.ToString());
                    throw new Exception(ex.ToString());
                }
            }

            if (errMessage.Length > 0)
            {
                return -9;
            }

            return result;
        }

        public int ExecuteScalar(string commandStr)
        {
            string errMessage = "";
            int result = 0;
            // Same steps as the overload above, using the stored _connectString instead of an
            // argument.
            if (string.IsNullOrEmpty(this._connectString)) return -1;

            using (SqlConnection conn = new SqlConnection(this._connectString))
            {
                SqlCommand comm = new SqlCommand(commandStr, conn);
                try
                {
                    conn.Open();
                    result = System.Convert.ToInt32(comm.ExecuteScalar());
                    conn.Close();
                }
                catch (Exception ex)
                {
                    errMessage = ex.Message;
                    MessageBox.Show(ex.ToString());
                    throw new Exception(ex.ToString());
                }
            }

            if (errMessage.Length > 0)
            {
                return -9;
            }

            return result;
        }

        /// <summary>
        /// 执行sql语句，返回受影响的行数
        /// </summary>
        /// <param name="commandStr"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(string connectString, string commandStr)
        {
            // The -1 returned for missing input has the same value SqlCommand.ExecuteNonQuery
            // returns for statements that count no rows, such as CREATE TABLE, so -1 alone does
            // not signal bad input.
            if (string.IsNullOrEmpty(connectString) || string.IsNullOrEmpty(commandStr)) return -1;
            string errMessage = "";
            int result = 0;
            
            using (SqlConnection conn = new SqlConnection(connectString))
            {
                SqlCommand comm = new SqlCommand(commandStr, conn);
                try
                {
                    conn.Open();
                    // For INSERT, UPDATE and DELETE this is the number of rows changed; with
                    // several statements in one batch it is their sum.
                    result = comm.ExecuteNonQuery();
                    conn.Close();
                }
                catch (Exception ex)
                {
                    errMessage = ex.Message;
                    MessageBox.Show(ex.ToString());
                    throw new Exception(ex.ToString());
                }
            }
            if (errMessage.Length > 0)
            {
                return -9;
            }
            return result;
        }

        /// <summary>
        /// 执行sql语句，返回受影响的行数
        /// </summary>
        /// <param name="commandStr"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(string commandStr)
        {
            // Same steps as ExecuteNonQuery(string, string), but the stored _connectString must be
            // non-empty along with commandStr.
            if (string.IsNullOrEmpty(this._connectString) || string.IsNullOrEmpty(commandStr)) return -1;
            string errMessage = "";
            int result = 0;

            using (SqlConnection conn = new SqlConnection(this._connectString))
            {
                SqlCommand comm = new SqlCommand(commandStr, conn);
                try
                {
                    conn.Open();
                    result = comm.ExecuteNonQuery();
                    conn.Close();
                }
                catch (Exception ex)
                {
                    errMessage = ex.Message;
                    MessageBox.Show(ex.ToString());
                    throw new Exception(ex.ToString());
                }
            }
            if (errMessage.Length > 0)
            {
                return -9;
            }
            return result;
        }

        /// <summary>
        /// 用SqlDataAdapter填充datatable
        /// </summary>
        /// <param name="selectString"></param>
        /// <returns></returns>
        public DataTable GetDataTable(string connectString, string selectString)
        {
            // Unlike the other methods, errors here are neither shown nor rethrown: the message is
            // kept only to choose the null return, so null means either missing input or a failed
            // query.
            if (string.IsNullOrEmpty(connectString) || string.IsNullOrEmpty(selectString)) return null;

            DataTable ds = new DataTable();
            string errMessage = "";

            using (SqlConnection conn = new SqlConnection(connectString))
            {
                try
                {
                    SqlDataAdapter da = new SqlDataAdapter();
                    da.SelectCommand = new SqlCommand(selectString, conn);
                    // Fill opens the closed connection itself and closes it again afterwards,
                    // which is why no Open call appears here.
                    da.Fill(ds);
                }
                catch (Exception ex)
                {
                    errMessage = ex.Message;
                }

            }
            if (errMessage.Length > 0)
            {
                return null;
            }
            else
            {
                return ds;
            }
        }

        /// <summary>
        /// 用SqlDataAdapter填充datatable
        /// </summary>
        /// <param name="selectString"></param>
        /// <returns></returns>
        public DataTable GetDataTable(string selectString)
        {
            // Only the select text is checked here. If _connectString is null, Fill fails to open
            // the connection, the exception is caught and null is returned.
            if (string.IsNullOrEmpty(selectString)) return null;

            DataTable ds = new DataTable();
            string errMessage = "";

            using (SqlConnection conn = new SqlConnection(this._connectString))
            {
                try
                {
                    SqlDataAdapter da = new SqlDataAdapter();
                    da.SelectCommand = new SqlCommand(selectString, conn);
                    da.Fill(ds);
                }
                catch (Exception ex)
                {
                    errMessage = ex.Message;
                }

            }
            if (errMessage.Length > 0)
            {
                return null;
            }
            else
            {
                return ds;
            }
        }

        /// <summary>
        /// 执行sql语句集,以便完成事务操作（增删改）
        /// </summary>
        /// <param name="commands">要执行的sql语句</param>
        /// <returns></returns>
        public bool ExcuteTransaction(List<string> commands)
        {
            // Every command runs in one local transaction and the commit happens only after the
            // last one succeeds. An empty list commits nothing and returns true. Open sits outside
            // the try, so a connection failure propagates as an exception instead of returning
            // false.
            if (string.IsNullOrEmpty(this._connectString) || commands == null) return false;

            string errMessage = string.Empty;

            using (SqlConnection conn = new SqlConnection(_connectString))
            {
                conn.Open();

                using (SqlTransaction trans = conn.BeginTransaction())
                {
                    try
                    {
                        foreach (String sql in commands)
                        {
                            SqlCommand cmd = new SqlCommand(sql, conn);
                            // SqlClient rejects a command on a connection with a pending local
                            // transaction unless the command is enlisted in it, so each new
                            // command is given trans.
                            cmd.Transaction = trans;
                            cmd.ExecuteNonQuery();
                        }
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Any failing statement, including a null entry in the list, undoes all
                        // earlier statements in the batch; the method then returns false with the
                        // error text discarded.
                        trans.Rollback();
                        errMessage = ex.Message;
                    }
                }

                conn.Close();
            }
             
            if (errMessage.Length>0) return false;

            return true;
        }

        /// <summary>
        /// 执行sql语句集,以便完成事务操作（增删改）
        /// </summary>
        /// <param name="commands">要执行的sql语句</param>
        /// <returns></returns>
        public bool ExcuteTransaction(string connectString,List<string> commands)
        {
            // Same as the overload above, but connects with the connectString argument instead of
            // the stored field.
            if (string.IsNullOrEmpty(connectString) || commands == null) return false;

            string errMessage = string.Empty;

            using (SqlConnection conn = new SqlConnection(connectString))
            {
                conn.Open();

                using (SqlTransaction trans = conn.BeginTransaction())
                {
                    try
                    {
                        foreach (String sql in commands)
                        {

                            SqlCommand cmd = new SqlCommand(sql, conn);
                            cmd.Transaction = trans;
                            cmd.ExecuteNonQuery();
                        }
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        trans.Rollback();
                        errMessage = ex.Message;
                    }
                }

                conn.Close();
            }

            if (errMessage.Length > 0) return false;

            return true;
        }
    }
}
