/*
 * Turns on visual styles, default GDI text rendering and per-monitor DPI awareness for WinForms.
 */
namespace EduShareEmisor;

internal static class ApplicationConfiguration
{
	public static void Initialize()
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
	}
}
