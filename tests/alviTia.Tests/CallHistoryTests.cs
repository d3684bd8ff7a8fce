/*
 * Backs up the callhistory table to a zip through the hidden console front end, empties it,
 * restores from the zip and expects the same rows back. Sql and Calls each open their own
 * connection to the local PostgreSQL database.
 */
using System.Collections.Generic;
using System.IO;
using Npgsql;
using Xunit;

namespace BackupAndRestoreDb.Tests
{
    // Needs this machine's PostgreSQL with the database the program's settings name
    // (tools/start-postgres.sh).
    public class CallHistoryTests
    {
        static void Sql(string sql)
        {
            using (NpgsqlConnection con = new NpgsqlConnection("Host=localhost;Username=alvitia;Password=alvitia;Database=alvitia"))
            {
                con.Open();
                // The table is created when absent, so the test also runs against an empty
                // database.
                new NpgsqlCommand("CREATE TABLE IF NOT EXISTS callhistory (id serial PRIMARY KEY, starttime timestamp NOT NULL, caller text NOT NULL, callee text NOT NULL, duration integer NOT NULL, result text NOT NULL)", con).ExecuteNonQuery();
                new NpgsqlCommand(sql, con).ExecuteNonQuery();
            }
        }

        static List<string> Calls()
        {
            List<string> calls = new List<string>();
            using (NpgsqlConnection con = new NpgsqlConnection("Host=localhost;Username=alvitia;Password=alvitia;Database=alvitia"))
            {
                con.Open();
                // Ordering by starttime keeps the comparison stable; each row becomes caller,
                // callee, duration and result, such as "100,101,42,answered".
                using (NpgsqlDataReader r = new NpgsqlCommand("SELECT caller, callee, duration, result FROM callhistory ORDER BY starttime", con).ExecuteReader())
                    while (r.Read())
                        calls.Add(string.Join(",", r[0], r[1], r[2], r[3]));
            }
            return calls;
        }

        [Fact]
        public void CallHistory_IsBackedUpAndRestored()
        {
            string root = Install.Make();
            Sql("DELETE FROM callhistory; INSERT INTO callhistory (starttime, caller, callee, duration, result) VALUES " +
                "('2026-12-01 10:00', '100', '101', 42, 'answered'), ('2026-12-01 11:00', '0123456', '100', 0, 'missed')");
            string zip = Path.Combine(root, "b.zip");

            Assert.Contains("Operation Successful", Install.Hidden("hidden", "backup", zip, "/callhist"));
            // The table is emptied before restoring, so only the restore can bring the rows back.
            Sql("DELETE FROM callhistory");
            Install.Hidden("hidden", "restore", zip);

            Assert.Equal(new[] { "100,101,42,answered", "0123456,100,0,missed" }, Calls());
        }
    }
}
