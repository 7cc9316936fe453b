/*
 * Runs whole sessions against a TestBoard on loopback: Begin starts a Session, Accept reads its
 * greeting and answers it, and Until or Collect read frames until a given kind arrives. The tests
 * also read state outside the session: the temp log file, the static Touch.Sent counter and the
 * trusted-boards file. Test parallelization is disabled for the assembly, so this shared state is
 * never touched by two tests at once.
 */
using System.Buffers.Binary;

namespace EduShareEmisor;

public class SessionTests
{
	/// <summary>
	/// The session writes its log here, and the key frame test reads the last line back.
	/// </summary>
	private static readonly string Log = Path.Combine(Path.GetTempPath(), "EduShareEmisor.log");

	/// <summary>
	/// Waits up to 20 s for the Ended event, then fails, so a hung session cannot block the run.
	/// </summary>
	private static (Outcome, string) End(Task<(Outcome, string)> ended)
	{
		Assert.True(ended.Wait(20000), "la transmisión no terminó");
		return ended.Result;
	}

	[Fact]
	public void TransmitsTheScreenOverTls()
	{
		using var board = new TestBoard(tls: true);
		var (session, ended) = TestBoard.Begin("Aula TLS " + Guid.NewGuid());
		board.Accept("OK");
		Assert.Equal("EDUSHARE 1 " + Uri.EscapeDataString(Environment.MachineName), board.Greeting);
		// The first byte of the Able payload is the capability bit set. Without sound it has no
		// AAC bit.
		Assert.Equal(Link.AbleFingers | Link.AbleQuality, board.Until(Link.KindAble)[0]);
		var config = board.Until(Link.KindConfig);
		var screen = Screen.PrimaryScreen.Bounds;
		// The encoded size is the screen rounded down to even. For example, a width of 1921 gives
		// 1921 & ~1 = 1920.
		Assert.Equal((screen.Width & ~1, screen.Height & ~1), TestBoard.Size(config));
		Assert.True(AnnexB.HasIdr(board.Until(Link.KindFrame)));
		Assert.True(session.Encrypted);
		Assert.Equal(Trust.Fingerprint(TestBoard.Certificate), session.Key);
		session.Stop();
		Assert.Equal((Outcome.Stopped, "Transmisión detenida."), End(ended));
	}

	[Fact]
	public void AnswersKeyFrameQualityAndGoodbyeOverPlainTcp()
	{
		using var board = new TestBoard(tls: false);
		var (session, ended) = TestBoard.Begin("Aula plana " + Guid.NewGuid(), allowPlain: true);
		board.Accept("OK");
		// Plain TCP is allowed only because allowPlain is passed. The first bitrate frame carries
		// 6000 as a big-endian uint.
		Assert.Equal(6000u, BinaryPrimitives.ReadUInt32BigEndian(board.Until(Link.KindBitrate)));
		board.Until(Link.KindFrame);
		Assert.False(session.Encrypted);

		board.Send((byte)'K');
		// Gives the session time to handle the key frame request before the next command, so the
		// log line counts it.
		Thread.Sleep(500);
		// 640 de lado, 15 cuadros, 2000 kbps: captura y codificador nuevos, con su configuración.
		board.Send((byte)'Q', 0x02, 0x80, 15, 0x07, 0xD0);
		// Config and bitrate may come in either order, so both are collected together.
		var rebuilt = board.Collect([Link.KindConfig, Link.KindBitrate]);
		var size = TestBoard.Size(rebuilt[Link.KindConfig]);
		Assert.Equal(640, Math.Max(size.width, size.height));
		Assert.Equal(2000u, BinaryPrimitives.ReadUInt32BigEndian(rebuilt[Link.KindBitrate]));
		Assert.Contains("K 1 (salieron 1, no salieron 0)", File.ReadAllLines(Log).Last());

		// Solo cambia el bitrate: llega el nuevo sin rehacer el codificador.
		board.Send((byte)'Q', 0x02, 0x80, 15, 0x0B, 0xB8);
		var skipped = new List<byte>();
		// Here 0x0B, 0xB8 is 3000, and the skipped list keeps the kinds read before that frame.
		Assert.Equal(3000u, BinaryPrimitives.ReadUInt32BigEndian(board.Until(Link.KindBitrate, skipped)));
		// With no config frame before the new bitrate, the encoder was not rebuilt.
		Assert.DoesNotContain(Link.KindConfig, skipped);

		board.Send((byte)'B');
		Assert.Equal((Outcome.Closed, "La pizarra cerró esta transmisión."), End(ended));
	}

	[Fact]
	public void ReconnectsWhenTheLinkDrops()
	{
		using var board = new TestBoard(tls: true);
		var (session, ended) = TestBoard.Begin("Aula " + Guid.NewGuid());
		var status = new List<string>();
		// The handler is added before Accept so that the status messages from the reconnect are
		// captured.
		session.Status += status.Add;
		board.Accept("OK");
		board.Until(Link.KindFrame);
		// Only the client is closed. The listener stays open, so the next Accept takes the
		// session's new connection.
		board.Drop();
		board.Accept("OK");
		board.Until(Link.KindFrame);
		Assert.Contains("Se cortó la red. Reconectando…", status);
		session.Stop();
		Assert.Equal(Outcome.Stopped, End(ended).Item1);
	}

	[Theory]
	[InlineData(new[] { "NO" }, "La pizarra rechazó la conexión.")]
	[InlineData(new[] { "BUSY" }, "La pizarra ya está recibiendo otra transmisión.")]
	[InlineData(new[] { "BUSY", "FULL" }, "La pizarra ya muestra todas las pantallas que admite. Para entrar, desconecten otra desde «Equipos», en la pizarra.")]
	public void TellsTheBoardsAnswer(string[] answer, string message)
	{
		using var board = new TestBoard(tls: true);
		var (_, ended) = TestBoard.Begin("Aula " + Guid.NewGuid());
		// With BUSY followed by FULL, the session shows the FULL message, not the plain BUSY one.
		board.Accept(answer);
		// Una pizarra que no acepta corta la conexión.
		board.Dispose();
		Assert.Equal((Outcome.Failed, message), End(ended));
	}

	[Fact]
	public void NoBoardIsNoAnswer()
	{
		// No TestBoard is listening, so the connection fails. The technical detail names the
		// address it tried.
		var (session, ended) = TestBoard.Begin("Aula vacía");
		Assert.Equal((Outcome.Failed, "La pizarra no responde. Revisa que tenga EduShare abierto."), End(ended));
		Assert.Contains("127.0.0.1", session.Cause.Technical);
	}

	[Fact]
	public void ChecksTheBoardsIdentity()
	{
		// Las otras pruebas ya dejaron confiada la clave de prueba: se empieza sin pizarras conocidas
		// (el comando de pruebas pone la carpeta de datos en un lugar aparte).
		File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EduShareEmisor", "pizarras.txt"));
		var name = "Aula " + Guid.NewGuid();
		// Trusts a different fingerprint under this name, so the test certificate no longer
		// matches.
		Trust.Remember("00FF", name);
		using (var board = new TestBoard(tls: true))
		{
			var (session, ended) = TestBoard.Begin(name);
			// El emisor rechaza el certificado a mitad del saludo TLS de la pizarra.
			try
			{
				board.Accept();
			}
			catch (IOException)
			{
			}
			// Key still reports the fingerprint the board presented, even though it was refused.
			Assert.Equal(Outcome.KeyChanged, End(ended).Item1);
			Assert.Equal(Trust.Fingerprint(TestBoard.Certificate), session.Key);
		}
		Trust.Remember(Trust.Fingerprint(TestBoard.Certificate), name);
		using (var board = new TestBoard(tls: false))
		{
			// A name whose trusted key is known, when reached over plain TCP with allowPlain, ends
			// as NoLongerEncrypted.
			Assert.Equal(Outcome.NoLongerEncrypted, End(TestBoard.Begin(name, allowPlain: true).ended).Item1);
			// An unknown name without allowPlain, against a board with no TLS listener, ends as
			// PlainOnly.
			Assert.Equal(Outcome.PlainOnly, End(TestBoard.Begin("Aula " + Guid.NewGuid()).ended).Item1);
		}
	}

	[Fact]
	public void PassesFingersOnlyWhileTouching()
	{
		using var board = new TestBoard(tls: true);
		var (session, ended) = TestBoard.Begin("Aula " + Guid.NewGuid());
		board.Accept("OK");
		board.Until(Link.KindFrame);
		// Touch.Sent is a static counter shared across tests, so only its change from this
		// baseline is checked.
		var sent = Touch.Sent;
		// Touching is still false here, so this finger command must not reach Touch.
		board.Send((byte)'F', 1, 0, 0x80, 0x00, 0x80, 0x00);
		Thread.Sleep(300);
		Assert.Equal(sent, Touch.Sent);
		session.Touching = true;
		board.Send((byte)'F', 1, 0, 0x80, 0x00, 0x80, 0x00);
		Assert.True(SpinWait.SpinUntil(() => Touch.Sent == sent + 1, 5000));
		session.Stop();
		End(ended);
		// Al terminar se levanta el dedo que quedó apoyado.
		Assert.Equal(sent + 2, Touch.Sent);
	}

	[Fact]
	public void SendsTheSoundAsPcmThenAac()
	{
		using var board = new TestBoard(tls: true);
		var (session, ended) = TestBoard.Begin("Aula " + Guid.NewGuid(), sound: true);
		board.Accept("OK");
		// Turning sound on adds the AAC bit to the advertised capabilities.
		Assert.Equal(Link.AbleFingers | Link.AbleQuality | Link.AbleAac, board.Until(Link.KindAble)[0]);
		Assert.NotEmpty(board.Until(Link.KindAudio));
		// Audio first arrives as Audio frames. After the board sends 'A', AAC frames are expected.
		board.Send((byte)'A');
		Assert.NotEmpty(board.Until(Link.KindAac));
		session.Stop();
		End(ended);
	}
}
