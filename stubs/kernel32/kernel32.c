/*
 * Stand-in for Windows' kernel32 SetDefaultDllDirectories, for running under Mono on Linux.
 * Built into libkernel32.so and loaded with LD_PRELOAD; it always reports success.
 */
int SetDefaultDllDirectories(unsigned int directoryFlags)
{
    (void)directoryFlags;
    return 1;
}
