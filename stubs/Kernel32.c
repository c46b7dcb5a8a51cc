/* Stand-in for Kernel32.dll's Wow64EnableWow64FsRedirection: this OS has no WOW64 file-system
 * redirection, so there is nothing to switch and the call answers true. Mono maps kernel32.dll
 * to the runtime itself, so this is loaded with LD_PRELOAD. */
int Wow64EnableWow64FsRedirection(int enable)
{
    (void)enable;
    return 1;
}
