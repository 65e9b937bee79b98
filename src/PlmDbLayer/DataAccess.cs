/*
 * Builds a SQL Server connection string from a configured template and uses it to read a user's
 * stored password. Settings are read from the application configuration when an instance is
 * created. PLMConnString substitutes them into the PLMConnectionString template. GetPassword opens
 * a fresh connection on each call, runs a parameterized lookup on the USERS table in the
 * configured schema, and closes the connection again.
 */
using System;
using System.Data.SqlClient;
using System.Configuration;
using Newtonsoft.Json;

namespace PlmDbLayer
{
    class DataAccess

    {
        string strPLMServer = ConfigurationManager.AppSettings["PLMServerDB"];
        string strPLMDatabase = ConfigurationManager.AppSettings["PLMDatabase"];
        string strPLMDBUser = ConfigurationManager.AppSettings["PLMDBuser"];
        string strPLMDBUserPassword = ConfigurationManager.AppSettings["PLMDBPassword"];
        string strSQLSchemaName = ConfigurationManager.AppSettings["SQLSchemaName"];

        /// <summary>
        /// Overwritten on every PLMConnString call, so it only holds the last result.
        /// </summary>
        string connString = string.Empty;

        public string PLMConnString()
        {

            connString = ConfigurationManager.ConnectionStrings["PLMConnectionString"].ConnectionString;
            // Each bracketed placeholder in the template is replaced by its setting; a missing
            // setting is null, and Replace with null removes the placeholder.
            connString = connString.Replace("[PLMDBuser]", this.strPLMDBUser);
            connString = connString.Replace("[PLMDBPassword]", this.strPLMDBUserPassword);
            connString = connString.Replace("[PLMServerDB]", this.strPLMServer);
            connString = connString.Replace("[PLMDatabase]", this.strPLMDatabase);

            return connString;
        }

        public string GetPassword(string psUser_Name)
        {
            try
            {
                using (SqlConnection con = new SqlConnection())
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        string sPassword = String.Empty;
                       
                        con.ConnectionString = PLMConnString();
                        cmd.CommandText = "select PASSWORD from " + strSQLSchemaName + ".USERS where USER_NAME=@USER_NAME";
                        cmd.Parameters.AddWithValue("@USER_NAME", psUser_Name);
                        cmd.Connection = con;

                        con.Open();
                        // Convert.ToString turns both a null result (no matching user) and DBNull
                        // into an empty string, so an unknown user gives "".
                        sPassword = Convert.ToString(cmd.ExecuteScalar());
                        con.Close();

                        return sPassword;
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

    }

}
