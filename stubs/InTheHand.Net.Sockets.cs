// 代替実装: InTheHand.Net.Bluetooth の BluetoothClient と BluetoothDeviceInfo。機器ファイルの機器を列挙する。
using BluetoothConnect.Stubs;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Sockets;

/// <summary>
/// 列挙された機器の情報
/// </summary>
public sealed class BluetoothDeviceInfo
{
    internal BluetoothDeviceInfo(DeviceEntry entry)
    {
        DeviceName = entry.Name;
        DeviceAddress = new BluetoothAddress(entry.AddressValue);
        Connected = entry.IsConnected;
        Authenticated = entry.IsPaired;
        ClassOfDevice = entry.ClassOfDevice.HasValue ? new ClassOfDevice(entry.ClassOfDevice.Value) : null;
    }

    /// <summary>
    /// 機器名
    /// </summary>
    public string DeviceName { get; }

    /// <summary>
    /// アドレス
    /// </summary>
    public BluetoothAddress DeviceAddress { get; }

    /// <summary>
    /// 接続中か
    /// </summary>
    public bool Connected { get; }

    /// <summary>
    /// ペアリング済みか
    /// </summary>
    public bool Authenticated { get; }

    /// <summary>
    /// Class of Device(不明のときはnull)
    /// </summary>
    public ClassOfDevice? ClassOfDevice { get; }
}

/// <summary>
/// Bluetooth機器の列挙クライアント
/// </summary>
public sealed class BluetoothClient : IDisposable
{
    /// <summary>
    /// 機器ファイルのすべての機器を列挙する
    /// </summary>
    public IReadOnlyCollection<BluetoothDeviceInfo> DiscoverDevices()
    {
        return DeviceFile.Read().Devices.Select(entry => new BluetoothDeviceInfo(entry)).ToList();
    }

    public void Dispose()
    {
    }
}
