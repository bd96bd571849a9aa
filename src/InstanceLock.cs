/*
 * Allows one launcher per user session through a named mutex. Acquire tests it without waiting and
 * treats an abandoned mutex as taken over. Release frees the mutex only when it is held.
 */
using System.Threading;

namespace Ixvonor.Launcher;

public static class InstanceLock
{
    static Mutex? mutex;
    static bool held;

    public static bool Acquire()
    {
        mutex ??= new Mutex(false, @"Local\Ixvonor-Launcher");
        try
        {
            held = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            held = true;
        }
        return held;
    }

    public static void Release()
    {
        if (held)
        {
            mutex!.ReleaseMutex();
            held = false;
        }
    }
}
