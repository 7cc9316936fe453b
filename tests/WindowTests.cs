/*
 * Drives MainWindow on the test thread and checks Finder's board discovery. Because the window's
 * messages are only handled when the test pumps them, the local Until helper waits for a state by
 * calling Application.DoEvents until a condition holds or 15 s pass.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EduShareEmisor;

public class WindowTests
{
	/// <summary>Atiende los mensajes de la ventana hasta que se cumpla la condición.</summary>
	private static void Until(Func<bool> done)
	{
		var deadline = DateTime.UtcNow.AddSeconds(15);
		while (!done())
		{
			Assert.True(DateTime.UtcNow < deadline, "la ventana no llegó al estado esperado");
			// No message loop runs here, so status updates from the session are processed only
			// while this pumps.
			Application.DoEvents();
			Thread.Sleep(20);
		}
	}

	[Fact]
	public void ConnectsToATypedAddressAndStops()
	{
		using var board = new TestBoard(tls: true);
		using var window = new MainWindow();
		window.Show();
		window.Manual.Address.Box.Text = "127.0.0.1";
		// Calls the handler directly instead of simulating a click; the sender is not needed.
		window.OnGo(null, EventArgs.Empty);
		board.Accept("OK");
		board.Until(Link.KindFrame);
		Until(() => window.Status.Text.Contains("Transmitiendo"));
		Assert.True(window.Running.Encrypted);
		window.OnStop(window.Stop, EventArgs.Empty);
		Until(() => window.Running is null);
		Assert.Equal("Transmisión detenida.", window.Result.Text);
	}

	[Fact]
	public void AnEmptyAddressIsAnErrorUntilEdited()
	{
		using var window = new MainWindow();
		// An address of only whitespace sets the field's error flag and starts no session.
		window.Manual.Address.Box.Text = " ";
		window.OnGo(null, EventArgs.Empty);
		Assert.True(window.Manual.Address.Error);
		Assert.Null(window.Running);
		window.Manual.Address.Box.Text = "10.47.0.2";
		Assert.False(window.Manual.Address.Error);
	}

	[Fact]
	public void FinderListsTheBoardsThatAnswer()
	{
		// Pretends to be a board on UDP 47241. It ignores any datagram other than the "EDUSHARE?"
		// probe and answers only that one.
		using var board = new UdpClient(new IPEndPoint(IPAddress.Any, 47241));
		var answering = Task.Run(() =>
		{
			var from = new IPEndPoint(IPAddress.Any, 0);
			while (Encoding.ASCII.GetString(board.Receive(ref from)) != "EDUSHARE?")
			{
			}
			// The answer gives version, port and a percent-escaped name with extra escaped
			// characters at the end, which Search must drop to yield "Aula Norte".
			var answer = Encoding.UTF8.GetBytes("EDUSHARE 1 47240 Aula%20Norte%0A%E2%80%8B");
			board.Send(answer, answer.Length, from);
		});
		var found = Assert.Single(Finder.Search());
		Assert.Equal("Aula Norte", found.Name);
		Assert.Equal(47240, found.Port);
		Assert.True(answering.IsCompleted);
	}
}
