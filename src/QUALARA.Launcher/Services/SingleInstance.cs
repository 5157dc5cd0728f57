using QUALARA.Launcher.Core;

namespace QUALARA.Launcher.Services;

/// <summary>
/// One launcher per user: a lock file under the launcher's own data folder, opened exclusively.
/// The OS drops the lock with the process, so a crashed launcher never leaves it held.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private static string LockPath => Path.Combine(InstallLayout.SharedData, "launcher.lock");

    /// <summary>
    /// _gate guards _held and _disposed, which the wait thread and the caller both touch.
    /// </summary>
    private readonly object _gate = new();
    private FileStream? _held;
    private bool _disposed;

    public SingleInstance() => _held = TryTake();

    public bool Acquired { get { lock (_gate) return _held != null; } }

    /// <summary>
    /// Takes the lock once its holder has exited. The wait runs in the background: the holder of an
    /// update relaunch only exits after this process has opened its window and reported in.
    /// </summary>
    public void AcquireWhenFree()
    {
        if (Acquired) return;
        new Thread(() =>
        {
            while (true)
            {
                // The lock is tried every 250 ms.
                Thread.Sleep(250);
                lock (_gate)
                {
                    // The thread ends once the lock is taken or the object is disposed. Dispose
                    // sets _disposed under the same lock, so no lock can be taken after it.
                    if (_disposed || _held != null) return;
                    _held = TryTake();
                }
            }
        }) { IsBackground = true, Name = "single-instance" }.Start();
    }

    private static FileStream? TryTake()
    {
        try
        {
            Directory.CreateDirectory(InstallLayout.SharedData);
            // FileShare.None makes any second open fail with an IOException. OpenOrCreate keeps an
            // existing file.
            return new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            // Only IOException means "held". Other failures, such as a denied folder, escape to
            // the caller.
            return null; // another launcher holds it
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _held?.Dispose();
            _held = null;
        }
    }
}
