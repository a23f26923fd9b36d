/*
 * Finds SQL Server instances on the local networks with the SQL Server Browser protocol. FindAsync
 * sends a one-byte request to UDP port 1434 at the global broadcast address and at each active
 * IPv4 subnet's broadcast address from BroadcastAddresses. It then collects replies until the
 * listening time runs out. Parse splits each reply into instances named server or server\instance,
 * and FriendlyVersion turns the major version into a release year. Instances heard more than once
 * are merged by name and returned sorted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ElraTro.Desktop.Setup;

namespace ElraTro.WebSetup.Services
{
    /// <summary>One SQL Server instance answering the discovery broadcast.</summary>
    internal sealed class DiscoveredSqlServer
    {
        /// <summary>
        /// Name or name\instance as built by Parse; FindAsync uses it as the key when merging
        /// replies.
        /// </summary>
        public string Server { get; set; } = string.Empty;
        /// <summary>Major version as a year, e.g. "2025" ("2022", "2019" ...).</summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// Display text; without a version only the server name is shown.
        /// </summary>
        public override string ToString() => string.IsNullOrEmpty(Version) ? Server : Server + "    (SQL Server " + Version + ")";
    }

    /// <summary>
    /// Finds SQL Servers on the local network the way SSMS' "Browse for
    /// Servers" does: a UDP 1434 broadcast, answered by every instance with
    /// its name, instance and version.
    /// </summary>
    internal static class LanDiscovery
    {
        /// <summary>Broadcast and collect every instance that answers within a few seconds.</summary>
        public static async Task<List<DiscoveredSqlServer>> FindAsync(TimeSpan listenFor)
        {
            // Keyed by server text, ignoring case, so an instance heard through several interfaces
            // is listed once and its last reply wins.
            var found = new Dictionary<string, DiscoveredSqlServer>(StringComparer.OrdinalIgnoreCase);
            // Port 0 lets the operating system choose the local port, and replies come back to
            // that port.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true })
            {
                // 0x02 - ask all instances (CLNT_BCAST_EX)
                var request = new byte[] { 0x02 };
                foreach (var target in BroadcastAddresses())
                {
                    // A failed send to one address is logged and the remaining addresses are still
                    // tried.
                    try { await udp.SendAsync(request, request.Length, new IPEndPoint(target, 1434)); }
                    catch (Exception ex) { SetupLog.Warn(string.Format("SQL discovery send to {0}: {1}", target, ex.Message)); }
                }

                var until = DateTime.UtcNow + listenFor;
                while (DateTime.UtcNow < until)
                {
                    var receive = udp.ReceiveAsync();
                    // Each pass waits for one datagram or the time left; the delay is clamped at
                    // zero because Task.Delay rejects negative spans other than -1 ms.
                    var done = await Task.WhenAny(receive, Task.Delay(until - DateTime.UtcNow > TimeSpan.Zero
                        ? until - DateTime.UtcNow : TimeSpan.Zero));
                    // On timeout the loop ends and the still-pending receive is left behind when
                    // the client is disposed.
                    if (done != receive) break;
                    try
                    {
                        // Result does not block here because WhenAny reported the receive as
                        // completed; a faulted or malformed reply is logged and skipped.
                        foreach (var s in Parse(receive.Result.Buffer))
                            found[s.Server] = s;
                    }
                    catch (Exception ex) { SetupLog.Warn("SQL discovery reply ignored: " + ex.Message); }
                }
                SetupLog.Info("LAN SQL servers: " + (found.Count == 0 ? "none" : string.Join(", ", found.Keys)));
                return found.Values.OrderBy(s => s.Server, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        /// <summary>The instances listed in one SVR_RESP reply.</summary>
        internal static IEnumerable<DiscoveredSqlServer> Parse(byte[] buffer)
        {
            // Text starts at offset 3, after the type byte and the two-byte length.
            if (buffer.Length < 4 || buffer[0] != 0x05) yield break; // SVR_RESP
            var text = Encoding.ASCII.GetString(buffer, 3, buffer.Length - 3);
            // Instances are separated by ";;", and each one is a flat key;value;key;value list;
            // e.g. ServerName;A;InstanceName;B becomes A\B.
            foreach (var record in text.Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = record.Split(';');
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Takes fields in pairs, so a trailing key with no value is dropped.
                for (int i = 0; i + 1 < fields.Length; i += 2) values[fields[i]] = fields[i + 1];
                if (!values.TryGetValue("ServerName", out var name) || string.IsNullOrWhiteSpace(name)) continue;
                values.TryGetValue("InstanceName", out var instance);
                values.TryGetValue("Version", out var version);
                yield return new DiscoveredSqlServer
                {
                    Server = string.IsNullOrEmpty(instance) || instance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                        ? name : name + "\\" + instance,
                    Version = FriendlyVersion(version)
                };
            }
        }

        private static string FriendlyVersion(string version)
        {
            // Only the part before the first dot is looked up, e.g. a version starting with 15.
            // shows as 2019; unknown majors show the full version string.
            switch ((version ?? string.Empty).Split('.')[0])
            {
                case "17": return "2025";
                case "16": return "2022";
                case "15": return "2019";
                case "14": return "2017";
                case "13": return "2016";
                case "12": return "2014";
                case "11": return "2012";
                default: return version ?? string.Empty;
            }
        }

        /// <summary>The global broadcast plus the broadcast address of every
        /// active IPv4 network.</summary>
        private static IEnumerable<IPAddress> BroadcastAddresses()
        {
            var targets = new List<IPAddress> { IPAddress.Broadcast };
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                    foreach (var ip in nic.GetIPProperties().UnicastAddresses
                        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && a.IPv4Mask != null))
                    {
                        var addr = ip.Address.GetAddressBytes();
                        var mask = ip.IPv4Mask.GetAddressBytes();
                        var broadcast = new byte[4];
                        for (int i = 0; i < 4; i++) broadcast[i] = (byte)(addr[i] | ~mask[i]);
                        targets.Add(new IPAddress(broadcast));
                    }
            }
            catch (Exception ex) { SetupLog.Warn("Network list: " + ex.Message); }
            // Distinct removes repeats when two interfaces sit on the same subnet.
            return targets.Distinct();
        }
    }
}
