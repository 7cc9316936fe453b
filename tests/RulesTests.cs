/*
 * Checks two helpers without a network: AccessUnits, which splits an H.264 Annex B byte stream
 * into its SPS/PPS configuration and the frame that follows, and Cause, which turns an exception
 * into the message shown to the user and tells network failures apart. AccessUnits keeps static
 * state that outlives each call, so the test resets it before each part.
 */
namespace EduShareEmisor;

public class RulesTests
{
	private static readonly byte[] Sps = [0, 0, 0, 1, 0x67, 2, 0x80, 1, 0x90];
	private static readonly byte[] Pps = [0, 0, 0, 1, 0x68, 0xCE];
	private static readonly byte[] Idr = [0, 0, 1, 0x65, 0x88, 0, 0, 3, 1];
	private static readonly byte[] Slice = [0, 0, 0, 1, 0x41, 0x9A];

	[Fact]
	public void SplitsConfigurationFromFrames()
	{
		// HasConfig is static and persists between calls, so without Reset an earlier test's
		// configuration would make the asserts pass or fail by chance.
		AccessUnits.Reset();
		// The NAL types are 7 (0x67), 8 (0x68) and 5 (0x65). The IDR unit uses a 3-byte start
		// code, so the split must handle both start code lengths.
		var unit = AccessUnits.Split([.. Sps, .. Pps, .. Idr]);
		Assert.Equal([.. Sps, .. Pps], unit.Config);
		Assert.Equal(Idr, unit.Frame);
		Assert.True(AccessUnits.HasConfig);
		Assert.True(AnnexB.HasIdr(unit.Frame));

		var plain = AccessUnits.Split(Slice);
		Assert.Null(plain.Config);
		Assert.False(AnnexB.HasIdr(plain.Frame));
		// A stream holding only an SPS still returns a unit, but its frame is empty rather than
		// null.
		Assert.Empty(AccessUnits.Split(Sps).Frame);

		// Un codificador nuevo sin configuración en sus unidades la toma de sus encabezados.
		AccessUnits.Reset();
		Assert.False(AccessUnits.HasConfig);
		// Prime with null returns null and does not mark configuration as known.
		Assert.Null(AccessUnits.Prime(null));
		Assert.False(AccessUnits.HasConfig);
		Assert.Equal(Sps, AccessUnits.Prime(Sps));
		Assert.True(AccessUnits.HasConfig);
	}

	[Fact]
	public void CauseTellsTheStageAndTheCode()
	{
		var coder = Assert.ThrowsAny<Exception>(() => new Encoder(64, 64, 0, 1000, _ => { }, () => { }));
		// The outer IOException wraps an encoder failure, and that is not taken as a network
		// failure.
		Assert.False(Cause.IsNetwork(new IOException("red", coder)));
		Assert.Equal("Esta PC no pudo comprimir la imagen en H.264.", Cause.Of(coder).What);

		var capture = Assert.ThrowsAny<Exception>(() => new ScreenCapture(null, 1920, 30, _ => { }, () => { }, false));
		Assert.Equal("Esta versión de Windows no permite capturar la pantalla.", Cause.Of(capture).What);

		// The missing DLL sits one level down as an inner exception, and Cause still finds it.
		Assert.Equal("A esta PC le faltan los componentes multimedia de Windows.",
			Cause.Of(new InvalidOperationException("x", new DllNotFoundException())).What);
		Assert.Equal("Falló algo inesperado en EduShare Emisor.", Cause.Of(new InvalidOperationException()).What);
		// A socket error wrapped in an AggregateException still counts as a network failure.
		Assert.True(Cause.IsNetwork(new AggregateException(new System.Net.Sockets.SocketException(10061))));
		Assert.False(Cause.IsNetwork(new InvalidOperationException()));
	}
}
