/* Stand-in for Windows' kernel32.dll on Linux: the two calls that Btil.Interop.Kernel32 imports,
   LoadLibrary and GetProcAddress, done with dlopen and dlsym. .NET loads it as libkernel32.dll.so
   from the program's own folder; the strings arrive as UTF-8. */
#include <dlfcn.h>

void *LoadLibrary(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *procName)
{
    return dlsym(module, procName);
}
