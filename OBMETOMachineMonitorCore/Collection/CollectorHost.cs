using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Engines;
using OBMETO.MachineMonitor.Core.Licensing;

namespace OBMETO.MachineMonitor.Core.Collection;

/// <summary>
/// Background collection for the shop: DemoSimulator for demo machines and LiveMachinePoller for
/// live MTConnect machines, each on its own loop with its own EventEngine and AlertEngine (their
/// caches are per machine and not shared between threads). Runs only under a valid licence with
/// the Collect feature.
/// </summary>
public sealed class CollectorHost : IDisposable
{
    private readonly MonitorDatabase _db;
    private readonly ILicenseService _license;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private LiveMachinePoller? _live;
    private Task? _liveLoop;
    private string _stoppedStatus = "Stopped";

    public CollectorHost(MonitorDatabase db, ILicenseService license)
    {
        _db = db;
        _license = license;
    }

    /// <summary>Raised off the UI thread after each demo tick and each live pass.</summary>
    public event Action? ShopChanged;

    public bool IsRunning
    {
        get { lock (_gate) return _cts != null; }
    }

    /// <summary>Short text for the status pill: "Running …" while collecting, "Stopped …" otherwise.</summary>
    public string Status
    {
        get
        {
            lock (_gate)
            {
                if (_cts == null || _live == null) return _stoppedStatus;
                var (connected, polled) = _live.LastPass;
                return polled == 0 ? "Running" : $"Running · {connected} of {polled} live machine(s) answering";
            }
        }
    }

    /// <summary>A second call while running keeps the one set of loops.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_cts != null) return;
            if (!_license.IsLicensed || !_license.HasFeature(LicenseFeatures.Collect))
            {
                _stoppedStatus = "Stopped · a valid license is required";
                return;
            }
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            new DemoSimulator(_db, new EventEngine(_db), new AlertEngine(_db), RaiseShopChanged).Start(ct);
            var live = _live = new LiveMachinePoller(_db, new EventEngine(_db), new AlertEngine(_db), RaiseShopChanged);
            _liveLoop = Task.Run(() => live.RunAsync(ct), ct);
        }
    }

    /// <summary>Ends both loops; waits briefly for a live pass in flight so no write follows Stop.</summary>
    public void Stop()
    {
        Task? loop;
        lock (_gate)
        {
            if (_cts == null) return;
            _cts.Cancel();
            _cts = null;
            _live = null;
            loop = _liveLoop;
            _liveLoop = null;
            _stoppedStatus = "Stopped";
        }
        try { loop?.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { /* cancelled before it began */ }
    }

    private void RaiseShopChanged() => ShopChanged?.Invoke();

    public void Dispose() => Stop();
}
