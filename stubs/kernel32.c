/*
 * Stand-in for kernel32.dll, for machines other than Windows, where it does not exist. It holds
 * only the four job-object calls that Runner declares, and each succeeds: the job is a non-zero
 * handle that limits nothing, so a runner started here is not killed with its parent.
 */
#include <stdint.h>

static int job;

intptr_t CreateJobObject(intptr_t attributes, const void *name) { (void)attributes; (void)name; return (intptr_t)&job; }
int SetInformationJobObject(intptr_t handle, int info_class, intptr_t info, uint32_t length) { (void)handle; (void)info_class; (void)info; (void)length; return 1; }
int AssignProcessToJobObject(intptr_t handle, intptr_t process) { (void)handle; (void)process; return 1; }
int CloseHandle(intptr_t handle) { (void)handle; return 1; }
