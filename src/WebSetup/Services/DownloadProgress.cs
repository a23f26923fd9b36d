using System;

namespace ElraTro.WebSetup.Services
{
    /// <summary>How far a download is: bytes so far, the total (0 or less when unknown) and the rate.</summary>
    internal sealed class DownloadProgress
    {
        public DownloadProgress(long bytes, long total, double bytesPerSecond)
        {
            Bytes = bytes;
            Total = total;
            BytesPerSecond = bytesPerSecond;
        }

        public long Bytes { get; }
        public long Total { get; }
        public double BytesPerSecond { get; }

        /// <summary>0-100, or -1 when the total is unknown (the pages then show a moving bar).</summary>
        public int Percent => Total > 0 ? (int)Math.Min(100, Bytes * 100 / Total) : -1;

        /// <summary>The progress line, e.g. "12.3 of 45.6 MB  (27%)  -  1.2 MB/s, about 28 s left".</summary>
        public override string ToString()
        {
            var text = Total > 0
                ? string.Format("{0:0.0} of {1:0.0} MB  ({2}%)", Mb(Bytes), Mb(Total), Percent)
                : string.Format("{0:0.0} MB", Mb(Bytes));
            if (BytesPerSecond > 0)
            {
                text += string.Format("  -  {0:0.0} MB/s", Mb((long)BytesPerSecond));
                if (Total > Bytes)
                {
                    var left = TimeSpan.FromSeconds(Math.Ceiling((Total - Bytes) / BytesPerSecond));
                    text += left.TotalMinutes >= 1
                        ? string.Format(", about {0} min left", (int)Math.Ceiling(left.TotalMinutes))
                        : string.Format(", about {0} s left", (int)left.TotalSeconds);
                }
            }
            return text;
        }

        private static double Mb(long bytes) => bytes / 1024.0 / 1024.0;
    }
}
