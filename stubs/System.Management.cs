// 代替実装: WMI(System.Management)のデバイス変化イベント監視。
// 機器ファイルが変わると、Windowsの機器構成変化と同じく EventType 7 のイベントを上げる。
using BluetoothConnect.Stubs;

namespace System.Management;

/// <summary>
/// WMI接続のオプション
/// </summary>
public sealed class ConnectionOptions
{
    /// <summary>
    /// 特権を有効にするか
    /// </summary>
    public bool EnablePrivileges { get; set; }
}

/// <summary>
/// WMIの名前空間への接続(このマシン上では常に接続できる)
/// </summary>
public sealed class ManagementScope
{
    /// <summary>
    /// The path is ignored in this stub and Connect does nothing, whereas the real ManagementScope
    /// binds to the named WMI namespace when it connects.
    /// </summary>
    public ManagementScope(string path)
    {
    }

    /// <summary>
    /// 接続オプション
    /// </summary>
    public ConnectionOptions Options { get; } = new ConnectionOptions();

    /// <summary>
    /// 接続する
    /// </summary>
    public void Connect()
    {
    }
}

/// <summary>
/// WQLのイベントクエリ
/// </summary>
public sealed class WqlEventQuery
{
    public WqlEventQuery(string queryOrEventClassName)
    {
    }
}

/// <summary>
/// WMIイベントのオブジェクト
/// </summary>
public sealed class ManagementBaseObject
{
    private readonly Dictionary<string, object> _properties;

    internal ManagementBaseObject(Dictionary<string, object> properties)
    {
        _properties = properties;
    }

    /// <summary>
    /// プロパティの値(ないときはnull)
    /// </summary>
    public object? this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;
}

/// <summary>
/// WMIイベント到着時の引数
/// </summary>
public sealed class EventArrivedEventArgs : EventArgs
{
    internal EventArrivedEventArgs(ManagementBaseObject newEvent)
    {
        NewEvent = newEvent;
    }

    /// <summary>
    /// 到着したイベント
    /// </summary>
    public ManagementBaseObject NewEvent { get; }
}

/// <summary>
/// WMIイベントの監視(機器ファイルの変更を機器構成の変化として通知する)
/// </summary>
public sealed class ManagementEventWatcher : IDisposable
{
    private FileSystemWatcher? _fileWatcher;

    /// <summary>
    /// Scope and query are ignored here. The real watcher raises only events matching its WQL
    /// query, while this one raises an EventType 7 event for any change, creation or rename of the
    /// device file.
    /// </summary>
    public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
    {
    }

    /// <summary>
    /// イベント到着
    /// </summary>
    public event EventHandler<EventArrivedEventArgs>? EventArrived;

    /// <summary>
    /// 監視を開始する
    /// </summary>
    public void Start()
    {
        var path = DeviceFile.FilePath;
        var folder = path == null ? null : Path.GetDirectoryName(path);
        // With no file path or a missing folder, Start returns without watching, so no events ever
        // arrive.
        if (folder == null || !Directory.Exists(folder))
        {
            return;
        }

        _fileWatcher = new FileSystemWatcher(folder, Path.GetFileName(path));
        _fileWatcher.Changed += OnDeviceFileChanged;
        _fileWatcher.Created += OnDeviceFileChanged;
        _fileWatcher.Renamed += OnDeviceFileChanged;
        _fileWatcher.EnableRaisingEvents = true;
    }

    private void OnDeviceFileChanged(object sender, FileSystemEventArgs e)
    {
        // EventType 7 = ConfigChanged
        EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(new Dictionary<string, object> { ["EventType"] = 7 })));
    }

    /// <summary>
    /// 監視を停止する
    /// </summary>
    public void Stop()
    {
        _fileWatcher?.Dispose();
        _fileWatcher = null;
    }

    public void Dispose()
    {
        Stop();
    }
}
