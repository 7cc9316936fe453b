using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace EduShareEmisor;

/// <summary>
/// Busca los centros de difusión que hay en la red, para que nadie tenga que aprenderse un número.
///
/// Se pregunta por difusión y cada uno contesta con su puerto y su nombre:
/// EDUSHARE? / EDUSHARE x puerto nombre. El nombre viene codificado como URL.
/// </summary>
static class Finder
{
    const int Port = 47241;
    const int Rounds = 3; // el paquete se pierde a veces y contestan a ráfagas
    const int RoundMs = 800;
    const int MaxName = 40;
    static readonly byte[] Ask = Encoding.ASCII.GetBytes("EDUSHARE?");

    public record Panel(string Name, IPAddress Address, int Port);

    public static List<Panel> Search()
    {
        // Results are keyed by sender address, so the same hub answering several rounds or on both
        // broadcast addresses appears once, holding its latest reply.
        var found = new Dictionary<IPAddress, Panel>();
        var sockets = Addresses().Select(Open).ToList();
        if (sockets.Count == 0)
        {
            return [];
        }
        // Se manda al difusor general y al de la subred de cada interfaz: en algunas redes el general no
        // llega; si llegan los dos, la segunda respuesta del mismo emisor repite.
        for (int r = 0; r < Rounds; r++)
        {
            foreach (var (socket, broadcast) in sockets)
            {
                // Distinct avoids sending twice when the subnet broadcast already equals
                // 255.255.255.255.
                foreach (var target in new[] { IPAddress.Broadcast, broadcast }.Distinct())
                {
                    try
                    {
                        socket.SendTo(Ask, new IPEndPoint(target, Port));
                    }
                    catch (SocketException)
                    {
                    }
                }
            }
            var deadline = Environment.TickCount64 + RoundMs;
            while (Environment.TickCount64 < deadline)
            {
                var ready = sockets.Select(s => s.Socket).ToList();
                // The timeout is in microseconds, so 100,000 is 100 ms. Select leaves in the list
                // only the sockets that have data.
                Socket.Select(ready, null, null, 100_000);
                foreach (var socket in ready)
                {
                    Read(socket, found);
                }
            }
        }
        sockets.ForEach(s => s.Socket.Dispose());
        return found.Values.OrderBy(p => p.Name).ToList();
    }

    static void Read(Socket socket, Dictionary<IPAddress, Panel> found)
    {
        var data = new byte[512];
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        int n;
        try
        {
            n = socket.ReceiveFrom(data, ref from);
        }
        catch (SocketException)
        {
            return;
        }
        // The limit of 4 puts everything after the port into the name field.
        var parts = Encoding.UTF8.GetString(data, 0, n).Trim().Split(' ', 4);
        // Replies with a wrong prefix, a missing field or a non-numeric port are ignored.
        if (parts.Length == 4 && parts[0] == "EDUSHARE" && int.TryParse(parts[2], out var port))
        {
            var source = ((IPEndPoint)from).Address;
            found[source] = new Panel(Clean(WebUtility.UrlDecode(parts[3])), source, port);
        }
    }

    // Lo que manda cualquiera se le muestra a los demás en sus propias pantallas: sin letras de control ni
    // de esas "de formato" —se usan para poner un carácter que no se ve en medio de otro—, y con un largo máximo.
    static string Clean(string name)
    {
        var inert = new string(name.Where(c => !char.IsControl(c) && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format).ToArray());
        // Names longer than 40 characters are cut, never rejected.
        return inert.Length <= MaxName ? inert : inert[..MaxName];
    }

    static (Socket Socket, IPAddress Broadcast) Open((IPAddress Own, IPAddress Broadcast) local)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = true };
        // Binding to each interface's own address makes the broadcast leave through that
        // interface.
        socket.Bind(new IPEndPoint(local.Own, 0));
        return (socket, local.Broadcast);
    }

    static IEnumerable<(IPAddress Own, IPAddress Broadcast)> Addresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses, (nic, unicast) => (nic, unicast))
            .Where(i => i.unicast.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(i => (i.unicast.Address, BroadcastOf(i.unicast.Address, i.unicast.IPv4Mask)));

    static IPAddress BroadcastOf(IPAddress address, IPAddress mask)
    {
        var b = address.GetAddressBytes();
        var m = mask.GetAddressBytes();
        for (int i = 0; i < 4; i++)
        {
            b[i] |= (byte)~m[i];
        }
        return new IPAddress(b);
    }
}
