/*
 * Checks a SqlLogin by connecting to master and reading, in one query, whether it is a sysadmin,
 * whether it may create databases, and which product version is running. The outcome becomes a
 * SqlProbeResult with a message for the user. Connection failures come back as results rather than
 * exceptions: refused logins get LoginRefused and advice matched to the sign-in mode and error
 * number, and any other exception gets a plain failure message. EnsureAsync turns a failed result
 * into an exception for callers such as SqlAccess, which checks a freshly created app login.
 */
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace ElraTro.WebSetup.Services
{
    internal static class SqlProbe
    {
        public static async Task<SqlProbeResult> TestAsync(SqlLogin login)
        {
            try
            {
                using (SqlConnection connection = await login.OpenAsync("master", 15))
                using (SqlCommand command = new SqlCommand(
                    "SELECT IS_SRVROLEMEMBER('sysadmin'), " +
                    "HAS_PERMS_BY_NAME(NULL, NULL, 'CREATE ANY DATABASE'), " +
                    "CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(64))", connection))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    SqlProbeResult result = new SqlProbeResult { Ok = true };
                    // If no row comes back, Ok stays true and both rights flags stay false.
                    if (await reader.ReadAsync())
                    {
                        // A NULL from the server check counts as no, and Convert.ToInt32 accepts
                        // whatever integer type the column arrives as.
                        result.IsSysAdmin = !reader.IsDBNull(0) && Convert.ToInt32(reader.GetValue(0)) == 1;
                        // A sysadmin is reported as able to create databases even when the
                        // permission column reads 0 or NULL.
                        result.CanCreateDatabase = result.IsSysAdmin ||
                                                   (!reader.IsDBNull(1) && Convert.ToInt32(reader.GetValue(1)) == 1);
                        result.Version = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                    }
                    result.Message = "Connected to " + login.Server + " with " + login.Describe +
                                     (result.IsSysAdmin ? " (administrator)." :
                                      result.CanCreateDatabase ? " (can create databases)." :
                                      " (limited rights - it can only use existing databases).");
                    SetupLog.Info("SQL test " + login + ": OK sysadmin=" + result.IsSysAdmin +
                                  " create=" + result.CanCreateDatabase + " version=" + result.Version);
                    return result;
                }
            }
            catch (SqlException ex) when (ex.Number == 18456 || ex.Number == 18452 || ex.Number == 18470)
            {
                // Only the three listed numbers reach this branch, and other SqlExceptions fall
                // through to the general handler. With Windows sign-in, all three give the same
                // advice to switch to a SQL login. With a SQL login, 18470 reports the login as
                // disabled, 18452 as Windows-only, and 18456 as a wrong user name or password.
                SetupLog.Warn("SQL test " + login + ": login refused (" + ex.Number + ")");
                return new SqlProbeResult
                {
                    LoginRefused = true,
                    Message = login.WindowsAuth
                        ? login.Server + " does not let this Windows account sign in. " +
                          "Choose \"SQL Server login\" and enter the user name and password of that SQL Server " +
                          "(often 'sa' - ask whoever installed it)."
                        : ex.Number == 18470
                            ? "The SQL login '" + login.User + "' is disabled on " + login.Server + ". " +
                              "Enable it in SQL Server Management Studio or use another login."
                        : ex.Number == 18452
                            ? login.Server + " accepts Windows sign-in only. " +
                              "Choose \"Windows sign-in\" (run setup as the Windows user that manages SQL Server)."
                        : login.Server + " refused the SQL login '" + login.User + "'. " +
                          "Check the user name and password (they are case-sensitive)."
                };
            }
            catch (Exception ex)
            {
                SetupLog.Warn("SQL test " + login + ": " + ex.Message);
                // Ok is not set here, so EnsureAsync treats this result as a failure.
                return new SqlProbeResult { Message = "Could not connect to " + login.Server + ": " + ex.Message };
            }
        }

        public static async Task EnsureAsync(SqlLogin login)
        {
            SqlProbeResult result = await TestAsync(login);
            // The exception carries the probe's own message, so callers see the same text the user
            // would.
            if (!result.Ok)
                throw new InvalidOperationException(result.Message);
        }
    }
}
