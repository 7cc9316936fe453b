/* Stand-in for ole32.dll's CoCreateInstance of the Windows sound devices (MMDeviceEnumerator):
 * one render device whose loopback capture plays a 440 Hz tone (amplitude 0.5), float 32-bit,
 * 48 kHz, stereo, paced by the clock, and whose endpoint volume keeps Mute and prints each
 * change. The vtables keep Windows' slot order; the slots NAudio does not call say E_NOTIMPL. */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { void **vt; } Obj;

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((int)0x80004001)
#define E_NOINTERFACE ((int)0x80004002)
#define E_NOTFOUND ((int)0x80070490)
#define RATE 48000
#define PACKET 480 /* 10 ms, como entrega Windows */

static const GUID IID_IUnknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID CLSID_Enumerator = { 0xBCDE0395, 0xE52F, 0x467C, { 0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E } };
static const GUID IID_Enumerator = { 0xA95664D2, 0x9614, 0x4F35, { 0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6 } };
static const GUID IID_Device = { 0xD666063F, 0x1587, 0x4E43, { 0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3F } };
static const GUID IID_Client = { 0x1CB9AD4C, 0xDBFA, 0x4C32, { 0xB1, 0x78, 0xC2, 0xF5, 0x68, 0xA7, 0x03, 0xB2 } };
static const GUID IID_Capture = { 0xC8ADBD64, 0xE71E, 0x48A0, { 0xA4, 0xDE, 0x18, 0x5C, 0x39, 0x5C, 0xD3, 0x17 } };
static const GUID IID_Volume = { 0x5CDF2C82, 0x841E, 0x4546, { 0x97, 0x22, 0x0C, 0xF7, 0x40, 0x78, 0x22, 0x9A } };
static const GUID IeeeFloat = { 3, 0, 0x10, { 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71 } };

static Obj enumerator, device, client, capture, volume;

/* Estado de la captura y del volumen: un solo dispositivo en la máquina. */
static int64_t started = -1; /* nanosegundos del Start, -1 si no corre */
static uint64_t taken;	     /* cuadros ya entregados */
static uint32_t bufferFrames = RATE / 10;
static float packet[PACKET * 2];
static int mute;

static int64_t now(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return (int64_t)t.tv_sec * 1000000000 + t.tv_nsec;
}

static int same(const GUID *x, const GUID *y) { return !memcmp(x, y, sizeof(GUID)); }

static int nope(void) { return E_NOTIMPL; }

/* IUnknown: los objetos son fijos, así que las cuentas no liberan nada. */
static unsigned add(Obj *self) { return 1; }
static unsigned release(Obj *self) { return 1; }

static const GUID *iidOf(Obj *self)
{
	return self == &enumerator ? &IID_Enumerator : self == &device ? &IID_Device
		: self == &client ? &IID_Client : self == &capture ? &IID_Capture : &IID_Volume;
}

static int query(Obj *self, const GUID *iid, void **out)
{
	if (!same(iid, &IID_IUnknown) && !same(iid, iidOf(self)))
	{
		*out = NULL;
		return E_NOINTERFACE;
	}
	*out = self;
	return S_OK;
}

/* IMMDeviceEnumerator */
static int defaultEndpoint(Obj *self, int flow, int role, void **out)
{
	*out = flow == 0 ? &device : NULL; /* eRender */
	return *out ? S_OK : E_NOTFOUND;
}

/* IMMDevice */
static int activate(Obj *self, const GUID *iid, unsigned ctx, void *params, void **out)
{
	*out = same(iid, &IID_Client) ? &client : same(iid, &IID_Volume) ? &volume : NULL;
	return *out ? S_OK : E_NOINTERFACE;
}

/* IAudioClient */
static int initialize(Obj *self, int mode, unsigned flags, int64_t duration, int64_t period,
	const void *format, const GUID *session)
{
	bufferFrames = (uint32_t)(duration * RATE / 10000000);
	started = -1;
	taken = 0;
	return S_OK;
}

static int bufferSize(Obj *self, uint32_t *frames)
{
	*frames = bufferFrames;
	return S_OK;
}

/* WAVEFORMATEXTENSIBLE en memoria de malloc: Marshal.FreeCoTaskMem de Mono es free(). */
static int mixFormat(Obj *self, void **out)
{
	uint8_t *f = calloc(1, 40);
	uint16_t tag = 0xFFFE, channels = 2, align = 8, bits = 32, extra = 22;
	uint32_t rate = RATE, bytes = RATE * 8, mask = 3;
	memcpy(f, &tag, 2);
	memcpy(f + 2, &channels, 2);
	memcpy(f + 4, &rate, 4);
	memcpy(f + 8, &bytes, 4);
	memcpy(f + 12, &align, 2);
	memcpy(f + 14, &bits, 2);
	memcpy(f + 16, &extra, 2);
	memcpy(f + 18, &bits, 2);
	memcpy(f + 20, &mask, 4);
	memcpy(f + 24, &IeeeFloat, 16);
	*out = f;
	return S_OK;
}

static int start(Obj *self)
{
	started = now();
	taken = 0;
	return S_OK;
}

static int stop(Obj *self)
{
	started = -1;
	return S_OK;
}

static int service(Obj *self, const GUID *iid, void **out)
{
	*out = same(iid, &IID_Capture) ? &capture : NULL;
	return *out ? S_OK : E_NOINTERFACE;
}

/* IAudioCaptureClient: un paquete de 10 ms cada vez que el reloj lo tiene listo. */
static uint32_t ready(void)
{
	if (started < 0)
		return 0;
	uint64_t due = (uint64_t)(now() - started) * RATE / 1000000000;
	if (due - taken > bufferFrames) /* nadie leyó a tiempo: lo viejo se pierde */
		taken = due - bufferFrames;
	return due - taken >= PACKET ? PACKET : 0;
}

static int nextPacket(Obj *self, uint32_t *frames)
{
	*frames = ready();
	return S_OK;
}

static int getBuffer(Obj *self, void **data, uint32_t *frames, uint32_t *flags, uint64_t *position, uint64_t *qpc)
{
	for (int i = 0; i < PACKET; i++)
		packet[2 * i] = packet[2 * i + 1] = 0.5f * (float)sin(2 * M_PI * 440 * (double)((taken + i) % RATE) / RATE);
	*data = packet;
	*frames = PACKET;
	*flags = 0;
	if (position)
		*position = taken;
	if (qpc)
		*qpc = (uint64_t)now() / 100;
	return S_OK;
}

static int releaseBuffer(Obj *self, uint32_t frames)
{
	taken += frames;
	return S_OK;
}

/* IAudioEndpointVolume */
static int notify(Obj *self, void *callback) { return S_OK; }

static int channelCount(Obj *self, uint32_t *count)
{
	*count = 2;
	return S_OK;
}

static int setMute(Obj *self, int on, const GUID *context)
{
	on = on != 0;
	if (on == mute)
		return S_FALSE;
	mute = on;
	printf("ole32: silencio %d\n", mute);
	fflush(stdout);
	return S_OK;
}

static int getMute(Obj *self, int *on)
{
	*on = mute;
	return S_OK;
}

static int stepInfo(Obj *self, uint32_t *step, uint32_t *steps)
{
	*step = 0;
	*steps = 101;
	return S_OK;
}

static int hardware(Obj *self, uint32_t *mask)
{
	*mask = 0;
	return S_OK;
}

static int range(Obj *self, float *low, float *high, float *increment)
{
	*low = -65.25f;
	*high = 0;
	*increment = 0.03125f;
	return S_OK;
}

#define UNKNOWN (void *)query, (void *)add, (void *)release
#define NO (void *)nope
static void *enumeratorSlots[] = { UNKNOWN, NO /* EnumAudioEndpoints */, (void *)defaultEndpoint,
	NO /* GetDevice */, NO /* RegisterEndpointNotificationCallback */, NO /* Unregister… */ };
static void *deviceSlots[] = { UNKNOWN, (void *)activate, NO /* OpenPropertyStore */, NO /* GetId */,
	NO /* GetState */ };
static void *clientSlots[] = { UNKNOWN, (void *)initialize, (void *)bufferSize, NO /* GetStreamLatency */,
	NO /* GetCurrentPadding */, NO /* IsFormatSupported */, (void *)mixFormat, NO /* GetDevicePeriod */,
	(void *)start, (void *)stop, NO /* Reset */, NO /* SetEventHandle */, (void *)service };
static void *captureSlots[] = { UNKNOWN, (void *)getBuffer, (void *)releaseBuffer, (void *)nextPacket };
static void *volumeSlots[] = { UNKNOWN, (void *)notify, (void *)notify, (void *)channelCount,
	NO /* SetMasterVolumeLevel */, NO /* SetMasterVolumeLevelScalar */, NO /* GetMasterVolumeLevel */,
	NO /* GetMasterVolumeLevelScalar */, NO /* SetChannelVolumeLevel */, NO /* SetChannelVolumeLevelScalar */,
	NO /* GetChannelVolumeLevel */, NO /* GetChannelVolumeLevelScalar */, (void *)setMute, (void *)getMute,
	(void *)stepInfo, NO /* VolumeStepUp */, NO /* VolumeStepDown */, (void *)hardware, (void *)range };

int CoCreateInstance(const GUID *clsid, void *outer, unsigned ctx, const GUID *iid, void **out)
{
	enumerator.vt = enumeratorSlots;
	device.vt = deviceSlots;
	client.vt = clientSlots;
	capture.vt = captureSlots;
	volume.vt = volumeSlots;
	if (!same(clsid, &CLSID_Enumerator))
	{
		*out = NULL;
		return (int)0x80040154; /* REGDB_E_CLASSNOTREG */
	}
	return query(&enumerator, iid, out);
}
