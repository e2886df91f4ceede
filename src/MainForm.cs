/*
 * Keeps a hidden form in the task tray that reports Bluetooth devices. On the first show it leaves
 * the window hidden, loads the device cache and starts the monitor. Monitor events arrive off the
 * UI thread and are passed through BeginInvoke to balloon notifications, while log requests go
 * straight to a locked append to the log file. Hovering over the tray icon fills the label with
 * paired devices and shows the borderless form near the cursor, and a one-second timer hides it
 * again. Exit asks for confirmation, stops monitoring, saves the cache, then disposes the monitor
 * and the icon before the application exits.
 */
using System.Text;

namespace BluetoothConnect;

/// <summary>
/// タスクトレイに常駐し、Bluetooth機器の接続・切断を通知するメインフォーム
/// カーソルがタスクトレイアイコンに乗っている間は、ペアリング済機器の接続状態を一覧表示する
/// </summary>
public partial class MainForm : Form
{
    /// <summary>
    /// ボタンの通常時の背景色
    /// </summary>
    public static readonly Color DefaultButtonColor = Color.LightSkyBlue;

    /// <summary>
    /// ボタンにカーソルが乗ったときの背景色
    /// </summary>
    public static readonly Color OnCursorButtonColor = Color.DeepSkyBlue;

    /// <summary>
    /// 一覧に表示するペアリング済機器の最大数
    /// </summary>
    private const int MaxListedDevices = 10;

    /// <summary>
    /// Bluetooth機器の監視
    /// </summary>
    private readonly BluetoothDeviceMonitor _monitor = new();

    /// <summary>
    /// ログ書き込みの排他制御用ロック
    /// </summary>
    private readonly object _logLock = new();

    /// <summary>
    /// 一覧を表示したときのカーソル位置
    /// </summary>
    private Point _trayCursorPosition;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public MainForm()
    {
        InitializeComponent();

        // The handlers are attached here, before StartMonitoring runs from SetVisibleCore when
        // Application.Run first shows the form, so the monitor has subscribers from its first
        // event.
        _monitor.DeviceConnected += Monitor_DeviceConnected;
        _monitor.DeviceDisconnected += Monitor_DeviceDisconnected;
        _monitor.DeviceInfoUpdated += Monitor_DeviceInfoUpdated;
        _monitor.LogRequested += Monitor_LogRequested;
    }

    /// <summary>
    /// ログとデバイスキャッシュを置くフォルダ
    /// </summary>
    private static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BluetoothConnect");

    /// <summary>
    /// デバイスキャッシュファイルのパス
    /// </summary>
    private static string DeviceCacheFilePath => Path.Combine(DataFolder, "DeviceCache.json");

    /// <summary>
    /// ログファイルに1行追記する
    /// </summary>
    /// <param name="message">ログメッセージ</param>
    /// <param name="isError">エラーとして記録するか</param>
    public void OutLogFile(string message, bool isError)
    {
        // Any failure, such as an unwritable folder or a locked file, goes only to the debug
        // output, so logging never throws into callers like the monitor event handlers.
        try
        {
            // Log calls can come from monitor threads through Monitor_LogRequested as well as from
            // the UI thread, so the directory creation and the append are serialized.
            lock (_logLock)
            {
                Directory.CreateDirectory(DataFolder);
                var line = $"{DateTime.Now:yyyy/MM/dd HH:mm:ss} [{(isError ? "ERROR" : "INFO")}] {message}{Environment.NewLine}";
                File.AppendAllText(Path.Combine(DataFolder, "BluetoothConnect.log"), line, Encoding.UTF8);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(ex.ToString());
        }
    }

    /// <summary>
    /// 起動時(最初の表示要求)はウィンドウを出さずに監視を開始する
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        // Application.Run reaches this before a handle exists. Creating the handle here lets
        // BeginInvoke work for later monitor events, and forcing value to false keeps the window
        // hidden at startup. Later Show and Hide calls pass through unchanged.
        if (!IsHandleCreated)
        {
            CreateHandle();
            value = false;
            StartMonitoring();
        }

        base.SetVisibleCore(value);
    }

    /// <summary>
    /// デバイスキャッシュを読み込み、Bluetooth機器の監視を開始する
    /// </summary>
    private async void StartMonitoring()
    {
        try
        {
            await _monitor.LoadDeviceCacheAsync(DeviceCacheFilePath);
        }
        catch (Exception ex)
        {
            // 読めないキャッシュは使わずに監視を始める(終了時に保存し直す)
            OutLogFile("デバイスキャッシュを読み込めませんでした。\r\n" + ex.ToString(), true);
        }

        try
        {
            // This runs only after the cache load above has finished or failed, so a broken cache
            // never stops monitoring from starting.
            _monitor.StartMonitoring();
            OutLogFile("Bluetooth機器の監視を開始しました。", false);
        }
        catch (Exception ex)
        {
            OutLogFile("Bluetooth機器の監視を開始できませんでした。\r\n" + ex.ToString(), true);
            // The application stays in the tray after this dialog, without monitoring.
            using var dialog = new MsgDialog("Bluetooth機器の監視を開始できませんでした。", MessageBoxButtons.OK, this) { MainFormOwner = this };
            dialog.ShowDialog();
        }
    }

    /// <summary>
    /// 監視のイベントはワーカースレッドで届くため、UIスレッドで処理する
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        // Before a handle exists or after disposal, the action is dropped instead of letting
        // BeginInvoke throw, so late events during shutdown are lost quietly.
        if (IsHandleCreated && !IsDisposed)
        {
            BeginInvoke(action);
        }
    }

    /// <summary>
    /// タスクトレイからバルーン通知を出す
    /// </summary>
    private void ShowNotification(string message)
    {
        notifyIcon.BalloonTipText = message;
        notifyIcon.ShowBalloonTip(3000);
    }

    // デバイス接続時
    private void Monitor_DeviceConnected(object? sender, BluetoothDeviceEventArgs e)
    {
        // The battery refresh is requested on the event's own thread, and only the notification is
        // moved to the UI thread.
        _monitor.RequestBatteryRefresh(e.DeviceInfo.DeviceId);
        RunOnUiThread(() => ShowNotification($"{e.DeviceInfo.DeviceName} が接続されました。"));
    }

    // デバイス切断時
    private void Monitor_DeviceDisconnected(object? sender, BluetoothDeviceEventArgs e)
    {
        RunOnUiThread(() => ShowNotification($"{e.DeviceInfo.DeviceName} が切断されました。"));
    }

    // デバイスのバッテリー情報取得時
    private void Monitor_DeviceInfoUpdated(object? sender, BluetoothDeviceEventArgs e)
    {
        RunOnUiThread(() => ShowNotification($"{e.DeviceInfo.DeviceName} のバッテリー残量: {e.DeviceInfo.BatteryLevel}%"));
    }

    // 監視からのログ通知
    private void Monitor_LogRequested(object? sender, MonitorLogEventArgs e)
    {
        // For example, a DeviceName of "Mouse" with a DeviceId of "X" appends " (機器: Mouse X)".
        // Entries that carry an exception are logged as errors, with the exception text on the
        // following lines.
        var device = e.DeviceName is null ? string.Empty : $" (機器: {e.DeviceName} {e.DeviceId})";
        var exception = e.Exception is null ? string.Empty : "\r\n" + e.Exception.ToString();
        OutLogFile(e.Message + device + exception, e.Exception is not null);
    }

    /// <summary>
    /// ペアリング済機器の接続状態の一覧(最大10台)
    /// </summary>
    private string BuildDeviceListText()
    {
        // This keeps the snapshot's order, drops unpaired devices and keeps the first 10, giving
        // lines such as "Mouse: 接続中 (バッテリー 80%)". The battery part appears only when a level is
        // known.
        var lines = _monitor.GetCachedDevicesSnapshot()
            .Where(device => device.IsPaired)
            .Take(MaxListedDevices)
            .Select(device => $"{device.DeviceName}: {(device.IsConnected ? "接続中" : "未接続")}"
                + (device.BatteryLevel.HasValue ? $" (バッテリー {device.BatteryLevel}%)" : string.Empty))
            .ToList();

        return lines.Count == 0 ? "ペアリング済の機器はありません。" : string.Join(Environment.NewLine, lines);
    }

    // タスクトレイアイコンにカーソルが乗ったとき
    private void NotifyIcon_MouseMove(object sender, MouseEventArgs e)
    {
        // HideTimer_Tick compares against this position to decide when the cursor has left the
        // icon.
        _trayCursorPosition = Cursor.Position;
        deviceListLabel.Text = BuildDeviceListText();

        if (!Visible)
        {
            // アイコンに重ならないようカーソルの上側に、画面からはみ出さないように表示する
            var workingArea = Screen.FromPoint(_trayCursorPosition).WorkingArea;
            // For example, with a working area of 0,0 to 1920,1040, a cursor at (1900,1060) and a
            // 200x100 form: X = max(0, min(1900, 1720)) = 1720, and Y = max(0, min(1044, 1040) -
            // 100) = 940. The form sits just above the taskbar, and its right edge stays on
            // screen.
            Location = new Point(
                Math.Max(workingArea.Left, Math.Min(_trayCursorPosition.X, workingArea.Right - Width)),
                Math.Max(workingArea.Top, Math.Min(_trayCursorPosition.Y - 16, workingArea.Bottom) - Height));
            Show();
        }

        // The timer keeps ticking every second while the list is shown.
        hideTimer.Start();
    }

    // カーソルがアイコンから離れたら一覧を隠す
    private void HideTimer_Tick(object sender, EventArgs e)
    {
        // MouseMove updates the saved position only while the cursor is over the icon. Once the
        // cursor moves anywhere else, the next tick, up to a second later, stops the timer and
        // hides the list.
        if (Cursor.Position == _trayCursorPosition)
        {
            return;
        }

        hideTimer.Stop();
        Hide();
    }

    // 「BluetoothConnectについて」メニュー
    private void AboutMenuItem_Click(object sender, EventArgs e)
    {
        using var about = new About(this);
        about.ShowDialog();
    }

    // 「終了」メニュー
    private async void ExitMenuItem_Click(object sender, EventArgs e)
    {
        // 一覧を隠し、確認ダイアログを画面中央に出す
        Hide();
        using (var dialog = new MsgDialog("BluetoothConnectを終了しますか？", MessageBoxButtons.YesNo, this) { MainFormOwner = this })
        {
            if (dialog.ShowDialog() != DialogResult.Yes)
            {
                return;
            }
        }

        try
        {
            _monitor.StopMonitoring();
            await _monitor.SaveDeviceCacheAsync(DeviceCacheFilePath);
        }
        catch (Exception ex)
        {
            OutLogFile("終了処理でエラーが発生しました。\r\n" + ex.ToString(), true);
        }

        OutLogFile("BluetoothConnectを終了しました。", false);
        // This runs even when stop or save failed, because the catch only logs. Disposing the
        // NotifyIcon removes the tray icon at once instead of leaving it until the next hover.
        _monitor.Dispose();
        notifyIcon.Dispose();
        Application.Exit();
    }
}
