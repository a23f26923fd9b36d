namespace ElraTro.Licensing
{
    /// <summary>How one line of the pre-install report scored.</summary>
    public enum AuditLevel
    {
        Ok,
        Pass,
        Info,
        Warn,
        Fail,
        Error
    }
}
