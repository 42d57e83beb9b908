/*
 * Stands in for kernel32.dll under Mono on X11: only GetModuleHandle, which the keyboard hook
 * passes on and nothing reads, so any non-null handle does.
 */
void *GetModuleHandle(const char *name)
{
    return (void *)1;
}
