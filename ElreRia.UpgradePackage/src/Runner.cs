/*
 * Runs one SQL script against several databases by starting a command-line tool once per database,
 * and registers database credentials in a ServerConfig table. UpgradeDatabase builds the tool's
 * arguments with QuoteArgument, waits for each run and collects the names of the databases whose
 * run exited nonzero. RegistAPI upserts a single row through SQLHelper. Both methods write
 * exceptions to Utils' log instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Data.SqlClient;
using ElreRia.UpgradePackage.Helpers;

namespace ElreRia.UpgradePackage
{
    public static class Runner
    {
        public static string UpgradeDatabase(string userID, string paw,
            string serverName, IList<string> databases, string inputSqlPath, string logPath,string exePath)
        {
            StringBuilder failedDatabases = new StringBuilder(500);
           
           
            // The same Process object serves every database, and Close after each run releases it
            // before the next Start.
            Process p = new Process();
            try
            {
                p.StartInfo.FileName = exePath;
                StringBuilder cmd = new StringBuilder(200);
                
             
                foreach (var dbItem in databases)
                {
                    cmd.Length = 0;
                    // With sqlcmd, -b makes a failing batch end the run with a nonzero exit code,
                    // which the check below relies on; -i names the script.
                    cmd.AppendFormat("-S {0} -d {1} -U {2} -P {3} -b -i \"{4}\" ",
                        QuoteArgument(serverName), QuoteArgument(dbItem), QuoteArgument(userID), QuoteArgument(paw), inputSqlPath, System.IO.Path.Combine(logPath, ""));

                    cmd.AppendFormat(" -o \"{0}\\{1}.log\"", logPath, dbItem);
                   
                    
                    p.StartInfo.Arguments = cmd.ToString();
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.Start();
                    p.WaitForExit();
                    int code = p.ExitCode;
                    p.Close();
                   
                    if (code != 0)
                    {
                        failedDatabases.AppendFormat("{0}, ",dbItem);
                     
                        
                    }
                }

                // Drops the trailing comma and space, so failures on db1 and db3 give "db1, db3";
                // when every run succeeds the result is an empty string.
                if(failedDatabases.Length>0)
                failedDatabases.Remove(failedDatabases.Length - 2, 2);
                return failedDatabases.ToString();
            }
            catch (Exception ex)
            {
                p.Close();
                Utils.WriteExceptionLog(ex);
                // Null, unlike the empty string, means the runs themselves broke off, for example
                // because the tool could not be started.
                return null;

            }

        }

        /// <summary>
        /// Wraps a value in double quotes and escapes inner quotes with a backslash: ab"c becomes
        /// "ab\"c", and null becomes an empty quoted pair.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        public static void RegistAPI(string dbname,string txtServerName,string txtUserID,string txtPaw)
        {
            try
            {
                SQLHelper sqlHelper = new SQLHelper(txtServerName, txtUserID, txtPaw, "D9MasterApi");
            string sql = @"
            merge dbo.ServerConfig as target 
            using(select @ServerName as servername,@DatabaseName as DatabaseName,@AccountSetName as AccountSetName) as source
            on target.servername=source.servername and target.DatabaseName=source.DatabaseName and target.AccountSetName=source.AccountSetName
            when matched then update set Account=@Account,PassWord=@PassWord
            when not matched by target then  INSERT (ServerName ,DatabaseName , Account ,PassWord ,AccountSetName)
	         VALUES(@ServerName,@DatabaseName,@Account,@PassWord,@AccountSetName)  ;";

            // The row matches on server, database and account set name, and the last two both come
            // from dbname. A match updates the account and the encrypted password; otherwise a new
            // row is inserted. Failures are only logged, so the caller gets no signal.
            sqlHelper.ExcuteNonSql(sql,
                new SqlParameter("@ServerName", txtServerName.Trim()),
                new SqlParameter("@DatabaseName", (object)dbname ?? DBNull.Value),
                new SqlParameter("@Account", txtUserID.Trim()),
                new SqlParameter("@PassWord", StringSecurity.EncryptDES(txtPaw.Trim(), "KEY_PLACEHOLDER")),
                new SqlParameter("@AccountSetName", (object)dbname ?? DBNull.Value));
            }
            catch (Exception ex)
            {
                Utils.WriteExceptionLog(ex);
            }
           
        }
       
        

    }
}
