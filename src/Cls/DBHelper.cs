/*
 * Runs MySQL statements over one static connection that every DBHelper instance shares, and the
 * constructor creates it only if none exists yet. MySql fills and returns a DataTable for a
 * parameterised query, and operateMySql executes a statement and reports whether it succeeded.
 * Both hold the shared lock, open the connection if it is closed and close it again before
 * leaving, so calls run one at a time.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;
namespace VS802_Update.Cls
{
    public class DBHelper
    {
        /// <summary>
        /// Held by both methods from opening the connection to closing it.
        /// </summary>
        public static object Msql_lock = new object();
        public static MySqlConnection myConnection;
        public DBHelper()
        {
            if (myConnection == null)
               myConnection = new MySqlConnection("Database=vs802_database;Data Source=localhost;User Id=root;Password=your_password;Port=3307;CharSet=utf8;");
        }
     
        /// <summary>
        /// Returns null instead of throwing when opening, preparing or filling fails. Callers must
        /// tell null (an error) apart from an empty table (no rows).
        /// </summary>
        public DataTable MySql(string Cmdsql, params MySqlParameter[] parameters)
        {
            DataTable mytable = new DataTable();
            lock (Msql_lock)
            {
                try
                {
                    // The connection is opened per call and closed again on both the success and
                    // failure paths before the lock is released.
                    if (myConnection.State == ConnectionState.Closed)
                        myConnection.Open();
                    MySqlDataAdapter myda = new MySqlDataAdapter(Cmdsql, myConnection);
                    myda.SelectCommand.Parameters.AddRange(parameters);
                    myda.Fill(mytable);
                }
                catch (System.Exception)
                {
                    myConnection.Close();
                    return null;
                }
                myConnection.Close();
            }
            return mytable;
            
        }


        /// <summary>
        /// The query text is sent with no parameters. True only means ExecuteNonQuery returned
        /// without an exception, whatever number of rows it affected.
        /// </summary>
        public bool operateMySql(string query)
        {

            MySqlCommand cmd;
            lock (Msql_lock)
            {

                try
                {
                    if (myConnection.State == ConnectionState.Closed)
                        myConnection.Open();
                    cmd = myConnection.CreateCommand();
                    cmd.CommandText = query;

                    cmd.ExecuteNonQuery();
                }
                catch (System.Exception)
                {
                    myConnection.Close();
                    return false;
                }
                myConnection.Close();
            }
            return true;
        }


    }

}
