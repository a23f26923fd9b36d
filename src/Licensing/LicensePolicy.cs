using System;

namespace ElraTro.Licensing
{
    /// <summary>
    /// Fixed licensing settings: an enforcement switch and the minimum gap between server
    /// check-ins.
    /// </summary>
    public static class LicensePolicy
    {
        public const bool Enforce = true;


        public static readonly TimeSpan CheckInInterval = TimeSpan.FromHours(6);
    }
}
