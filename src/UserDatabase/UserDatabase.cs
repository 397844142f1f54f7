/*
 * Keeps user accounts in a SQLite table with unique user names and a 64-bit number derived from
 * each password. One lazily created instance owns the connection, and both public methods lock the
 * same padlock. Registration returns the new row id and login returns the matching id, with -1
 * standing for any failure. Callers then pass the returned id as the user's identity in later file
 * calls.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using LocalDB;

namespace UserDatabase;

public sealed class UserDatabase : LocalDB.LocalDB
{
    private static UserDatabase? instance = null;
    private static readonly object padlock = new object();

    private const string DB_NAME = "user_database.db3";
    private const string DB_CONNECTION_STRING = $"Data Source={DB_NAME};";

    /// <summary>
    /// Takes the first eight bytes of the MD5 digest of the ASCII-encoded password and reads them
    /// as a long in machine byte order, which fits the INTEGER column. Login and registration must
    /// compute it the same way for lookups to match. Non-ASCII characters are encoded as '?' before
    /// hashing.
    /// </summary>
    private long HashPassword(string pw)
    {
        return BitConverter.ToInt64(MD5.HashData(Encoding.ASCII.GetBytes(pw)));
    }

    public static UserDatabase Instance
    {
        get
        {
            lock (padlock)
            {
                if (instance == null)
                {
                    instance = new UserDatabase();
                    instance.buildDatabase();
                }

                return instance;
            }
        }
    }

    private void buildDatabase()
    {
        if (db != null)
        {
            throw new NullReferenceException($"{nameof(UserDatabase)} already initialized!");
        }

        db = new Microsoft.Data.Sqlite.SqliteConnection(DB_CONNECTION_STRING);
        db.Open();

        DbCommand cmd = db.CreateCommand();
        cmd.CommandText =
            """
            CREATE TABLE IF NOT EXISTS USERS (
                'user_id' INTEGER NOT NULL,
                'username' TEXT NOT NULL UNIQUE,
                'password_hash' INTEGER NOT NULL,
                'metadata' INTEGER NOT NULL,
                PRIMARY KEY('user_id' AUTOINCREMENT)
            );
            """;
        cmd.ExecuteNonQuery();
    }

    public long loginUser(string username, string password)
    {
        lock (padlock)
        {
            long hashed_pw = HashPassword(password);

            using var cmd = setupQuery(
                """
                SELECT user_id FROM USERS
                WHERE username = $username AND password_hash = $pw_hash
                LIMIT 1;
                """,
                new()
                {
                    { "$username", username },
                    { "$pw_hash", hashed_pw.ToString() }
                });

            try
            {
                // No matching row makes ExecuteScalar return null, so a wrong name and a wrong
                // password both give -1.
                object? result = cmd.ExecuteScalar();
                if (result == null)
                {
                    return -1;
                }

                return (long)result;
            } catch (Microsoft.Data.Sqlite.SqliteException)
            {
                return -1;
            }
        }
    }

    public long registerNewUser(string username, string password)
    {
        lock (padlock)
        {
            long hashed_pw = HashPassword(password);

            // The second statement returns the new user_id in the same command. A name already
            // taken breaks the UNIQUE constraint, and the catch below turns that into -1. The
            // metadata column is always written as 0.
            using var cmd = setupQuery(
                """
                INSERT INTO USERS (username, password_hash, metadata) VALUES
                ($username, $pw_hash, 0);
                SELECT last_insert_rowid();
                """,
                new()
                {
                    { "$username", username },
                    { "$pw_hash", hashed_pw.ToString() }
                });

            try
            {
                object? result = cmd.ExecuteScalar();
                if (result == null)
                {
                    return -1;
                }

                return (long)result;
            } catch (Microsoft.Data.Sqlite.SqliteException)
            {
                return -1;
            }
        }
    }
}
