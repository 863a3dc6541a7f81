/* Stand-in for Kernel32's SetConsoleCtrlHandler (Windows only), built into libKernel32.dll.so next to the program,
   the name .NET looks for with DllImport("Kernel32.dll") on Linux. It does the host's part: it keeps the handler,
   and on SIGINT calls it with CTRL_C_EVENT (0), on SIGHUP and SIGTERM with CTRL_CLOSE_EVENT (2), from a thread of
   its own (the signal handler only writes the signal to a pipe). When the handler returns FALSE, or there is none,
   the signal goes on to the action that was there before (the runtime's, or the default), which ends the process,
   as Windows' default handler does. */
#include <pthread.h>
#include <signal.h>
#include <unistd.h>

typedef int (*HandlerRoutine)(int ctrlType);

static HandlerRoutine registered;
static int signalPipe[2] = { -1, -1 };
static struct sigaction previous[SIGTERM + 1];

static void OnSignal(int sig)
{
    unsigned char number = (unsigned char)sig;
    (void)!write(signalPipe[1], &number, 1);
}

static void *DispatchSignals(void *unused)
{
    unsigned char sig;
    (void)unused;
    while (read(signalPipe[0], &sig, 1) == 1)
    {
        HandlerRoutine handler = registered;
        if (handler == NULL || !handler(sig == SIGINT ? 0 : 2))
        {
            sigaction(sig, &previous[sig], NULL);
            kill(getpid(), sig);
        }
    }
    return NULL;
}

int SetConsoleCtrlHandler(HandlerRoutine handler, int add)
{
    if (!add)
    {
        if (handler == registered)
            registered = NULL;
        return 1;
    }
    registered = handler;
    if (signalPipe[0] < 0)
    {
        pthread_t thread;
        struct sigaction action = { 0 };
        if (pipe(signalPipe) != 0 || pthread_create(&thread, NULL, DispatchSignals, NULL) != 0)
            return 0;
        action.sa_handler = OnSignal;
        sigemptyset(&action.sa_mask);
        sigaction(SIGINT, &action, &previous[SIGINT]);
        sigaction(SIGHUP, &action, &previous[SIGHUP]);
        sigaction(SIGTERM, &action, &previous[SIGTERM]);
    }
    return 1;
}
