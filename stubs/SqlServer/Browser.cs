// A stand-in for SQL Server Browser: answers SSRP requests on UDP 1434 with this instance's record, so that
// "localhost\INSTANCE" finds the TCP port and a discovery broadcast (0x02) lists the instance.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ElraTro.Stubs.SqlServer;

sealed class Browser
{
    readonly Server _server;
    public Browser(Server server) { _server = server; }

    /// <summary>The record SQL Server Browser sends for an instance: ServerName;...;InstanceName;...;IsClustered;No;Version;...;tcp;PORT;;</summary>
    string Record() =>
        $"ServerName;{Environment.MachineName};InstanceName;{_server.InstanceName};IsClustered;No;Version;{Server.ProductVersion};tcp;{_server.Port};;";

    public static UdpClient Bind(bool anyAddress)
    {
        var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
        udp.Client.Bind(new IPEndPoint(anyAddress ? IPAddress.Any : IPAddress.Loopback, 1434));
        return udp;
    }

    public async Task RunAsync(UdpClient udp, CancellationToken ct)
    {
        using (udp)
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult request;
                try { request = await udp.ReceiveAsync(ct); }
                catch (OperationCanceledException) { return; }
                catch (SocketException) { continue; }
                var reply = Answer(request.Buffer);
                if (reply == null) continue;
                _server.Log($"browser: 0x{request.Buffer[0]:X2} from {request.RemoteEndPoint}");
                try { await udp.SendAsync(reply, reply.Length, request.RemoteEndPoint); }
                catch (SocketException) { }
            }
        }
    }

    byte[] Answer(byte[] request)
    {
        if (request.Length == 0) return null;
        switch (request[0])
        {
            case 0x02: // CLNT_BCAST_EX: every instance on the network (LanDiscovery)
                return Response(Record());
            case 0x04: // CLNT_UCAST_INST: one instance by name (ASCII, up to a NUL), as SqlClient asks
            {
                string name = Encoding.ASCII.GetString(request, 1, request.Length - 1).Split('\0')[0];
                return name.Equals(_server.InstanceName, StringComparison.OrdinalIgnoreCase) ? Response(Record()) : null;
            }
            default:
                return null; // a real Browser ignores what it does not understand
        }
    }

    static byte[] Response(string text)
    {
        var data = Encoding.ASCII.GetBytes(text);
        var packet = new byte[data.Length + 3];
        packet[0] = 0x05; // SVR_RESP
        packet[1] = (byte)data.Length; packet[2] = (byte)(data.Length >> 8);
        data.CopyTo(packet, 3);
        return packet;
    }
}
