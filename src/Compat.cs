using System.Diagnostics;
using System.Net.Security;
using System.Runtime.ExceptionServices;

namespace EduShareEmisor;

/// <summary>
/// Lo que el código usa de .NET más nuevo y que .NET Framework 4.8 no tiene (Polyfill no lo trae).
/// </summary>
internal static class Compat
{
	extension(Environment)
	{
		/// <summary>Milisegundos desde un instante fijo, sin la vuelta a cero de TickCount.</summary>
		public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
	}

	extension(Application)
	{
		/// <summary>En .NET Framework el modo de DPI no se fija desde el código: queda el del sistema.</summary>
		public static bool SetHighDpiMode(HighDpiMode mode) => false;
	}

	/// <summary>
	/// El token no corta el saludo: quien espera lo hace con su propio plazo.
	/// </summary>
	public static Task AuthenticateAsClientAsync(this SslStream ssl, SslClientAuthenticationOptions options, CancellationToken token)
		=> ssl.AuthenticateAsClientAsync(options.TargetHost);
}

internal enum HighDpiMode
{
	PerMonitorV2,
}

internal sealed class SslClientAuthenticationOptions
{
	public string TargetHost { get; set; }
}

/// <summary>
/// En Mono, una lectura o escritura de SslStream cuyo socket se cerró lanza el IOException o el
/// ObjectDisposedException envuelto en un AggregateException. Éste lo lanza tal cual, como .NET
/// Framework, para que los que esperan esas excepciones las reconozcan. Por el espacio de nombres, Session usa éste.
/// </summary>
internal sealed class SslStream(Stream inner, bool leaveOpen, RemoteCertificateValidationCallback check)
	: System.Net.Security.SslStream(inner, leaveOpen, check)
{
	public override int Read(byte[] buffer, int offset, int count) => Unwrap(() => base.Read(buffer, offset, count));

	public override int ReadByte() => Unwrap(base.ReadByte);

	public override void Write(byte[] buffer, int offset, int count) => Unwrap(() =>
	{
		base.Write(buffer, offset, count);
		return 0;
	});

	private static T Unwrap<T>(Func<T> io)
	{
		try
		{
			return io();
		}
		catch (AggregateException ex) when (ex.InnerException is IOException or ObjectDisposedException)
		{
			ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
			throw;
		}
	}
}
