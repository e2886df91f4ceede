// 代替実装: WinRTのBluetooth API(Windows.Devices.Bluetooth)。機器ファイルの機器を扱う。
using BluetoothConnect.Stubs;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth;

/// <summary>
/// 機器への問い合わせでキャッシュを使うか
/// </summary>
public enum BluetoothCacheMode
{
    Cached,
    Uncached
}

/// <summary>
/// Bluetooth(クラシック)機器
/// </summary>
public static class BluetoothDevice
{
    /// <summary>
    /// クラシック機器をすべて列挙するセレクタ
    /// </summary>
    public static string GetDeviceSelector()
    {
        return DeviceSelector.Build(lowEnergy: false, isPaired: null);
    }

    /// <summary>
    /// ペアリング状態で絞り込んだクラシック機器のセレクタ
    /// </summary>
    public static string GetDeviceSelectorFromPairingState(bool pairingState)
    {
        return DeviceSelector.Build(lowEnergy: false, pairingState);
    }
}

/// <summary>
/// Bluetooth LE機器
/// </summary>
public sealed class BluetoothLEDevice : IDisposable
{
    private readonly int? _batteryLevel;

    private BluetoothLEDevice(int? batteryLevel)
    {
        _batteryLevel = batteryLevel;
    }

    /// <summary>
    /// LE機器をすべて列挙するセレクタ
    /// </summary>
    public static string GetDeviceSelector()
    {
        return DeviceSelector.Build(lowEnergy: true, isPaired: null);
    }

    /// <summary>
    /// ペアリング状態で絞り込んだLE機器のセレクタ
    /// </summary>
    public static string GetDeviceSelectorFromPairingState(bool pairingState)
    {
        return DeviceSelector.Build(lowEnergy: true, pairingState);
    }

    /// <summary>
    /// エンドポイントIDからLE機器を開く(見つからなければnull)
    /// </summary>
    public static IAsyncOperation<BluetoothLEDevice?> FromIdAsync(string deviceId)
    {
        return Open(entry => string.Equals(entry.EndpointId, deviceId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 48ビットのアドレスからLE機器を開く(見つからなければnull)
    /// </summary>
    public static IAsyncOperation<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress)
    {
        return Open(entry => entry.Address != null && entry.AddressValue == bluetoothAddress);
    }

    private static IAsyncOperation<BluetoothLEDevice?> Open(Func<DeviceEntry, bool> match)
    {
        return new AsyncOperation<BluetoothLEDevice?>(() =>
        {
            var entry = DeviceFile.Read().Devices.FirstOrDefault(d => d.IsLowEnergy && match(d));
            return entry == null ? null : new BluetoothLEDevice(entry.BatteryLevel);
        });
    }

    /// <summary>
    /// 指定したUUIDのGATTサービスを取得する
    /// </summary>
    public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
    {
        // Both cache modes behave the same here: the services come from the battery level read
        // from the device file when the device was opened. On Windows, Uncached queries the device
        // itself.
        return GetServices(serviceUuid == GattServiceUuids.Battery);
    }

    /// <summary>
    /// すべてのGATTサービスを取得する
    /// </summary>
    public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
    {
        // This returns only a Battery Service, or nothing, whereas on Windows the result lists
        // every primary service the device exposes.
        return GetServices(includeBattery: true);
    }

    // バッテリー残量を持つ機器だけがBattery Serviceを持つ
    private IAsyncOperation<GattDeviceServicesResult> GetServices(bool includeBattery)
    {
        return new AsyncOperation<GattDeviceServicesResult>(() => new GattDeviceServicesResult(
            includeBattery && _batteryLevel.HasValue
                ? new[] { new GattDeviceService((byte)_batteryLevel.Value) }
                : Array.Empty<GattDeviceService>()));
    }

    /// <summary>
    /// This is empty here, while disposing the WinRT device releases its connection.
    /// </summary>
    public void Dispose()
    {
    }
}
