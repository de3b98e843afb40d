using Microsoft.Data.Sqlite;

namespace PelvaZo.Tests;

/// <summary>
/// Clears the connection pool of one database file before its folder is deleted.
/// SqliteConnection.ClearAllPools would clear the pools of the tests running beside this one, and
/// such a clear can dispose a connection that one of them has just opened.
/// </summary>
internal static class SqlitePool
{
    public static void Clear(string databasePath) =>
        SqliteConnection.ClearPool(new SqliteConnection($"DataSource={databasePath}"));
}
