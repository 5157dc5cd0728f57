/*
 * Accumulates byte counts under a lock and, once half a second has passed since the last sample,
 * folds their rate into an exponential moving average.
 */
using System.Diagnostics;

namespace QUALARA.Launcher.Core.Update;

/// <summary>Smoothed transfer rate, updated at most every half second.</summary>
public sealed class RateMeter {
    private readonly Stopwatch _sw = Stopwatch.StartNew();
    private readonly object _gate = new();
    private long _bytes;
    private double _last;
    private double _rate;
    public void Add(long n) {
        lock (_gate) {
            _bytes += n;
            double now = _sw.Elapsed.TotalSeconds;
            double elapsed = now - _last;
            if (elapsed < 0.5) return;
            double sample = _bytes / elapsed;
            // The first sample sets the rate directly; later ones weigh 30%, so 100 then 200 gives
            // 130.
            _rate = _rate == 0 ? sample : _rate * 0.7 + sample * 0.3;
            _bytes = 0;
            _last = now;
        }
    }
    public double BytesPerSecond { get { lock (_gate) return Math.Max(0, _rate); } }
}
