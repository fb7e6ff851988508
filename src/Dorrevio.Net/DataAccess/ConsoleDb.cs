using Dorrevio.Net.Settings;
using Microsoft.Data.Sqlite;

namespace Dorrevio.Net.DataAccess
{
    public static class ConsoleDb
    {
        public static SqliteConnection Open()
        {
            var conn = new SqliteConnection(
                AppSetting.Settings[WEBSITE_SETTING.MANAGEMENT_CONSOLE_db.ToString()]);
            conn.Open();
            return conn;
        }
    }
}
