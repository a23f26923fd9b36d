namespace ElraTro.WebSetup.Services;

/// <summary>
/// How this PC uses ElraTro: on its own, as the LAN server that other PCs share, as a LAN client
/// of such a server, or as a client of an online server.
/// </summary>
internal enum InstallMode
{
    Standalone,
    LanServer,
    LanClient,
    OnlineVps,
}
