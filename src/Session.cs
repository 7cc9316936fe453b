using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace EduShareEmisor;

/// <summary>
/// One transmission to one whiteboard. A greeting line first, then the whiteboard's answer
/// (<c>OK</c>, <c>NO</c> or <c>BUSY</c>), then length-prefixed frames (0 codec configuration,
/// 1 frame, 2 sound, 3 capabilities, 5 alive, 7 bitrate). The whiteboard answers with
/// single-byte commands: heard, bye, keyframe, AAC, a finger and a new quality.
/// </summary>
internal sealed class Session
{
	/// <summary>
	/// A log the user can open, and what tells a support request what happened once the
	/// message window is gone.
	/// </summary>
	private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "EduShareEmisor.log");

	/// <summary>What this transmits.</summary>
	private sealed record Quality(int LongSide, int Fps, int Kbps);

	private readonly Options options;
	private const int ConnectMs = 4000;
	private const int WriteMs = 5000;
	/// <summary>How long to wait for a whiteboard's answer.</summary>
	private const int AnswerMs = 60000;
	/// <summary>How long a whiteboard that has been heard may stay silent.</summary>
	private const int SilenceMs = 10000;
	/// <summary>How often a quiet link says so, so the far end can notice.</summary>
	private const int AliveMs = 2000;
	/// <summary>How many times a transmission that was streaming is redone when the link dies.</summary>
	private const int Retries = 3;
	/// <summary>Pause between attempts.</summary>
	private const int RetryMs = 2000;
	/// <summary>How long a transmission has to stay up before the count of retries starts over.</summary>
	private const int SteadySeconds = 5;
	/// <summary>Whether the whiteboard's fingers are passed on to this PC.</summary>
	public volatile bool Touching;

	private readonly CancellationTokenSource stop = new();
	private readonly ManualResetEventSlim finished = new();
	/// <summary>Set when the quality has changed or the coder or capture have to be rebuilt.</summary>
	private readonly AutoResetEvent rebuild = new(false);
	private volatile TcpClient tcp;
	private volatile Quality quality = new(1920, 30, 6000);
	private volatile Encoder encoder;
	private volatile Audio audio;
	private int keyframes;
	private int keysServed;
	private int keysMissed;
	private string rejected;
	private bool streamed;

	/// <summary>Whether any attempt of this transmission has streamed.</summary>
	private bool everStreamed;

	/// <summary>Set when the capture or the coder gave up, so both are rebuilt with the same quality.</summary>
	private volatile bool restart;

	/// <summary>The network failure the last attempt ended with, reported in the message.</summary>
	private string network;

	/// <summary>Set when the whiteboard itself ended the transmission.</summary>
	private volatile bool dismissed;

	/// <summary>«ES_CONTINUOUS» alone: what was asked is freed.</summary>
	private const uint Continuous = 0x80000000;
	/// <summary>«ES_CONTINUOUS», «ES_SYSTEM_REQUIRED» and «ES_DISPLAY_REQUIRED».</summary>
	private const uint KeepAwake = 0x80000003;

	[DllImport("kernel32.dll")]
	private static extern uint SetThreadExecutionState(uint state);

	public Session(Options options)
	{
		this.options = options;
	}

	public event Action<string> Status;

	/// <summary>How a transmission ended, and the message to show.</summary>
	public event Action<Outcome, string> Ended;

	public event Action<Cause> Warned;

	/// <summary>A degradation of this transmission, reported through <see cref="Warned"/>.</summary>
	public Cause Warning { get; private set; }

	/// <summary>The fingerprint of the whiteboard's certificate, once it has been heard.</summary>
	public string Key { get; private set; }

	/// <summary>Whether this transmission went over TLS.</summary>
	public bool Encrypted { get; private set; }

	/// <summary>The classified reason behind a failure; stays set after <see cref="Ended"/>.</summary>
	public Cause Cause { get; private set; }

	/// <summary>
	/// Begins the transmission: the thread ends when the whiteboard says so, the capture
	/// stops, or the connection drops, and reports through <see cref="Ended"/>.
	/// </summary>
	public void Start()
	{
		new Thread(Run) { IsBackground = true, Name = "transmisión" }.Start();
	}

	/// <summary>Asks for an orderly end.</summary>
	public void Stop()
	{
		stop.Cancel();
		tcp?.Dispose();
		finished.Set();
		rebuild.Set();
	}

	internal static void OpenLog()
	{
		if (File.Exists(LogPath))
			Process.Start(new ProcessStartInfo("notepad.exe", "\"" + LogPath + "\"") { UseShellExecute = true });
	}

	internal static void Note(string text)
	{
		try
		{
			File.AppendAllText(LogPath, $"{DateTime.Now:s} {text}{Environment.NewLine}");
		}
		catch (IOException)
		{
		}
	}

	private void Run()
	{
		// Without this, the screen saver and the display turning off would stop a
		// transmission that is working.
		SetThreadExecutionState(KeepAwake);
		var outcome = Outcome.Stopped;
		var message = "Transmisión detenida.";
		// Up to Retries + 1 connections in all: with Retries at 3, the first attempt and three
		// reconnections.
		for (var attempt = 0; attempt <= Retries && !stop.IsCancellationRequested; attempt++)
		{
			if (attempt > 0)
			{
				Status?.Invoke("Se cortó la red. Reconectando…");
				// The wait returns true when Stop is called during the pause, so no further
				// attempt is made.
				if (stop.Token.WaitHandle.WaitOne(RetryMs))
					break;
			}

			var started = Stopwatch.GetTimestamp();
			// State of the previous attempt is cleared so it cannot colour how this one ends.
			network = null;
			finished.Reset();
			dismissed = false;
			try
			{
				(outcome, message) = Transmit();
			}
			catch (Exception ex) when (Cause.IsNetwork(ex))
			{
				var cause = ex.GetBaseException();
				network = cause is SocketException se ? $"{se.SocketErrorCode}: {se.Message}" : $"{cause.GetType().Name}: {cause.Message}";
				outcome = Outcome.Lost;
				message = "Se perdió la conexión con la pizarra.";
			}
			catch (Exception ex)
			{
				Note(ex.ToString());
				Cause = Cause.Of(ex);
				message = Cause.What;
				outcome = Outcome.Failed;
			}
			finally
			{
				tcp?.Dispose();
				Touch.Stop();
			}

			// A goodbye from the whiteboard makes Transmit return Lost, so it is turned into
			// Closed here, which is then not retried.
			if (dismissed)
			{
				outcome = Outcome.Closed;
				message = "La pizarra cerró esta transmisión.";
			}

			if (outcome != Outcome.Lost)
				break;
			// If no attempt ever got an OK, the whiteboard is treated as unreachable rather than
			// as a dropped link.
			if (!streamed && !everStreamed)
			{
				// Nothing has streamed yet: a whiteboard that does not answer is not retried.
				Cause = Cause.NoAnswer(options.Address, network);
				message = Cause.What + " Revisa que tenga EduShare abierto.";
				outcome = Outcome.Failed;
				break;
			}

			everStreamed |= streamed;
			// The loop's increment turns 0 into 1, so the pause still happens and the full count
			// of Retries is available again.
			if (streamed && Stopwatch.GetElapsedTime(started).TotalSeconds >= SteadySeconds)
				attempt = 0; // the problem had passed: the count starts over
			streamed = false;
		}

		SetThreadExecutionState(Continuous);

		// A requested stop overrides whatever the last attempt reported.
		if (stop.IsCancellationRequested)
		{
			outcome = Outcome.Stopped;
			message = "Transmisión detenida.";
		}
		Ended?.Invoke(outcome, message);
	}

	/// <summary>
	/// One connection to the whiteboard: greeting, an answer, then frames until it ends.
	/// </summary>
	/// <returns>How it ended and the message to show.</returns>
	private (Outcome outcome, string message) Transmit()
	{
		var (net, tls) = Open();
		if (net is null)
			return Refused();

		Encrypted = tls;
		net.WriteTimeout = WriteMs;
		// Escaping keeps spaces or line breaks in the machine name from breaking the one-line
		// greeting.
		net.Write(Encoding.ASCII.GetBytes(Link.Hello + " " + Uri.EscapeDataString(Environment.MachineName) + "\n"));
		Status?.Invoke("Esperando que la pizarra acepte…");

		string answer;
		var delay = "";
		// If no answer comes within AnswerMs, disposing the socket makes the blocked read fail.
		// Disposing the timer at the end of the block keeps it from firing later.
		using (new System.Threading.Timer(_ => { tcp?.Dispose(); }, null, AnswerMs, Timeout.Infinite))
		{
			answer = Link.ReadLine(net);
			if (answer == "BUSY")
				delay = SecondLine(net);
		}
		if (answer == "NO")
			return (Outcome.Failed, "La pizarra rechazó la conexión.");
		if (answer == "BUSY")
			return (Outcome.Failed, delay == "FULL"
				? "La pizarra ya muestra todas las pantallas que admite. Para entrar, desconecten otra desde «Equipos», en la pizarra."
				: "La pizarra ya está recibiendo otra transmisión.");
		// Any other answer, including an empty line at end of stream, counts as a dropped link.
		if (answer != "OK")
			return (Outcome.Lost, "La pizarra no contestó.");

		// The identity is stored only once the whiteboard has accepted.
		if (Key is not null)
			Trust.Remember(Key, options.Name);

		var link = new Link(net);
		var touch = Touch.Start(options.Screen);
		// The flags are ORed into one byte; fingers, quality and AAC together give 1|2|4 = 7.
		link.Send(Link.KindAble, 0, new[] { (byte)((touch ? Link.AbleFingers : 0)
			| Link.AbleQuality | (options.Sound ? Link.AbleAac : 0)) });
		var clock = Stopwatch.StartNew();
		StartAlive(link);
		var failed = false;

		// Sound and video share one clock in microseconds, so the whiteboard can line them up.
		var sound = options.Sound ? new Audio(
			(kind, frame) => link.Send(kind, clock.ElapsedMilliseconds * 1000, frame),
			options.MutePc) : null;
		try
		{
			audio = sound;
			if (sound is not null && !sound.Start())
				Note("sin dispositivo de sonido: se transmite sin él");
			StartListening(net);
			// Set as soon as the whiteboard accepted, before any frame, so a later drop is
			// retried.
			streamed = true;
			Status?.Invoke("Transmitiendo");
			failed = false;
			while (!finished.IsSet)
			{
				var policy = quality;
				Encoder coder = null;
				// Cleared before the capture exists, since its failure callback sets it.
				restart = false;
				var capture = new ScreenCapture(options.Screen, policy.LongSide, policy.Fps,
					nv12 => coder?.Push(nv12), () => { restart = true; rebuild.Set(); },
					Environment.GetCommandLineArgs().Contains("--sin-tarjeta"));
				Warning = Cause.Fallback(capture);
				Warned?.Invoke(Warning);
				try
				{
					// Each new coder must send its configuration again. When no access unit
					// carries one, Prime builds it from the coder's headers.
					AccessUnits.Reset();
					// The encoder first, then the capture: the first frame it hands over
					// finds both ready.
					coder = encoder = new Encoder(
						capture.Width, capture.Height, policy.Fps, policy.Kbps,
						access =>
						{
							try
							{
								var unit = AccessUnits.Split(access);
								var pts = clock.ElapsedMilliseconds * 1000;
								var config = unit.Config ?? (AccessUnits.HasConfig ? null : AccessUnits.Prime(encoder?.Headers));
								if (config != null)
									link.Send(Link.KindConfig, pts, config);
								if (unit.Frame.Length != 0)
									link.Send(Link.KindFrame, pts, unit.Frame);
							}
							catch (Exception ex) when (ex is IOException or ObjectDisposedException)
							{
								failed = true;
								finished.Set();
							}
						},
						() => { restart = true; rebuild.Set(); });
					capture.Start();
					link.Send(Link.KindBitrate, 0, BigEndian((uint)policy.Kbps));

					while (!finished.IsSet)
					{
						WaitHandle.WaitAny([finished.WaitHandle, rebuild]);
						if (restart)
							break; // the capture or the coder gave up: rebuild, same quality
						var now = quality;
						if (now == policy)
							continue;
						// A new size or frame rate needs a new capture and coder, which the outer
						// loop builds from the current quality.
						if (now.LongSide != policy.LongSide || now.Fps != policy.Fps)
							break;
						// Only the bitrate changed: it reaches the coder that already stands.
						coder.Bitrate(now.Kbps);
						link.Send(Link.KindBitrate, 0, BigEndian((uint)now.Kbps));
						policy = now;
					}
					// Each coder counts only its own keyframes, so totals are summed across
					// rebuilds.
					keysServed += coder.KeysServed;
					keysMissed += coder.KeysMissed;
					Note($"{coder.Name}, {capture.Mode}, {capture.Width}x{capture.Height}@{policy.Fps}, {policy.Kbps} kbps, {clock.Elapsed.TotalSeconds:F0} s, {(tls ? "cifrada" : "sin cifrar")}, sonido {sound?.Frames ?? 0} bloques {sound?.Codec}, pico {sound?.Peak ?? 0:F3}, toques {Touch.Sent}/{Touch.Failed}, K {keyframes} (salieron {keysServed}, no salieron {keysMissed})");
				}
				finally
				{
					// Cleared before disposal, so keyframe requests from the listening thread find
					// null instead of a disposed coder.
					encoder = null;
					capture.Dispose();
					coder?.Dispose();
				}
			}
			audio = null;

			return stop.IsCancellationRequested ? (Outcome.Stopped, "Transmisión detenida.")
				: failed ? (Outcome.Lost, "Se perdió la conexión con la pizarra.")
				: (Outcome.Lost, "La pizarra cerró la conexión.");
		}
		finally
		{
			sound?.Dispose();
		}
	}

	/// <summary>
	/// If the second line cannot be read, the empty result gives the generic busy message.
	/// </summary>
	private static string SecondLine(Stream net)
	{
		try
		{
			return Link.ReadLine(net);
		}
		catch (Exception ex) when (ex is IOException or ObjectDisposedException)
		{
			return "";
		}
	}

	/// <summary>
	/// For example, 6000 becomes 00 00 17 70.
	/// </summary>
	private static byte[] BigEndian(uint value)
	{
		var bytes = new byte[4];
		BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
		return bytes;
	}

	/// <summary>
	/// TLS first, checked against the identity already known; plain TCP only when the
	/// whiteboard has never been seen encrypted and plain connections are allowed.
	/// </summary>
	private (Stream net, bool tls) Open()
	{
		// Kept in the field so Stop, the answer timer and the silence check can dispose it and
		// unblock reads.
		var client = tcp = new TcpClient { NoDelay = true };
		var connected = false;
		try
		{
			connected = client.ConnectAsync(options.Address, Link.SecurePort).Wait(ConnectMs, stop.Token);
		}
		catch (AggregateException)
		{
		}
		if (connected)
		{
			var ssl = new SslStream(client.GetStream(), false,
				(_, certificate, _, _) => certificate != null && Check(certificate));
			try
			{
				ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "edushare" }, stop.Token).Wait(ConnectMs, stop.Token);
			}
			catch (AggregateException) when (rejected != null)
			{
				return (null, false);
			}
			// A handshake that times out leaves the stream unauthenticated rather than throwing.
			if (!ssl.IsAuthenticated)
				throw new IOException("TLS");
			return (ssl, true);
		}

		client.Dispose();
		client = tcp = new TcpClient { NoDelay = true };
		if (!client.ConnectAsync(options.Address, Link.Port).Wait(ConnectMs, stop.Token))
			throw new IOException("sin respuesta");
		// A whiteboard already known by identity that now answers only in plain TCP is refused,
		// not downgraded.
		if (Key != null || Trust.ByName(options.Name) != null)
		{
			rejected = "cifrado";
			return (null, false);
		}
		if (!options.AllowPlain)
		{
			rejected = "plano";
			return (null, false);
		}
		return (client.GetStream(), false);
	}

	/// <summary>
	/// The first certificate of this session passes if its fingerprint is stored or this name has
	/// no stored identity. After that it must equal the one already seen. Key is recorded even when
	/// refused.
	/// </summary>
	private bool Check(X509Certificate certificate)
	{
		var key = Trust.Fingerprint(certificate);
		var known = Key == null
			? Trust.ByKey(key) != null || Trust.ByName(options.Name) == null
			: key == Key;
		Key = key;
		if (known)
			return true;
		rejected = "clave";
		return false;
	}

	private (Outcome outcome, string message) Refused()
	{
		switch (rejected)
		{
			case "clave":
				return (Outcome.KeyChanged, "Esta pizarra cambió de identidad.");
			case "cifrado":
				return (Outcome.NoLongerEncrypted, "Esta pizarra ya no ofrece conexión cifrada.");
			default:
				return (Outcome.PlainOnly, "Esta pizarra no ofrece conexión cifrada.");
		}
	}

	/// <summary>
	/// Reads what the whiteboard sends, and ends the transmission when a whiteboard that
	/// has been heard stays silent for too long.
	/// </summary>
	private void StartListening(Stream net)
	{
		var heard = false;
		var last = Environment.TickCount64;

		new Thread(() =>
		{
			try
			{
				while (true)
				{
					var command = net.ReadByte();
					if (command < 0)
						break;
					// Any byte counts as a sign of life for the silence check.
					Interlocked.Exchange(ref last, Environment.TickCount64);
					switch ((char)command)
					{
						case 'H':
							// The silence check is armed only after this, so a whiteboard that
							// never sends it is never timed out.
							heard = true;
							continue;
						case 'B':
							dismissed = true;
							finished.Set();
							return;
						case 'K':
							keyframes++;
							encoder?.KeyFrame();
							continue;
						case 'A':
							audio?.UseAac();
							continue;
						case 'F':
						{
							var finger = new byte[6];
							net.ReadExactly(finger);
							if (Touching)
								Touch.Finger(finger[0], finger[1], finger[2] << 8 | finger[3], finger[4] << 8 | finger[5]);
							continue;
						}
						case 'T':
							// The payload is read and discarded so the next command byte stays
							// aligned.
							net.ReadExactly(new byte[5]);
							continue;
						case 'Q':
						{
							var wanted = new byte[5];
							net.ReadExactly(wanted);
							// Long side and kbps are 16-bit big-endian, fps one byte, and all are
							// clamped. For example, 05 00 gives a long side of 1280.
							quality = new Quality(
								Math.Clamp(wanted[0] << 8 | wanted[1], 640, 1920),
								Math.Clamp((int)wanted[2], 10, 30),
								Math.Clamp(wanted[3] << 8 | wanted[4], 500, 8000));
							rebuild.Set();
							continue;
						}
					}
				}
			}
			catch (Exception ex) when (ex is IOException or ObjectDisposedException)
			{
			}
			// End of stream or a read error ends the attempt.
			finished.Set();
		}) { IsBackground = true, Name = "pizarra" }.Start();

		new Thread(() =>
		{
			while (!finished.Wait(1000))
			{
				// Checked once a second, so a silent whiteboard is dropped between 10 and 11
				// seconds after its last byte.
				if (heard && Environment.TickCount64 - Interlocked.Read(ref last) > SilenceMs)
				{
					tcp?.Dispose();
					finished.Set();
					return;
				}
			}
		}) { IsBackground = true, Name = "latido" }.Start();
	}

	private void StartAlive(Link link)
	{
		new Thread(() =>
		{
			while (!finished.Wait(500))
			{
				try
				{
					// Checked every 500 ms against AliveMs, so a quiet link sends an alive frame
					// at most about 2.5 s after its last send.
					if (link.IdleMs > AliveMs)
						link.Send(Link.KindAlive, 0, Array.Empty<byte>());
				}
				catch (Exception ex) when (ex is IOException or ObjectDisposedException)
				{
					break;
				}
			}
		}) { IsBackground = true, Name = "vivo" }.Start();
	}
}
