/*
 * Stores files as BLOB rows in a SQLite table keyed by unique file name, each row carrying the
 * owner's user id. One lazily created instance holds the open connection, and every public method
 * locks the same static padlock, so queries never run at the same time. Writes insert a
 * zero-filled blob of the right length and then stream the data into it. Reads stream the blob
 * back only when the stored owner matches the caller's id.
 */
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;
using System.Security;
using System.Data.Common;
using Microsoft.Extensions.Logging;
using LocalDB;

namespace FileDatabase;

public sealed class FileDatabase : LocalDB.LocalDB
{
    ILogger db_logger;

    /// <summary>
    /// Set once by Instance under padlock; the private constructor stops any other code from
    /// creating a second connection.
    /// </summary>
    private static FileDatabase? instance = null;
    private static readonly object padlock = new object();

    const string DB_NAME = "file_database.db3";
    const string DB_CONNECTION_STRING = $"Data Source={DB_NAME};";

    private FileDatabase()
    {
    }

    /// <summary>
    /// Throws if a connection already exists, because only Instance calls this, and only once, on a
    /// fresh object. CREATE TABLE IF NOT EXISTS leaves a table from an earlier run in place, rows
    /// included.
    /// </summary>
    private void buildDatabase()
    {
        if (db != null)
        {
            throw new NullReferenceException($"{nameof(FileDatabase)} already initialized!");
        }


        db = new SqliteConnection(DB_CONNECTION_STRING);
        db.Open();

        DbCommand cmd = db.CreateCommand();
        cmd.CommandText =
            """
            CREATE TABLE IF NOT EXISTS FILES (
                'file_id' INTEGER NOT NULL,
                'file_name' TEXT NOT NULL UNIQUE,
                'data' BLOB NOT NULL,
                'owner_id' INTEGER NOT NULL,
                PRIMARY KEY('file_id' AUTOINCREMENT)
            );
            """;
        cmd.ExecuteNonQuery();
    }

    public static FileDatabase Instance
    {
        get
        {
            // The lock makes creation and table setup happen only once even when several requests
            // arrive together. It is the same lock the query methods take.
            lock (padlock)
            {
                if (instance == null)
                {
                    instance = new FileDatabase();
                    instance.buildDatabase();
                }

                return instance;
            }

        }
    }

    public long FindFile(string fileIdentifier)
    {
        lock (padlock)
        {
            var cmd = setupQuery(
                """
                SELECT owner_id
                FROM FILES
                WHERE file_name = $fileIdentifier
                LIMIT 1;
                """,
                new()
                {
                    { "$fileIdentifier", fileIdentifier }
                });

            // ExecuteScalar returns null when no row matches, and that becomes -1. AUTOINCREMENT
            // ids start at 1, so -1 cannot collide with a real owner.
            var queryResult = cmd.ExecuteScalar();
            if (queryResult != null)
            {
                return (long)queryResult;
            } else
            {
                return -1;
            }
        }
    }

    public bool WriteFile(string fileIdentifier, Stream contents, long user)
    {
        lock (padlock)
        {
            try
            {
                
                // The zeroblob reserves contents.Length bytes so the SqliteBlob opened later,
                // which cannot grow a blob, has room. The second statement returns the new row id
                // used to open it. A duplicate name fails the UNIQUE constraint as a
                // SqliteException, which gives false.
                var cmd = setupQuery(
                    """
                    INSERT INTO FILES (file_name, data, owner_id) VALUES
                    ($fileIdentifier, zeroblob($contentLength), $user);
                    SELECT last_insert_rowid();
                    """,
                    new()
                    {
                        { "$fileIdentifier", fileIdentifier },
                        { "$contentLength", contents.Length.ToString() },
                        { "$user", user.ToString() }
                    });
                long last_file_id = (long)cmd.ExecuteScalar()!;

                using SqliteBlob blob = new SqliteBlob((SqliteConnection)db, "FILES", "data", last_file_id);
                blob.Position = 0;
                // Resetting the source matters because callers such as Startup.readFile pass a
                // stream already at its end. Without this nothing would be copied and the row
                // would stay all zeros.
                contents.Position = 0;
                contents.CopyTo(blob);
                return true;
            } catch (Microsoft.Data.Sqlite.SqliteException)
            {
                return false;
            }
        }
    }

    public byte[] ReadFile(string fileIdentifier, long user_id)
    {
        lock (padlock)
        {
            if (db == null)
            {
                return Array.Empty<byte>();
            }

            DbCommand cmd = db.CreateCommand();
            cmd.CommandText =
                """
                SELECT data, owner_id
                FROM FILES
                WHERE file_name = $fileIdentifier
                LIMIT 1
                """;

            int file_owner = -1;

            MemoryStream file_mstream = new MemoryStream(1024);
            cmd.Parameters.Add(new SqliteParameter("$fileIdentifier", fileIdentifier));
            using (DbDataReader r = cmd.ExecuteReader())
            {
                // With LIMIT 1 the loop runs at most once. When no row matches, the stream stays
                // empty, so an unknown name returns an empty array rather than throwing.
                while (r.Read())
                {
                    file_owner = r.GetInt32(1);

                    // Enforce that the user has access to the data!
                    if (file_owner != user_id)
                    {
                        // A mismatch throws before any bytes are copied, so nothing from another
                        // owner's file is returned.
                        throw new SecurityException("User does not own file!");
                    }

                    using(Stream data = r.GetStream(0))
                    {
                        data.CopyTo(file_mstream);
                    }
                }    
            }

            return file_mstream.ToArray();
        }
    }

    public string[] GetUserFiles(long user_id)
    {
        lock (padlock)
        {
            if (db == null)
            {
                return Array.Empty<string>();
            }

            // At most 50 names fit, and the query's limit 50 keeps out_index inside the array.
            // FindAll at the end drops the unused null slots, so a user with 3 files gets a
            // 3-element array.
            string[] output = new string[50];

            var cmd = setupQuery(
                """
                SELECT file_name
                FROM files
                WHERE owner_id = $user_id
                limit 50;
                """,
                new()
                {
                    { "$user_id", user_id.ToString() }
                });

            try
            {
                int out_index = 0;
                using DbDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    output[out_index] = r.GetString(0);
                    out_index++;
                }
            } catch (Microsoft.Data.Sqlite.SqliteException)
            {
                return Array.Empty<string>();
            }

            return Array.FindAll(output, name => name != null);
        }
    }
}
