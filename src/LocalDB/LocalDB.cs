/*
 * Base for the database singletons: holds their shared connection and builds parameterized
 * commands from name/value pairs.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace LocalDB;

public abstract class LocalDB
{
    public DbConnection? db;

    ~LocalDB()
    {
        Console.WriteLine("[*] Cleaning up database...");
        if (db != null)
        {
            db.Close();
            db = null;
        }
        Console.WriteLine("[*] Database file closed!");
    }

    /// <summary>
    /// Throws if the connection was never opened. Each pair becomes a SqliteParameter with a string
    /// value, so numbers such as ids are bound as text.
    /// </summary>
    public DbCommand setupQuery(string query, Dictionary<string, string>? keyValues)
    {
        if (db == null)
        {
            throw new NullReferenceException("sqlite db not initialized :(");
        }

        DbCommand cmd = db.CreateCommand();
        cmd.CommandText = query;

        if (keyValues != null)
        {
            foreach (var item in keyValues)
            {
                cmd.Parameters.Add(new SqliteParameter(item.Key, item.Value));
            }
        }

        return cmd;
    }
}
