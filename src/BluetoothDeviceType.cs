namespace BluetoothConnect;

/// <summary>
/// Bluetoothデバイスの大分類
/// </summary>
public enum BluetoothDeviceType
{
    /// <summary>
    /// 不明
    /// </summary>
    Unknown
}
