/*
 * Runs one SQL statement against the management-console SQLite database and returns whatever the
 * callback makes of the command. Each call opens a new connection and binds the arguments by
 * position as $0, $1 and so on.
 */
using System;
using Dorrevio.Net.Settings;
using Microsoft.Data.Sqlite;

namespace Dorrevio.Net.DataAccess
{
    public static class ConsoleDb
    {
        public static T Run<T>(string sql, Func<SqliteCommand, T> use, params object[] args)
        {
            using (var conn = new SqliteConnection(
                       AppSetting.Settings[WEBSITE_SETTING.MANAGEMENT_CONSOLE_db.ToString()]))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                // The parameter names follow the argument order, so the first argument fills $0,
                // the second fills $1, and so on. Extra arguments bind without error, and a
                // placeholder with no argument gets no value.
                for (int i = 0; i < args.Length; i++)
                    cmd.Parameters.AddWithValue("$" + i, args[i]);
                // The connection is disposed as soon as the callback returns, so any reader must
                // be fully read inside the callback.
                return use(cmd);
            }
        }
    }
}
