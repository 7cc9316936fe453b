global using Xunit;
global using Polyfills;
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EduShareEmisor;

/// <summary>
/// La pizarra que juegan las pruebas, en esta misma máquina: TCP plano en 47240 y, con
/// certificado, TLS en 47243. Lee los marcos de verdad que manda Session.
/// </summary>
internal sealed class TestBoard : IDisposable
{
	public static readonly X509Certificate2 Certificate = new(Path.Combine(AppContext.BaseDirectory, "data", "pizarra.pfx"), "");
	private readonly TcpListener plain = Listen(Link.Port);
	private readonly TcpListener secure;
	private TcpClient client;
	private Stream net;
	public string Greeting;

	public TestBoard(bool tls)
	{
		if (tls)
			secure = Listen(Link.SecurePort);
	}

	private static TcpListener Listen(int port)
	{
		var listener = new TcpListener(IPAddress.Loopback, port);
		listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
		listener.Start();
		return listener;
	}

	/// <summary>Una transmisión hacia esta pizarra, y cómo terminó.</summary>
	public static (Session session, Task<(Outcome outcome, string message)> ended) Begin(string name, bool sound = false, bool allowPlain = false)
	{
		var session = new Session(new Options("127.0.0.1", name, Screen.PrimaryScreen, sound, false, allowPlain));
		var ended = new TaskCompletionSource<(Outcome, string)>();
		session.Ended += (outcome, message) => ended.TrySetResult((outcome, message));
		session.Start();
		return (session, ended.Task);
	}

	/// <summary>Acepta al emisor, lee su saludo y le contesta esas líneas.</summary>
	public void Accept(params string[] answer)
	{
		var accepting = (secure ?? plain).AcceptTcpClientAsync();
		Assert.True(accepting.Wait(10000), "nadie se conectó");
		client = accepting.Result;
		net = client.GetStream();
		net.ReadTimeout = 10000;
		if (secure != null)
		{
			var ssl = new System.Net.Security.SslStream(net);
			ssl.AuthenticateAsServer(Certificate);
			net = ssl;
		}
		var line = new StringBuilder();
		for (int b; (b = net.ReadByte()) > 0 && b != '\n';)
			line.Append((char)b);
		Greeting = line.ToString();
		Send(Encoding.ASCII.GetBytes(string.Concat(answer.Select(a => a + "\n"))));
	}

	/// <summary>Corta la conexión y sigue escuchando.</summary>
	public void Drop() => client.Dispose();

	public void Send(params byte[] command) => net.Write(command, 0, command.Length);

	public (byte kind, byte[] payload) Read()
	{
		var header = new byte[13];
		net.ReadExactly(header);
		var payload = new byte[BinaryPrimitives.ReadUInt32BigEndian(header) - 9];
		net.ReadExactly(payload);
		return (header[4], payload);
	}

	/// <summary>
	/// Lee marcos hasta ver todas esas clases, en cualquier orden, y da el último contenido de
	/// cada una; las clases de los demás van en <paramref name="skipped"/>.
	/// </summary>
	public Dictionary<byte, byte[]> Collect(byte[] kinds, List<byte> skipped = null)
	{
		var found = new Dictionary<byte, byte[]>();
		var deadline = DateTime.UtcNow.AddSeconds(15);
		while (!kinds.All(found.ContainsKey))
		{
			Assert.True(DateTime.UtcNow < deadline, "no llegó la clase de marco esperada");
			var (k, payload) = Read();
			if (kinds.Contains(k))
				found[k] = payload;
			else
				skipped?.Add(k);
		}
		return found;
	}

	public byte[] Until(byte kind, List<byte> skipped = null) => Collect([kind], skipped)[kind];

	/// <summary>El ancho y el alto del SPS de una configuración (el formato del codificador de stubs/Windows).</summary>
	public static (int width, int height) Size(byte[] config)
	{
		var sps = AnnexB.Units(config).First(u => u.Type == 7).Start + 5;
		return (config[sps] << 8 | config[sps + 1], config[sps + 2] << 8 | config[sps + 3]);
	}

	public void Dispose()
	{
		client?.Dispose();
		plain.Stop();
		secure?.Stop();
	}
}
