namespace EduShareEmisor;

internal static class Program
{
	/// <summary>The assembly version, for support reports.</summary>
	public static string Version { get; } = typeof(Program).Assembly.GetName().Version.ToString();

	/// <summary>
	/// WinForms, and Clipboard.SetText, need an STA thread.
	/// </summary>
	[STAThread]
	private static void Main()
	{
		ApplicationConfiguration.Initialize();
		Application.Run(new MainWindow());
	}
}
