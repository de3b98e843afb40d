/*
 * Checks removable-drive detection from a mounts file in the /proc/mounts format. Only entries
 * whose mount point lies under the given media folder are listed, with the label taken from the
 * folder name and the escaped space decoded. Appending a new entry while the service polls every
 * 50 ms raises DeviceChanged for the new mount.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Services.DapSync;

namespace PelvaZo.Tests.Services;

public sealed class DeviceDetectionServiceTests : IDisposable
{
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("pelvazo-mounts-");

    [Fact]
    public async Task Volumes_mounted_under_the_removable_media_folders_are_listed_and_their_arrival_announced()
    {
        var media = Directory.CreateDirectory(Path.Combine(_root.FullName, "media", "My Player")).FullName;
        var mounts = Path.Combine(_root.FullName, "mounts");
        // The mount point's space is written as \040, the octal escape the mounts format uses; the
        // listed RootPath must be the decoded path.
        File.WriteAllLines(mounts,
        [
            "/dev/sda1 / ext4 rw,relatime 0 0",
            "proc /proc proc rw 0 0",
            $"/dev/sdb1 {media.Replace(" ", "\\040")} vfat rw,nosuid 0 0",
        ]);
        // The short interval lets the arrival below be noticed well within the 10 second wait.
        using var detection = new DeviceDetectionService(mounts, [Path.Combine(_root.FullName, "media") + "/"], TimeSpan.FromMilliseconds(50));

        var device = Assert.Single(await detection.GetRemovableDrivesAsync());
        Assert.Equal((media, "My Player", "vfat"), (device.RootPath, device.Label, device.DriveFormat));
        // Sizes come from the real file system holding the temp folder, so only their relation is
        // checked.
        Assert.True(device.TotalBytes > 0 && device.FreeBytes <= device.TotalBytes);

        var arrived = new TaskCompletionSource<DeviceChangedEventArgs>();
        detection.DeviceChanged += (_, e) => arrived.TrySetResult(e);
        var second = Directory.CreateDirectory(Path.Combine(_root.FullName, "media", "usb")).FullName;
        File.AppendAllLines(mounts, [$"/dev/sdc1 {second} exfat rw 0 0"]);

        var change = await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((second, true), (change.RootPath, change.IsAttached));
    }

    public void Dispose() => _root.Delete(recursive: true);
}
