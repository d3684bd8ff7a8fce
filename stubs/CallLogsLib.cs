// Stand-in for the maker's CallLogsLib (the phone system's call history store). Not the real
// library: a small replacement written from this program's calls, over PostgreSQL with Npgsql.
// The call history lives in its own plain table, created when missing.
using System.Data;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Npgsql;

namespace CallLogsLib
{
    public class CallLogIface
    {
        const string Table = "callhistory";
        const string EntryName = "callhistory.xml";
        string _conx = string.Empty;

        /// <summary>Takes the program's connection text: server, port, user, password and database, space separated.</summary>
        public void SetConxString(string conx)
        {
            string[] parts = conx.Split(' ');
            _conx = new NpgsqlConnectionStringBuilder
            {
                Host = parts[0],
                Port = int.Parse(parts[1]),
                Username = parts[2],
                Password = parts[3],
                Database = parts[4],
                Pooling = false
            }.ConnectionString;
        }

        public CallLogConnection GetConnection()
        {
            return new CallLogConnection(_conx);
        }

        /// <summary>Writes the call history table into a zip at path.</summary>
        public void backup(string path)
        {
            DataTable calls = new DataTable(Table);
            using (NpgsqlConnection con = Open())
            using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter("SELECT starttime, caller, callee, duration, result FROM " + Table + " ORDER BY id", con))
                adapter.Fill(calls);
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
            {
                zip.PutNextEntry(new ZipEntry(EntryName));
                calls.WriteXml(zip, XmlWriteMode.WriteSchema);
                zip.CloseEntry();
            }
        }

        /// <summary>Loads the calls of a zip written by backup into the call history table.</summary>
        public void restore(string path)
        {
            DataTable calls = new DataTable();
            using (ZipInputStream zip = new ZipInputStream(File.OpenRead(path)))
            {
                while (zip.GetNextEntry().Name != EntryName) { }
                calls.ReadXml(zip);
            }
            using (NpgsqlConnection con = Open())
                foreach (DataRow row in calls.Rows)
                    using (NpgsqlCommand cmd = new NpgsqlCommand("INSERT INTO " + Table + " (starttime, caller, callee, duration, result) VALUES (@starttime, @caller, @callee, @duration, @result)", con))
                    {
                        foreach (DataColumn column in calls.Columns)
                            cmd.Parameters.AddWithValue(column.ColumnName, row[column]);
                        cmd.ExecuteNonQuery();
                    }
        }

        /// <summary>Empties the call history; a database that does not answer is left as it is (GetConnection tells).</summary>
        public void ClearTables()
        {
            try
            {
                using (NpgsqlConnection con = Open())
                using (NpgsqlCommand cmd = new NpgsqlCommand("DELETE FROM " + Table, con))
                    cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException)
            {
            }
        }

        NpgsqlConnection Open()
        {
            NpgsqlConnection con = new NpgsqlConnection(_conx);
            con.Open();
            using (NpgsqlCommand cmd = new NpgsqlCommand("CREATE TABLE IF NOT EXISTS " + Table +
                " (id serial PRIMARY KEY, starttime timestamp NOT NULL, caller text NOT NULL, callee text NOT NULL, duration integer NOT NULL, result text NOT NULL)", con))
                cmd.ExecuteNonQuery();
            return con;
        }
    }

    public class CallLogConnection
    {
        readonly string _conx;

        internal CallLogConnection(string conx)
        {
            _conx = conx;
        }

        /// <summary>True when the database answers.</summary>
        public bool IsValid()
        {
            try
            {
                using (NpgsqlConnection con = new NpgsqlConnection(_conx))
                    con.Open();
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
