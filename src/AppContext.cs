/*
 * Builds a database connection string by joining five appSettings entries from the application's
 * configuration file.
 */
using System;

namespace BackupAndRestoreDb
{
    public class AppContext
    {
        public AppContext()
        {
        }
        public static string GetConnectionStr()
        {
            string strConnection;
            // Joins the values with single spaces in the order Server, Port, User Id, Password,
            // Database; a missing key returns null, which concatenation treats as an empty string.
            strConnection = System.Configuration.ConfigurationManager.AppSettings["Server"] + " "
            + System.Configuration.ConfigurationManager.AppSettings["Port"] + " "
            + System.Configuration.ConfigurationManager.AppSettings["User Id"] + " "
            + System.Configuration.ConfigurationManager.AppSettings["Password"] + " "
            + System.Configuration.ConfigurationManager.AppSettings["Database"];

            return strConnection;
        }
    }
}
