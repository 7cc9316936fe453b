/* Stand-in for user32.dll's touch injection (InitializeTouchInjection, InjectTouchInput): prints
 * each contact instead of touching the screen. The structures keep Windows' layout. */
#include <stdint.h>
#include <stdio.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;

typedef struct {
	int32_t type;
	uint32_t id, frame, flags;
	void *device, *window;
	POINT pixel, himetric, pixelRaw, himetricRaw;
	uint32_t time, history;
	int32_t data;
	uint32_t keys;
	uint64_t count;
	int32_t change;
} POINTER_INFO;

typedef struct {
	POINTER_INFO pointer;
	uint32_t touchFlags, mask;
	RECT contact, contactRaw;
	uint32_t orientation, pressure;
} POINTER_TOUCH_INFO;

int InitializeTouchInjection(uint32_t max, uint32_t mode)
{
	printf("user32: InitializeTouchInjection %u dedos, modo %u\n", max, mode);
	fflush(stdout);
	return 1;
}

int InjectTouchInput(uint32_t count, const POINTER_TOUCH_INFO *contacts)
{
	for (uint32_t i = 0; i < count; i++) {
		const POINTER_INFO *p = &contacts[i].pointer;
		const char *what = p->flags & 0x10000 ? "abajo" : p->flags & 0x40000 ? "arriba" : "mueve";
		printf("user32: toque %u %s en %d,%d\n", p->id, what, p->pixel.x, p->pixel.y);
	}
	fflush(stdout);
	return 1;
}
