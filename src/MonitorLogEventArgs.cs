namespace BluetoothConnect;

/// <summary>
/// Bluetooth監視のログ通知イベントの引数
/// </summary>
public class MonitorLogEventArgs : EventArgs
{
    /// <summary>
    /// 通知メッセージ
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// 関連した例外
    /// </summary>
    public Exception? Exception { get; }

    /// <summary>
    /// 対象デバイスID
    /// </summary>
    public string? DeviceId { get; }

    /// <summary>
    /// 対象デバイス名
    /// </summary>
    public string? DeviceName { get; }

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="message">通知メッセージ</param>
    /// <param name="exception">関連した例外</param>
    /// <param name="deviceId">対象デバイスID</param>
    /// <param name="deviceName">対象デバイス名</param>
    public MonitorLogEventArgs(string message, Exception? exception, string? deviceId, string? deviceName)
    {
        Message = message;
        Exception = exception;
        DeviceId = deviceId;
        DeviceName = deviceName;
    }
}
