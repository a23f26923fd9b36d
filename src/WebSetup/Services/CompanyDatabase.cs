namespace ElraTro.WebSetup.Services;

/// <summary>
/// One ElraTro company database on a SQL Server, as CompanyDatabases lists it: DatabasePage offers
/// it to continue with, RestorePage and ReadyPage show a restored one.
/// </summary>
internal sealed class CompanyDatabase
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Rows in the desktop program's company table; 0 before a company was set up.</summary>
    public int Companies { get; set; }

    /// <summary>The ElraTro version that last opened the database (its LAN profile's AppVersion); null when not recorded.</summary>
    public string? AppVersion { get; set; }

    /// <summary>The last migration applied to the database (e.g. 20260513150742_AddLockedEdit); null when none.</summary>
    public string? LastMigration { get; set; }

    /// <summary>DatabasePage's list shows the entry itself.</summary>
    public override string ToString()
        => Name + "   (" + Companies + (Companies == 1 ? " company" : " companies")
           + (AppVersion is null ? string.Empty : ", ElraTro " + AppVersion) + ")";
}
