// Hace de receptor EduShare de la pizarra del aula: contesta a la búsqueda por UDP, acepta una
// transmisión (TLS o TCP), muestra lo que llega, guarda la última imagen en PNG y manda las
// órdenes que se escriben en la consola.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

string Opt(string name, string value)
{
	var i = Array.IndexOf(args, name);
	return i >= 0 && i + 1 < args.Length ? args[i + 1] : value;
}

var name = Opt("--nombre", "Pizarra de prueba");
var answer = Opt("--respuesta", "OK").ToUpperInvariant();
var pfx = Opt("--cert", "pizarra.pfx");
var png = Opt("--imagen", "pizarra.png");
var tls = !args.Contains("--sin-tls");

X509Certificate2 cert = null;
if (tls)
{
	if (args.Contains("--nuevo-cert") || !File.Exists(pfx))
	{
		using var rsa = RSA.Create(2048);
		var req = new CertificateRequest("CN=edushare", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		using var made = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
		File.WriteAllBytes(pfx, made.Export(X509ContentType.Pfx));
		Console.WriteLine($"Certificado nuevo en {pfx}");
	}
	cert = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
	Console.WriteLine($"Huella SHA-256: {Convert.ToHexString(cert.GetCertHash(HashAlgorithmName.SHA256))}");
}

Console.WriteLine("""
Órdenes (una por línea):
  K                  pedir un cuadro clave
  Q lado fps kbps    pedir otra calidad
  F id acción x y    un dedo (acción 0 baja, 1 mueve, 2 sube; x, y 0..65535)
  A                  pedir sonido AAC
  T                  T y cinco ceros
  B                  despedirse
  callar / hablar    dejar / volver a mandar H cada segundo
  cortar             cortar la conexión
""");

Stream cur = null; // la conexión aceptada, para las órdenes y las H
TcpClient client = null;
var cut = false;
var talk = true;
var one = new object(); // una conexión a la vez
var gate = new object(); // las escrituras
var count = new Dictionary<byte, int>();
double peak = 0;
int w = 0, h = 0;
(int w, int h, byte[] z)? pic = null; // el último IDR, aún sin decodificar
var shown = "";

void Send(params byte[] b)
{
	lock (gate)
	{
		try
		{
			cur?.Write(b);
		}
		catch (Exception ex)
		{
			Console.WriteLine($"No se pudo enviar: {ex.Message}");
		}
	}
}

// Busca las NAL (00 00 00 01), quita los 00 00 03 y anota el tamaño del SPS y el último IDR.
string Units(byte[] a)
{
	var seen = "";
	for (int i = 0; i + 4 <= a.Length;)
	{
		if (!(a[i] == 0 && a[i + 1] == 0 && a[i + 2] == 0 && a[i + 3] == 1))
		{
			i++;
			continue;
		}
		var end = i + 4;
		while (end + 4 <= a.Length && !(a[end] == 0 && a[end + 1] == 0 && a[end + 2] == 0 && a[end + 3] == 1))
			end++;
		if (end + 4 > a.Length)
			end = a.Length;
		var nal = new MemoryStream();
		var zeros = 0;
		for (var j = i + 5; j < end; j++)
		{
			if (zeros >= 2 && a[j] == 3)
			{
				zeros = 0;
				continue;
			}
			nal.WriteByte(a[j]);
			zeros = a[j] == 0 ? zeros + 1 : 0;
		}
		var p = nal.ToArray();
		var type = a[i + 4] & 0x1F;
		if (type == 7)
		{
			w = p[0] << 8 | p[1];
			h = p[2] << 8 | p[3];
			seen += $" SPS {w}x{h}";
		}
		else if (type == 5)
			pic = (w, h, p);
		i = end;
	}
	return seen;
}

void Picture((int w, int h, byte[] z) f)
{
	var nv = new byte[f.w * f.h * 3 / 2];
	new DeflateStream(new MemoryStream(f.z), CompressionMode.Decompress).ReadExactly(nv);
	var raw = new MemoryStream();
	using (var zs = new ZLibStream(raw, CompressionLevel.Fastest, true))
		for (var y = 0; y < f.h; y++)
		{
			zs.WriteByte(0);
			for (var x = 0; x < f.w; x++)
			{
				var c = 1.164 * (nv[y * f.w + x] - 16);
				var uv = f.w * f.h + y / 2 * f.w + (x & ~1);
				int u = nv[uv] - 128, v = nv[uv + 1] - 128;
				foreach (var k in new[] { c + 1.596 * v, c - 0.813 * v - 0.391 * u, c + 2.018 * u })
					zs.WriteByte((byte)Math.Clamp(k, 0, 255));
			}
		}
	var head = new byte[13];
	BinaryPrimitives.WriteInt32BigEndian(head, f.w);
	BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(4), f.h);
	head[8] = 8;
	head[9] = 2; // RGB
	var file = new MemoryStream();
	file.Write([137, 80, 78, 71, 13, 10, 26, 10]);
	foreach (var (t, d) in new[] { ("IHDR", head), ("IDAT", raw.ToArray()), ("IEND", Array.Empty<byte>()) })
	{
		var chunk = Encoding.ASCII.GetBytes(t).Concat(d).ToArray();
		var n = new byte[4];
		BinaryPrimitives.WriteInt32BigEndian(n, d.Length);
		file.Write(n);
		file.Write(chunk);
		uint crc = ~0u;
		foreach (var b in chunk)
		{
			crc ^= b;
			for (var k = 0; k < 8; k++)
				crc = crc >> 1 ^ 0xEDB88320 & (0 - (crc & 1));
		}
		BinaryPrimitives.WriteUInt32BigEndian(n, ~crc);
		file.Write(n);
	}
	File.WriteAllBytes(png, file.ToArray());
	if (shown != $"{f.w}x{f.h}")
		Console.WriteLine($"Imagen {shown = $"{f.w}x{f.h}"} guardada en {png}");
}

void Handle(TcpClient c, bool secure)
{
	lock (one)
	{
		using (client = c)
		{
			var why = "el emisor cerró la conexión";
			cut = false;
			try
			{
				Stream s = c.GetStream();
				Console.WriteLine($"Conexión {(secure ? "TLS" : "sin cifrar")} de {c.Client.RemoteEndPoint}");
				if (secure)
				{
					var ssl = new SslStream(s);
					ssl.AuthenticateAsServer(cert);
					s = ssl;
				}
				var line = new StringBuilder();
				for (int b; (b = s.ReadByte()) >= 0 && b != '\n';)
					line.Append((char)b);
				Console.WriteLine($"Saludo: {line}");
				s.Write(Encoding.ASCII.GetBytes(answer == "FULL" ? "BUSY\nFULL\n" : answer + "\n"));
				if (answer != "OK")
				{
					why = $"se contestó {answer}";
					return;
				}
				cur = s;
				var len = new byte[4];
				while (true)
				{
					s.ReadExactly(len);
					var frame = new byte[BinaryPrimitives.ReadUInt32BigEndian(len)];
					s.ReadExactly(frame);
					var kind = frame[0];
					var p = frame[9..];
					switch (kind)
					{
						case 0:
							Console.WriteLine($"Configuración ({p.Length} bytes):{Units(p)}");
							break;
						case 3:
							Console.WriteLine($"Capacidades: {p[0]} (dedos {p[0] & 1}, calidad {p[0] >> 1 & 1}, AAC {p[0] >> 2 & 1})");
							break;
						case 7:
							Console.WriteLine($"Tasa: {BinaryPrimitives.ReadUInt32BigEndian(p)} kbps");
							break;
						default:
							lock (count)
							{
								count[kind] = count.GetValueOrDefault(kind) + 1;
								if (kind == 1)
									Units(p);
								for (var i = 0; kind == 2 && i + 1 < p.Length; i += 2)
									peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(p, i) / 32768.0));
							}
							break;
					}
				}
			}
			catch (Exception ex)
			{
				why = cut ? "se cortó desde aquí" : ex is EndOfStreamException ? why : ex.Message.TrimEnd('.');
			}
			finally
			{
				cur = null;
				Console.WriteLine($"Fin de la conexión: {why}. Esperando otra.");
			}
		}
	}
}

void Listen(int port, bool secure)
{
	var l = new TcpListener(IPAddress.Any, port);
	l.Start();
	new Thread(() =>
	{
		while (true)
			Handle(l.AcceptTcpClient(), secure);
	}) { IsBackground = true }.Start();
}

Listen(47240, false);
if (tls)
	Listen(47243, true);
var udp = new UdpClient(47241);
new Thread(() =>
{
	while (true)
	{
		IPEndPoint from = null;
		if (Encoding.ASCII.GetString(udp.Receive(ref from)) != "EDUSHARE?")
			continue;
		Console.WriteLine($"Búsqueda de {from}");
		var reply = Encoding.UTF8.GetBytes($"EDUSHARE 1 47240 {Uri.EscapeDataString(name)}");
		udp.Send(reply, reply.Length, from);
	}
}) { IsBackground = true }.Start();
Console.WriteLine(tls ? "Escuchando en 47240, 47243 (TLS) y 47241 (UDP)" : "Escuchando en 47240 y 47241 (UDP), sin TLS");

// Cada segundo: la H, el resumen de lo que llegó y la imagen.
new Thread(() =>
{
	while (true)
	{
		Thread.Sleep(1000);
		if (cur != null && talk)
			Send((byte)'H');
		lock (count)
		{
			if (count.Count > 0)
				Console.WriteLine("En 1 s: " + string.Join(", ", count.Select(k => (k.Key switch { 1 => "cuadros", 2 => "sonido", 5 => "vivo", 8 => "AAC", _ => $"tipo {k.Key}" }) + $" {k.Value}"))
					+ (count.ContainsKey(2) ? $", pico {peak:F3}" : ""));
			count.Clear();
			peak = 0;
		}
		var f = pic;
		pic = null;
		try
		{
			if (f != null)
				Picture(f.Value);
		}
		catch (Exception ex)
		{
			Console.WriteLine($"No se pudo decodificar la imagen: {ex.Message}");
		}
	}
}) { IsBackground = true }.Start();

for (string line; (line = Console.ReadLine()) != null;)
{
	var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	try
	{
		var n = a.Skip(1).Select(int.Parse).ToArray();
		switch (a.FirstOrDefault())
		{
			case "K" or "A" or "B":
				Send((byte)a[0][0]);
				break;
			case "T":
				Send((byte)'T', 0, 0, 0, 0, 0);
				break;
			case "Q":
				Send((byte)'Q', (byte)(n[0] >> 8), (byte)n[0], (byte)n[1], (byte)(n[2] >> 8), (byte)n[2]);
				break;
			case "F":
				Send((byte)'F', (byte)n[0], (byte)n[1], (byte)(n[2] >> 8), (byte)n[2], (byte)(n[3] >> 8), (byte)n[3]);
				break;
			case "callar" or "hablar":
				talk = a[0] == "hablar";
				break;
			case "cortar":
				cut = true;
				client?.Dispose();
				break;
			default:
				Console.WriteLine("Orden desconocida");
				break;
		}
	}
	catch (Exception)
	{
		Console.WriteLine("Faltan números o no lo son");
	}
}
Thread.Sleep(Timeout.Infinite);
