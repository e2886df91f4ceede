// 代替実装: WinRTのGATT API(Windows.Devices.Bluetooth.GenericAttributeProfile)。Battery Serviceだけを持つ。
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

/// <summary>
/// GATT通信の結果
/// </summary>
public enum GattCommunicationStatus
{
    Success
}

/// <summary>
/// GATTサービスのUUID
/// </summary>
public static class GattServiceUuids
{
    /// <summary>
    /// Battery Service (0x180F)
    /// </summary>
    public static Guid Battery { get; } = new Guid("0000180f-0000-1000-8000-00805f9b34fb");
}

/// <summary>
/// GATT特性のUUID
/// </summary>
public static class GattCharacteristicUuids
{
    /// <summary>
    /// Battery Level (0x2A19)
    /// </summary>
    public static Guid BatteryLevel { get; } = new Guid("00002a19-0000-1000-8000-00805f9b34fb");
}

/// <summary>
/// GATTサービス取得の結果
/// </summary>
public sealed class GattDeviceServicesResult
{
    internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
    {
        Services = services;
    }

    /// <summary>
    /// 通信結果
    /// </summary>
    public GattCommunicationStatus Status => GattCommunicationStatus.Success;

    /// <summary>
    /// 取得したサービス
    /// </summary>
    public IReadOnlyList<GattDeviceService> Services { get; }
}

/// <summary>
/// Battery Service
/// </summary>
public sealed class GattDeviceService : IDisposable
{
    private readonly byte _batteryLevel;

    internal GattDeviceService(byte batteryLevel)
    {
        _batteryLevel = batteryLevel;
    }

    /// <summary>
    /// 指定したUUIDの特性を取得する
    /// </summary>
    public IReadOnlyList<GattCharacteristic> GetCharacteristics(Guid characteristicUuid)
    {
        return characteristicUuid == GattCharacteristicUuids.BatteryLevel
            ? new[] { new GattCharacteristic(_batteryLevel) }
            : Array.Empty<GattCharacteristic>();
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// Battery Level特性
/// </summary>
public sealed class GattCharacteristic
{
    private readonly byte _value;

    internal GattCharacteristic(byte value)
    {
        _value = value;
    }

    /// <summary>
    /// 特性の値を読み取る
    /// </summary>
    public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
    {
        return new AsyncOperation<GattReadResult>(() => new GattReadResult(new ByteBuffer(new[] { _value })));
    }
}

/// <summary>
/// 特性の読み取り結果
/// </summary>
public sealed class GattReadResult
{
    internal GattReadResult(IBuffer value)
    {
        Value = value;
    }

    /// <summary>
    /// 通信結果
    /// </summary>
    public GattCommunicationStatus Status => GattCommunicationStatus.Success;

    /// <summary>
    /// 読み取った値
    /// </summary>
    public IBuffer Value { get; }
}
