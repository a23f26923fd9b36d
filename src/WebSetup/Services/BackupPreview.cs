namespace ElraTro.WebSetup.Services;

/// <summary>
/// A backup opened under an ElraTro_Preview_ name and measured, so RestorePage can show what is
/// in it before the restore is confirmed. DatabaseRestore makes it, confirms it or discards it.
/// </summary>
internal sealed class BackupPreview
{
    /// <summary>The file the user chose (.bak, .mdf or .zip).</summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>How it was opened, as RestorePage shows it: "SQL Server backup", "Database files" or either "(zip)".</summary>
    public string Kind { get; set; } = string.Empty;

    /// <summary>The chosen file's size (with its .ldf for database files).</summary>
    public long SizeBytes { get; set; }

    /// <summary>When the backup was taken (a .bak's header); null for database files.</summary>
    public DateTime? BackupDate { get; set; }

    public string? SourceDatabase { get; set; }
    public string? SourceServer { get; set; }

    /// <summary>The preview database itself, as CompanyDatabases describes a company database.</summary>
    public CompanyDatabase Data { get; set; } = null!;

    // Null where the backup has no such table.
    public int? Users { get; set; }
    public int? Vouchers { get; set; }
    public int? Ledgers { get; set; }
    public int? StockItems { get; set; }
    public DateTime? LastVoucherDate { get; set; }
    public DateTime? LastEnteredAt { get; set; }

    /// <summary>The folder holding the preview's files; null for SQL Server's own data folder.</summary>
    public string? DataFolder { get; set; }

    /// <summary>A database name not yet taken on the server (RestorePage's NameFor).</summary>
    public string SuggestedName { get; set; } = string.Empty;

    public List<PreviewCompany> Companies { get; } = new();

    /// <summary>The name the backup is open under on the server (ElraTro_Preview_...).</summary>
    public string PreviewDatabase { get; set; } = string.Empty;

    /// <summary>The preview's files as the server was told to place them; removed when opening it fails halfway.</summary>
    public List<string> Files { get; } = new();
}

/// <summary>One company in a backup, a row of RestorePage's list.</summary>
internal sealed class PreviewCompany
{
    public string Name { get; set; } = string.Empty;
    public string? Gstin { get; set; }
    public string? State { get; set; }
    public DateTime? FinancialYearFrom { get; set; }
    public int? Vouchers { get; set; }
    public DateTime? LastVoucherDate { get; set; }
}
