namespace ElraTro.Licensing
{
    /// <summary>The outcome of checking the licence file on this PC.</summary>
    public enum LicenseState
    {
        Valid,
        Missing,
        Tampered,
        ClockTampered,
        WrongMachine,
        Expired,
        RefreshOverdue
    }
}
