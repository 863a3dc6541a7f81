/* Stand-in for Kernel32's SetConsoleCtrlHandler (Windows only), built into libKernel32.dll.so next to the program,
   the name .NET looks for with DllImport("Kernel32.dll") on Linux. It registers nothing and answers TRUE. */
int SetConsoleCtrlHandler(void *handler, int add)
{
    (void)handler;
    (void)add;
    return 1;
}
