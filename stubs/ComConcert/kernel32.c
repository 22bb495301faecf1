/*
 * Stand-in for the one kernel32.dll function that COMConcertLibrary imports, LoadLibrary. Built
 * with gcc as a shared object named kernel32.dll: it loads the named file from its own folder,
 * where the driver stand-in ComConcert.dll is copied beside it.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

void *LoadLibrary(const char *name)
{
	Dl_info self;
	char path[4096];
	if (!name || !dladdr((void *)LoadLibrary, &self) || !self.dli_fname)
		return NULL;
	const char *slash = strrchr(self.dli_fname, '/');
	int folder = slash ? (int)(slash - self.dli_fname + 1) : 0;
	snprintf(path, sizeof path, "%.*s%s", folder, self.dli_fname, name);
	return dlopen(path, RTLD_NOW);
}
