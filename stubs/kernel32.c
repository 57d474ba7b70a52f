/* Stand-in for Windows' kernel32.dll, which can't be had here: LoadLibrary
   only, by dlopen. Built as libkernel32.so by the library's build;
   Obbetec.Data.GarveDex.dll.config maps kernel32.dll to it. */
#include <dlfcn.h>

void *LoadLibrary(const char *path)
{
	return dlopen(path, RTLD_NOW);
}
