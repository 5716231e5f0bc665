/*
 * Wraps one SqlConnection built from server, user, password and database name. Each call opens the
 * connection, runs a statement or fills a DataSet, and closes it in finally. The connection,
 * command and adapter fields are shared, so calls on one instance must not overlap.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using ElreRia.UpgradePackage.Helpers;

namespace ElreRia.UpgradePackage
{
    public class SQLHelper
    {
        private SqlConnection conn;
        private SqlCommand cmd;
        private SqlDataAdapter adp;
        private DataSet ds;
        
        public  SQLHelper(string DataSource,string User,string PassWord,string DBName)
        {
            // The values go into the string unescaped; Persist Security Info=True keeps the
            // password readable from the connection's ConnectionString after opening.
            string connectStr=string.Format("Data Source={0};User ID={1};Password={2};Initial Catalog={3};Persist Security Info=True",DataSource,User,PassWord,DBName);
            conn=new SqlConnection(connectStr);

        }
        public void ExcuteNonSql(string sql)
        {
            // Open runs before the try block, so a failed open throws without reaching Close.
            conn.Open();
            try
            {
            cmd=new SqlCommand(sql,conn);
            cmd.ExecuteNonQuery();
            }
            finally
            {
            conn.Close();
            }
        }
        public void ExcuteNonSql(string sql, params SqlParameter[] parameters)
        {
            conn.Open();
            try
            {
            cmd=new SqlCommand(sql,conn);
            // A null parameter array is skipped, so the statement runs without parameters.
            if (parameters != null)
                cmd.Parameters.AddRange(parameters);
            cmd.ExecuteNonQuery();
            }
            finally
            {
            conn.Close();
            }
        }
        public DataSet ExcuteDSSql(string sql)
        {
            conn.Open();
            try
            {
            adp=new SqlDataAdapter(sql,conn);
            ds=new DataSet();
            adp.Fill(ds);
            }
            finally
            {
            conn.Close();
            }
            // Returns the DataSet just filled; the field keeps it until the next call replaces it.
            return ds;
        }
       
    }
}
