// Stand-in for the ZENMETOR.Util namespace: settings from POPs.dat, an error log and a SQLite
// database, each beside the program.
using System;
using System.Data;
using System.Globalization;
using System.IO;
using Mono.Data.Sqlite;

namespace ZENMETOR.Util
{
    public static class clsUtil
    {
        private static string empno;

        public static void SetDomainCulture() => CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;

        public static void setempno(string no) => empno = no;

        public static string getPOPsDatValue(string section, string key)
        {
            string current = null;
            foreach (var line in File.ReadAllLines(BesideProgram("POPs.dat")))
            {
                if (line.StartsWith("["))
                    current = line.Trim('[', ']');
                else if (current == section && line.StartsWith(key + "="))
                    return line.Substring(key.Length + 1);
            }
            return null;
        }

        public static void writeerrlog(string log) =>
            File.AppendAllText(BesideProgram("errlog.txt"), $"{DateTime.Now:s}\t{log}\n");

        internal static string BesideProgram(string file) => Path.Combine(Path.GetDirectoryName(new Uri(typeof(clsUtil).Assembly.CodeBase).LocalPath), file);
    }

    public static class clsConfig
    {
        public static string GetPostype() => clsUtil.getPOPsDatValue("POS", "TYPE");
    }

    // The callers' bool is ignored: nothing in them tells what it means.
    public static class clsDBProcess
    {
        private static readonly string database = $"Data Source={clsUtil.BesideProgram("POPs.db")}";

        public static DataTable DBSelect(string query, bool option)
        {
            var table = new DataTable();
            using (var adapter = new SqliteDataAdapter(query, database))
                adapter.Fill(table);
            return table;
        }

        public static int DBExec(string query, bool option)
        {
            using (var connection = new SqliteConnection(database))
            using (var command = new SqliteCommand(query, connection))
            {
                connection.Open();
                return command.ExecuteNonQuery();
            }
        }
    }
}
