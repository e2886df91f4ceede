/*
 * Tests BluetoothDeviceMonitor and BluetoothDeviceCache against device lists that TestFiles writes
 * as JSON. They cover connection events, disconnect debouncing, file changes seen before the next
 * poll, battery levels, the fallback enumeration, the poll interval floor, saving and loading the
 * cache, and removal by age. Collect subscribes a handler that records device IDs into a list, and
 * Summary flattens a cache snapshot into one sorted string so two monitors can be compared for
 * equality. Tests that expect events call StartMonitoring and WaitStartupWindow first, because
 * changes inside the startup window raise no event.
 */
using static BluetoothConnect.Tests.TestFiles;

namespace BluetoothConnect.Tests;

public class BluetoothDeviceMonitorTests
{
    /// <summary>
    /// IDs are "BT::" plus the address with its colons dropped, e.g. 0A:1B:2C:3D:4E:5F gives
    /// BT::0A1B2C3D4E5F.
    /// </summary>
    private const string HeadphonesId = "BT::0A1B2C3D4E5F";
    private const string BandId = "BT::C47D11223344";

    /// <summary>
    /// Returns the list at once; it fills as events arrive, so callers wait on its Count with
    /// WaitUntil.
    /// </summary>
    private static List<string> Collect(BluetoothDeviceMonitor monitor, bool connected)
    {
        var ids = new List<string>();
        EventHandler<BluetoothDeviceEventArgs> handler = (_, e) =>
        {
            // The handler may run on a thread other than the test's, so additions are locked.
            lock (ids)
            {
                ids.Add(e.DeviceInfo.DeviceId);
            }
        };
        if (connected)
        {
            monitor.DeviceConnected += handler;
        }
        else
        {
            monitor.DeviceDisconnected += handler;
        }

        return ids;
    }

    private static string Summary(BluetoothDeviceMonitor monitor)
    {
        // Ordering by DeviceId makes the string independent of the order in which the cache
        // enumerates its entries.
        return string.Join("|", monitor.GetCachedDevicesSnapshot()
            .OrderBy(d => d.DeviceId)
            .Select(d => $"{d.DeviceId},{d.DeviceName},{d.DeviceAddress},{d.IsConnected},{d.IsPaired}"));
    }

    [Fact]
    public void DeviceConnectingAfterStartupWindowRaisesDeviceConnectedOnPoll()
    {
        using var files = new TestFiles();
        // Headphones connected and Band disconnected form the baseline that is read before
        // monitoring starts.
        files.WriteDevices(true, Device("Headphones", "0A:1B:2C:3D:4E:5F", connected: true), Device("Band", "C4:7D:11:22:33:44", connected: false, lowEnergy: true));
        using var monitor = new BluetoothDeviceMonitor();
        // 500 ms is the smallest accepted interval, so polling notices the change quickly.
        monitor.SetDevicePollInterval(TimeSpan.FromMilliseconds(500));
        var connected = Collect(monitor, connected: true);

        monitor.StartMonitoring();
        WaitStartupWindow();
        // A fresh file path changes what the monitor reads without touching the watched file, so
        // only polling can find this change.
        files.UseNewDeviceFile();
        files.WriteDevices(true, Device("Headphones", "0A:1B:2C:3D:4E:5F", connected: true), Device("Band", "C4:7D:11:22:33:44", connected: true, lowEnergy: true));

        WaitUntil(() => connected.Count > 0);
        // Only Band went from disconnected to connected; Headphones was already connected, so
        // exactly one event carries BandId.
        Assert.Equal(new[] { BandId }, connected);
    }

    [Fact]
    public void DisconnectIsRaisedOnlyAfterDebounceThreshold()
    {
        using var files = new TestFiles();
        files.WriteDevices(true, Device("Headphones", "0A:1B:2C:3D:4E:5F", connected: true));
        using var monitor = new BluetoothDeviceMonitor();
        // A 30-second interval keeps polling out of the test, so each check is driven by
        // RefreshNow.
        monitor.SetDevicePollInterval(TimeSpan.FromSeconds(30));
        var disconnected = Collect(monitor, connected: false);
        monitor.StartMonitoring();
        WaitStartupWindow();
        files.UseNewDeviceFile();
        files.WriteDevices(true, Device("Headphones", "0A:1B:2C:3D:4E:5F", connected: false));

        // The first disconnected reading is held back: no event, and the cached entry still says
        // connected.
        monitor.RefreshNow();
        Assert.Empty(disconnected);
        Assert.True(monitor.GetCachedDevicesSnapshot().Single().IsConnected);

        // The second consecutive disconnected reading crosses the threshold, so the event fires
        // and the cached state flips.
        monitor.RefreshNow();
        Assert.Equal(new[] { HeadphonesId }, disconnected);
        Assert.False(monitor.GetCachedDevicesSnapshot().Single().IsConnected);
    }

    [Fact]
    public void DeviceFileChangeReachesMonitorThroughWmiWatcherBeforeNextPoll()
    {
        using var files = new TestFiles();
        files.WriteDevices(true, Device("Headphones", "0A:1B:2C:3D:4E:5F", connected: false));
        using var monitor = new BluetoothDeviceMonitor();
        monitor.SetDevicePollInterval(TimeSpan.FromSeconds(30));
        var connected = Collect(monitor, connected: true);
        monitor.StartMonitoring();
        WaitStartupWindow();

        // This writes to the same file without UseNewDeviceFile; with a 30-second poll, an event
        // within WaitUntil's 5-second limit can only come from the watcher.
        files.WriteDevices(true, Device("Headphones", "0A:1B:2C:3D:4E:5F", connected: true));

        WaitUntil(() => connected.Count > 0);
        Assert.Equal(HeadphonesId, connected[0]);
    }

    [Fact]
    public void RequestBatteryRefreshStoresLevelByPropertyForClassicAndByGattForLowEnergy()
    {
        using var files = new TestFiles();
        files.WriteDevices(true,
            Device("Headphones", "0A:1B:2C:3D:4E:5F", connected: true, battery: 80),
            Device("Band", "C4:7D:11:22:33:44", connected: true, lowEnergy: true, battery: 55));
        using var monitor = new BluetoothDeviceMonitor();
        // RefreshNow fills the cache without starting monitoring, so the battery requests below
        // find both devices.
        monitor.RefreshNow();

        // Headphones is classic and Band is low energy, so the two requests take the property path
        // and the GATT path respectively.
        monitor.RequestBatteryRefresh(HeadphonesId);
        monitor.RequestBatteryRefresh(BandId);

        // The levels are set after the requests return, so the test waits until both are present.
        WaitUntil(() => monitor.GetCachedDevicesSnapshot().All(d => d.BatteryLevel.HasValue));
        var levels = monitor.GetCachedDevicesSnapshot().ToDictionary(d => d.DeviceId, d => d.BatteryLevel);
        Assert.Equal(80, levels[HeadphonesId]);
        Assert.Equal(55, levels[BandId]);
    }

    [Fact]
    public void FallbackWithoutWinRtEnumeratesSameDevicesUnderSameDeviceId()
    {
        using var files = new TestFiles();
        var devices = new[]
        {
            Device("Headphones", "0A:1B:2C:3D:4E:5F", connected: true),
            Device("Band", "C4:7D:11:22:33:44", connected: false, lowEnergy: true),
            Device("Speaker", "5C:F3:70:8A:0B:0C", connected: false, paired: false)
        };
        files.WriteDevices(true, devices);
        using var winRtMonitor = new BluetoothDeviceMonitor();
        winRtMonitor.RefreshNow();

        // The same three devices are written with WinRt false, so the second monitor enumerates
        // through the fallback; the unpaired Speaker checks that unpaired devices are kept too.
        files.WriteDevices(false, devices);
        using var fallbackMonitor = new BluetoothDeviceMonitor();
        fallbackMonitor.RefreshNow();

        Assert.Equal(3, fallbackMonitor.GetCachedDevicesSnapshot().Count);
        // Summary covers ID, name, address, connected and paired, so equal strings mean both paths
        // built identical entries.
        Assert.Equal(Summary(winRtMonitor), Summary(fallbackMonitor));
    }

    [Fact]
    public void PollIntervalBelow500MillisecondsIsRefused()
    {
        using var monitor = new BluetoothDeviceMonitor();

        monitor.SetDevicePollInterval(TimeSpan.FromMilliseconds(500));
        // 500 ms is accepted and 499 ms throws, so the floor is inclusive.
        Assert.Throws<ArgumentOutOfRangeException>(() => monitor.SetDevicePollInterval(TimeSpan.FromMilliseconds(499)));
    }

    [Fact]
    public async Task DeviceCacheRoundTripsThroughSaveAndLoad()
    {
        using var files = new TestFiles();
        files.WriteDevices(true, Device("Headphones", "0A:1B:2C:3D:4E:5F", connected: true), Device("Band", "C4:7D:11:22:33:44", connected: false, lowEnergy: true));
        // The cache subfolder is not created beforehand, so saving into a missing folder is
        // covered as well.
        var cachePath = Path.Combine(files.Folder, "cache", "DeviceCache.json");
        using var saved = new BluetoothDeviceMonitor();
        saved.RefreshNow();

        await saved.SaveDeviceCacheAsync(cachePath);
        using var loaded = new BluetoothDeviceMonitor();
        await loaded.LoadDeviceCacheAsync(cachePath);

        Assert.Equal(2, loaded.GetCachedDevicesSnapshot().Count);
        // The loaded monitor never refreshes, so its entries can only come from the file.
        Assert.Equal(Summary(saved), Summary(loaded));
    }

    [Fact]
    public void RemoveOldDevicesDropsOnlyEntriesOlderThanThreshold()
    {
        var cache = new BluetoothDeviceCache();
        var now = BluetoothDeviceInfo.GetJapanNow();
        // Entries 25 and 23 hours old straddle the 24-hour threshold used below.
        cache.AddOrUpdateDevice(new BluetoothDeviceInfo { DeviceId = "old", LastUpdatedTime = now.AddHours(-25) });
        cache.AddOrUpdateDevice(new BluetoothDeviceInfo { DeviceId = "recent", LastUpdatedTime = now.AddHours(-23) });

        // A threshold of 0 removes nothing, even though both entries are older than 0 hours.
        cache.RemoveOldDevices(0);
        Assert.Equal(2, cache.Count);

        // With 24 hours, the 25-hour-old entry is dropped and the 23-hour-old one stays.
        cache.RemoveOldDevices(24);
        Assert.Equal(new[] { "recent" }, cache.GetAllDevices().Select(d => d.DeviceId));
    }
}
