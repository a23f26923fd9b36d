using System;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ElraTro.WebSetup.Services
{
    /// <summary>
    /// Makes sure the web site can use the ElraTro database,
    /// whichever way the customer signed in to SQL Server.
    /// </summary>
    internal static class SqlAccess
    {
        public const string AppLogin = "elratro_app";

        /// <summary>
        /// Gives the web site everything it needs.
        /// </summary>
        public static async Task<SqlLogin> GrantAppAccessAsync(SqlLogin admin, string database, string desktopUser)
        {
            // With Windows sign-in, the site keeps the admin connection. Granting the desktop user
            // is best effort, and a failure is only logged.
            if (admin.WindowsAuth)
            {
                if (!string.IsNullOrWhiteSpace(desktopUser))
                {
                    try
                    {
                        await GrantOwnerAsync(admin, database, desktopUser, windowsLogin: true, password: null);
                        SetupLog.Info("Windows user " + desktopUser + " can use " + database);
                    }
                    catch (Exception ex)
                    {
                        SetupLog.Warn("Could not give " + desktopUser + " access to " + database + ": " + ex.Message);
                    }
                }
                return admin;
            }

            // A new password is made on every run. An existing elratro_app login is reset to
            // it.
            string password = NewPassword();
            try
            {
                await GrantOwnerAsync(admin, database, AppLogin, windowsLogin: false, password: password);

                SqlLogin app = new SqlLogin(admin.Server, AppLogin, password);
                // Confirms the new login really signs in before handing it back. Any failure falls
                // back to the admin login.
                await SqlProbe.EnsureAsync(app);
                SetupLog.Info("ElraTro login " + AppLogin + " owns " + database + " on " + admin.Server);
                return app;
            }
            catch (Exception ex)
            {
                SetupLog.Warn("Could not create the " + AppLogin + " login (" + ex.Message +
                              ") - ElraTro uses the login given in setup.");
                return admin;
            }
        }

        /// <summary>
        /// Creates the database unless one of that name exists (false then). With a data folder its
        /// data and log files are placed there as name.mdf and name_log.ldf; without one SQL
        /// Server uses its own data folder.
        /// </summary>
        public static async Task<bool> EnsureDatabaseAsync(SqlLogin admin, string database, string dataFolder)
        {
            using (SqlConnection connection = await admin.OpenAsync("master", 30))
            {
                object id = await ScalarAsync(connection, "SELECT DB_ID(@u)", database);
                if (id != null && id is not DBNull)
                {
                    SetupLog.Info("Database " + database + " already exists on " + admin.Server);
                    return false;
                }

                // DDL takes no parameters: the name is bracket-quoted, the logical names and file
                // paths are literals through EscapeLiteral.
                string sql = "CREATE DATABASE " + Quote(database);
                if (!string.IsNullOrWhiteSpace(dataFolder))
                {
                    string mdf = Path.Combine(dataFolder, database + ".mdf");
                    string ldf = Path.Combine(dataFolder, database + "_log.ldf");
                    sql += " ON PRIMARY (NAME = N'" + EscapeLiteral(database) + "', FILENAME = N'" + EscapeLiteral(mdf) + "')" +
                           " LOG ON (NAME = N'" + EscapeLiteral(database + "_log") + "', FILENAME = N'" + EscapeLiteral(ldf) + "')";
                }
                await ExecAsync(connection, sql, 300);
                SetupLog.Info("Created database " + database + " on " + admin.Server +
                              (string.IsNullOrWhiteSpace(dataFolder) ? " in SQL Server's data folder" : " in " + dataFolder));
                return true;
            }
        }

        /// <summary>
        /// Owns the database and may create objects in it. dbCreator false leaves the login out of
        /// [dbcreator] (the LAN login, LanServerSetup).
        /// </summary>
        internal static async Task GrantOwnerAsync(SqlLogin admin, string database, string login, bool windowsLogin,
            string password, bool dbCreator = true)
        {
            using (SqlConnection connection = await admin.OpenAsync("master", 30))
            {
                // SUSER_ID returns NULL, read as DBNull, when no such login exists.
                object id = await ScalarAsync(connection,
                    "SELECT SUSER_ID(@u)", login);
                bool exists = id != null && id is not DBNull;

                if (windowsLogin)
                {
                    if (!exists)
                        await ExecAsync(connection, "CREATE LOGIN " + Quote(login) + " FROM WINDOWS", 60);
                }
                else
                {
                    // Policy and expiration checks are off so that a later expiry cannot lock the
                    // site out.
                    string passwordClause = "PASSWORD = N'" + EscapeLiteral(password) + "', " +
                                            "CHECK_POLICY = OFF, CHECK_EXPIRATION = OFF";
                    await ExecAsync(connection, exists
                        ? "ALTER LOGIN " + Quote(login) + " WITH " + passwordClause
                        : "CREATE LOGIN " + Quote(login) + " WITH " + passwordClause, 60);
                    // Re-enables a login that was disabled, which would otherwise fail with error
                    // 18470.
                    await ExecAsync(connection, "ALTER LOGIN " + Quote(login) + " ENABLE", 60);
                }

                if (dbCreator)
                    await ExecAsync(connection, "ALTER SERVER ROLE [dbcreator] ADD MEMBER " + Quote(login), 60);
            }

            using (SqlConnection connection = await admin.OpenAsync(database, 30))
            {
                // A login that owns the database maps to the user dbo, so the lookup goes by SID,
                // not by name.
                string user = await ScalarAsync(connection,
                    "SELECT name FROM sys.database_principals WHERE sid = SUSER_SID(@u)", login) as string;

                if (user == null)
                {
                    // A user left behind by an earlier attempt keeps the name and only needs the login.
                    string orphanName = await ScalarAsync(connection,
                        "SELECT name FROM sys.database_principals " +
                        "WHERE name = @u AND type IN ('S', 'U')", login) as string;
                    await ExecAsync(connection, orphanName != null
                        ? "ALTER USER " + Quote(orphanName) + " WITH LOGIN = " + Quote(login)
                        : "CREATE USER " + Quote(login) + " FOR LOGIN " + Quote(login), 60);
                    user = orphanName ?? login;
                }

                // dbo cannot be added to db_owner because it already holds those rights.
                if (!string.Equals(user, "dbo", StringComparison.OrdinalIgnoreCase))
                    await ExecAsync(connection, "ALTER ROLE [db_owner] ADD MEMBER " + Quote(user), 60);

                // A failure to set the default database is only logged and does not stop setup.
                if (!windowsLogin)
                    await ExecAsync(connection, "ALTER LOGIN " + Quote(login) +
                                                " WITH DEFAULT_DATABASE = " + Quote(database), 60,
                        ignoreErrors: true);
            }
        }

        private static async Task<object> ScalarAsync(SqlConnection connection, string sql, string value)
        {
            using (SqlCommand command = new SqlCommand(sql, connection) { CommandTimeout = 60 })
            {
                // Only lookups are parameterized. DDL cannot take parameters, so names there go
                // through Quote.
                command.Parameters.AddWithValue("@u", value);
                return await command.ExecuteScalarAsync();
            }
        }

        /// <summary>A strong password SQL Server will accept (mixed case, digits, symbol, no quotes).</summary>
        private static string NewPassword()
        {
            byte[] bytes = new byte[24];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // 24 bytes give 32 Base64 characters, 37 in all. The fixed "Ec!" and "7q" guarantee
            // upper case, lower case, a symbol and a digit.
            return "Ec!" + Convert.ToBase64String(bytes).Replace('+', 'x').Replace('/', 'y').TrimEnd('=') + "7q";
        }

        internal static async Task ExecAsync(SqlConnection connection, string sql, int timeout, bool ignoreErrors = false)
        {
            try
            {
                using (SqlCommand command = new SqlCommand(sql, connection) { CommandTimeout = timeout })
                    await command.ExecuteNonQueryAsync();
            }
            catch (SqlException ex) when (ignoreErrors)
            {
                SetupLog.Warn("SQL (ignored): " + ex.Message);
            }
        }

        public static string Quote(string name)
        {
            // Closing brackets are doubled, so a]b becomes [a]]b].
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>Makes a string safe to place between single quotes inside a script literal.</summary>
        internal static string EscapeLiteral(string value)
        {
            // Quotes are doubled, so O'Brien becomes O''Brien.
            return value.Replace("'", "''");
        }
    }
}
