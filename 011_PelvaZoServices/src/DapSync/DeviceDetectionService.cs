using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Services.DapSync;

/// <summary>
/// Finds the removable volumes a player can be synced to: on Windows the ready removable drives,
/// elsewhere the volumes mounted under the usual removable-media folders (/media, /run/media,
/// /mnt), read from the mounts table. While anyone listens to DeviceChanged, the list is checked
/// every few seconds and each volume that appeared or went away is announced.
/// </summary>
public sealed class DeviceDetectionService : IDeviceDetectionService, IDisposable
{
    private static readonly string[] DefaultRemovableRoots = ["/media/", "/run/media/", "/mnt/"];

    private readonly string _mountsFile;
    private readonly string[] _removableRoots;
    private readonly TimeSpan _pollInterval;
    private readonly object _sync = new();
    private EventHandler<DeviceChangedEventArgs>? _deviceChanged;
    private Timer? _timer;
    private HashSet<string> _known = [];

    /// <summary>The mounts table, the folders removable volumes mount under and the poll interval can be given for another system's layout.</summary>
    public DeviceDetectionService(string mountsFile = "/proc/mounts", string[]? removableRoots = null, TimeSpan? pollInterval = null)
    {
        _mountsFile = mountsFile;
        _removableRoots = removableRoots ?? DefaultRemovableRoots;
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(3);
    }

    public event EventHandler<DeviceChangedEventArgs>? DeviceChanged
    {
        add
        {
            lock (_sync)
            {
                _deviceChanged += value;
                if (_timer is not null) return;
                _known = Roots();
                _timer = new Timer(_ => Poll(), null, _pollInterval, _pollInterval);
            }
        }
        remove
        {
            lock (_sync)
            {
                _deviceChanged -= value;
                if (_deviceChanged is not null) return;
                _timer?.Dispose();
                _timer = null;
            }
        }
    }

    public Task<List<DetectedDevice>> GetRemovableDrivesAsync(CancellationToken ct = default) =>
        Task.Run(() => Volumes().Select(Describe).OfType<DetectedDevice>().ToList(), ct);

    public void Dispose()
    {
        lock (_sync)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>Mount points and file system types of the removable volumes.</summary>
    private IEnumerable<(string Root, string Format)> Volumes()
    {
        if (OperatingSystem.IsWindows())
            return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                .Select(d => (d.RootDirectory.FullName, d.DriveFormat)).ToList();
        if (!File.Exists(_mountsFile)) return [];
        // Each line reads "device mount-point type options dump pass"; the mount point has its
        // spaces and tabs written as octal escapes (\040).
        return File.ReadAllLines(_mountsFile)
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(fields => fields.Length >= 3)
            .Select(fields => (Root: Unescape(fields[1]), Format: fields[2]))
            .Where(m => _removableRoots.Any(root => m.Root.StartsWith(root, StringComparison.Ordinal)))
            .DistinctBy(m => m.Root)
            .ToList();
    }

    private static DetectedDevice? Describe((string Root, string Format) volume)
    {
        try
        {
            var drive = new DriveInfo(volume.Root);
            var label = OperatingSystem.IsWindows() ? drive.VolumeLabel : Path.GetFileName(volume.Root.TrimEnd('/'));
            return new DetectedDevice(volume.Root, label.Length > 0 ? label : volume.Root, drive.TotalSize, drive.AvailableFreeSpace, volume.Format);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A volume that went away or cannot be read is no sync target.
            return null;
        }
    }

    private HashSet<string> Roots()
    {
        try { return Volumes().Select(v => v.Root).ToHashSet(); }
        catch (IOException) { return _known; }
    }

    private void Poll()
    {
        EventHandler<DeviceChangedEventArgs>? handlers;
        HashSet<string> before, now;
        lock (_sync)
        {
            handlers = _deviceChanged;
            before = _known;
            now = _known = Roots();
        }
        foreach (var root in now.Except(before)) handlers?.Invoke(this, new DeviceChangedEventArgs(root, true));
        foreach (var root in before.Except(now)) handlers?.Invoke(this, new DeviceChangedEventArgs(root, false));
    }

    private static string Unescape(string field) =>
        System.Text.RegularExpressions.Regex.Replace(field, @"\\([0-7]{3})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 8)).ToString());
}
