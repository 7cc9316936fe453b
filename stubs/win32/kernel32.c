/* Stand-in for kernel32.dll's SetThreadExecutionState: prints the state it is asked for. Mono
 * looks kernel32 imports up in its own process, so stubs/aula puts this library in LD_PRELOAD. */
#include <stdio.h>

unsigned int SetThreadExecutionState(unsigned int state)
{
	static unsigned int last = 0x80000000u;
	unsigned int before = last;
	last = state;
	printf("kernel32: SetThreadExecutionState 0x%08X\n", state);
	fflush(stdout);
	return before;
}
