/*
 * Stores MES messages in one SQLite table, MesInfo, keyed by Key. A Complete flag of 0 marks a row
 * as pending and 1 marks it as taken. SetMesInfo writes a pending row, GetAllMesInfos reads the
 * pending rows, and MesInfoComplete flags one as taken. Rows are never deleted. Each call opens
 * and closes its own connection, through Execute or directly.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Hermes.Data
{
    /// <summary>
    /// The program's database: a SQLite file that keeps each MES message until the server has taken it.
    /// </summary>
    public class DataAccessor
    {
        private readonly string _ConnectionString;

        public DataAccessor(string path)
        {
            // The builder quotes the path where needed, so a path with spaces or semicolons stays
            // one DataSource.
            _ConnectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
            // Waiting here makes sure the table exists before any other call. IF NOT EXISTS keeps
            // the rows already in an existing file.
            Execute("CREATE TABLE IF NOT EXISTS MesInfo (Key TEXT PRIMARY KEY, Value TEXT NOT NULL, Complete INTEGER NOT NULL DEFAULT 0)").Wait();
        }

        public Task SetMesInfo(string key, string value)
        {
            // Writing a key that already exists replaces its value and sets Complete back to 0, so
            // a completed row becomes pending again.
            return Execute("INSERT OR REPLACE INTO MesInfo (Key, Value, Complete) VALUES ($key, $value, 0)", key, value);
        }

        /// <summary>
        /// The messages not yet marked complete.
        /// </summary>
        public async Task<List<MesInfo>> GetAllMesInfos()
        {
            var list = new List<MesInfo>();
            using (var conn = new SqliteConnection(_ConnectionString))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                // Sets no ORDER BY, so the list comes back in whatever order SQLite returns.
                cmd.CommandText = "SELECT Key, Value FROM MesInfo WHERE Complete = 0";
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        list.Add(new MesInfo { Key = reader.GetString(0), Value = reader.GetString(1) });
                    }
                }
            }
            return list;
        }

        public Task MesInfoComplete(string key)
        {
            // A key with no row updates nothing and raises no error.
            return Execute("UPDATE MesInfo SET Complete = 1 WHERE Key = $key", key);
        }

        private async Task Execute(string sql, string key = null, string value = null)
        {
            using (var conn = new SqliteConnection(_ConnectionString))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                // key and value are bound to $key and $value only when they are given. The CREATE
                // statement uses neither.
                if (key != null)
                {
                    cmd.Parameters.AddWithValue("$key", key);
                }
                if (value != null)
                {
                    cmd.Parameters.AddWithValue("$value", value);
                }
                await cmd.ExecuteNonQueryAsync();
            }
        }
    }

    public class MesInfo
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
