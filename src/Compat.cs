using System.Diagnostics;
using System.Net.Security;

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
