using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Threading;

namespace EduShareEmisor;

/// <summary>
/// The frames of one connection: a 4-byte big-endian length, the kind, an 8-byte
/// big-endian timestamp and the payload; and the text lines it begins with.
/// </summary>
internal sealed class Link
{
	private readonly Stream net;
	public const int Port = 47240; // plain TCP
	/// <summary>Where the whiteboard accepts TLS.</summary>
	public const int SecurePort = 47243;
	public const string Hello = "EDUSHARE 1";

	/// <summary>The longest text line read from the whiteboard.</summary>
	private const int MaxLine = 16;

	public const byte KindConfig = 0; // one access unit that carries its codec's private configuration
	public const byte KindFrame = 1; // one access unit
	public const byte KindAudio = 2; // one block of audio
	public const byte KindAble = 3; // one byte, the capabilities of this sender
	public const byte KindAlive = 5; // empty, sent when the link has been quiet
	public const byte KindBitrate = 7; // the bitrate in kbps, big-endian
	public const byte KindAac = 8;

	public const byte AbleFingers = 1;
	public const byte AbleQuality = 2;
	public const byte AbleAac = 4;

	private readonly object gate = new();
	private long last;

	public Link(Stream net)
	{
		this.net = net;
		last = Environment.TickCount64;
	}

	/// <summary>How long nothing has been sent.</summary>
	public long IdleMs => Environment.TickCount64 - Interlocked.Read(ref last);

	/// <summary>
	/// The length counts the kind, the timestamp and the payload but not itself. An empty alive
	/// frame is 13 bytes with a length of 9.
	/// </summary>
	public void Send(byte kind, long pts, byte[] payload)
	{
		var header = new byte[13];
		BinaryPrimitives.WriteUInt32BigEndian(header, (uint)(9 + payload.Length));
		header[4] = kind;
		BinaryPrimitives.WriteInt64BigEndian(header.AsSpan(5), pts);
		// Video, sound and alive frames come from different threads, and the lock keeps a header
		// and its payload together.
		lock (gate)
		{
			net.Write(header);
			net.Write(payload);
		}
		Interlocked.Exchange(ref last, Environment.TickCount64);
	}

	/// <summary>
	/// Stops at a newline, at end of stream or after MaxLine bytes, leaving the rest unread. Each
	/// byte becomes one char, and Trim drops a trailing carriage return.
	/// </summary>
	public static string ReadLine(Stream s)
	{
		var line = new StringBuilder();
		while (line.Length < MaxLine)
		{
			var b = s.ReadByte();
			if (b < 0 || b == '\n')
				break;
			line.Append((char)b);
		}
		return line.ToString().Trim();
	}
}
