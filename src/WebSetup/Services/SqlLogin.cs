namespace ElraTro.WebSetup.Services;

using System.Data.SqlClient;

/// <summary>
/// How the setup connects to SQL Server: Windows sign-in (integrated) or a SQL login (user name and password).
/// </summary>
internal sealed class SqlLogin
{
    /// <summary>
    /// A blank or whitespace user means Windows sign-in, and then Password is null. A SQL login
    /// always has a password, empty if none was given.
    /// </summary>
    public SqlLogin(string? server, string? user = null, string? password = null)
    {
        Server = server;
        User = string.IsNullOrWhiteSpace(user) ? null : user.Trim();
        Password = User is null ? null : password ?? string.Empty;
    }

    public string? Server { get; }
    public string? User { get; }
    public string? Password { get; }
    public bool WindowsAuth => User is null;
    public string Describe => WindowsAuth ? "Windows sign-in" : $"SQL login '{User}'";

    /// <summary>The Windows-sign-in login to a server - what the setup starts with before the user enters a login.</summary>
    public static SqlLogin Windows(string? server) => new(server);

    /// <summary>
    /// timeoutSeconds only limits opening the connection. ApplicationName makes setup's sessions
    /// recognizable on the server.
    /// </summary>
    public string ConnectionString(string database = "master", int timeoutSeconds = 30)
    {
        var csb = new SqlConnectionStringBuilder
        {
            DataSource = Server,
            InitialCatalog = database,
            ConnectTimeout = timeoutSeconds,
            ApplicationName = "ElraTro Setup",
            TrustServerCertificate = true
        };
        if (WindowsAuth)
        {
            csb.IntegratedSecurity = true;
        }
        else
        {
            csb.IntegratedSecurity = false;
            csb.UserID = User;
            csb.Password = Password ?? string.Empty;
        }
        return csb.ConnectionString;
    }

    /// <summary>Opens a connection or throws with the server's own error message (login failure, unreachable server).</summary>
    public async Task<SqlConnection> OpenAsync(string database = "master", int timeoutSeconds = 30)
    {
        // If opening fails, the connection is disposed here. On success, the caller owns it and
        // must dispose it.
        var c = new SqlConnection(ConnectionString(database, timeoutSeconds));
        try { await c.OpenAsync(); }
        catch
        {
            c.Dispose();
            throw;
        }
        return c;
    }

    public override string ToString() => $"{Server} ({Describe})";
}

internal sealed class SqlProbeResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public bool IsSysAdmin { get; set; }
    public bool CanCreateDatabase { get; set; }

    /// <summary>The server answered but refused these login details (wrong password / login disabled) - not a sign that SQL Server is missing.</summary>
    public bool LoginRefused { get; set; }
}
