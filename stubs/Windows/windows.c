/* Stand-in for the Windows functions that the program calls by name: user32's
   SetProcessDpiAwarenessContext and kernel32's GetLongPathNameW and GetShortPathNameW.
   Mono has no Windows to ask, so App.config maps user32.dll and kernel32.dll here.
   There is no DPI awareness to set, and this system has no 8.3 names: a path is its
   own long and short form. */
#include <stdint.h>

int SetProcessDpiAwarenessContext(void *aContext)
{
	return 1;
}

/* As Windows answers: the length copied, or the room needed when the buffer is too small. */
static uint32_t SamePath(const uint16_t *aPath, uint16_t *aBuffer, uint32_t aLength)
{
	uint32_t myLength = 0;
	while (aPath[myLength])
		myLength++;
	if (myLength >= aLength)
		return myLength + 1;
	for (uint32_t myIndex = 0; myIndex <= myLength; myIndex++)
		aBuffer[myIndex] = aPath[myIndex];
	return myLength;
}

uint32_t GetLongPathNameW(const uint16_t *aPath, uint16_t *aBuffer, uint32_t aLength)
{
	return SamePath(aPath, aBuffer, aLength);
}

uint32_t GetShortPathNameW(const uint16_t *aPath, uint16_t *aBuffer, uint32_t aLength)
{
	return SamePath(aPath, aBuffer, aLength);
}
