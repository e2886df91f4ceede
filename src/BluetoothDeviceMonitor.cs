/*
 * Tracks the connection state of Bluetooth devices and reports changes through the
 * DeviceConnected, DeviceDisconnected and DeviceInfoUpdated events. StartMonitoring runs one
 * silent refresh. After that, a WMI device-change watcher and a repeating timer both call
 * RefreshConnectedDevices, which enumerates through WinRT selectors and falls back to InTheHand's
 * BluetoothClient when WinRT returns nothing. Each refresh merges its results into
 * BluetoothDeviceCache. It reports connects at once but confirms disconnects only after a run of
 * not-connected observations. Refreshes never overlap, so requests that arrive during a run fold
 * into one rerun. Battery levels are fetched on background tasks under a two-second budget and a
 * cancellation source that cleanup cancels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using Timer = System.Threading.Timer;

namespace BluetoothConnect
{
    /// <summary>
    /// Bluetoothデバイス(TWS等)の接続状態監視用クラス
    /// </summary>
    public class BluetoothDeviceMonitor : IDisposable
    {
        // === メンバー変数 ===
        /// <summary>
        /// デバイスキャッシュ
        /// </summary>
        private readonly BluetoothDeviceCache _deviceCache;

        /// <summary>
        /// WMI監視オブジェクト
        /// </summary>
        private ManagementEventWatcher? _deviceChangeWatcher;

        /// <summary>
        /// 監視中フラグ
        /// </summary>
        private bool _isMonitoring;

        /// <summary>
        /// 初期化中フラグ
        /// </summary>
        private bool _isInitializing;

        /// <summary>
        /// 初期化完了待機用のキャンセルトークンソース
        /// </summary>
        private CancellationTokenSource? _initializationCancellation;

        /// <summary>
        /// InTheHandデバイス列挙用クライアント
        /// </summary>
        private BluetoothClient? _bluetoothClient;

        /// <summary>
        /// 接続状態のポーリング用タイマー
        /// </summary>
        private Timer? _devicePollTimer;

        /// <summary>
        /// 破棄済みフラグ
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// デバイス一覧更新処理の排他制御用ロック
        /// </summary>
        private readonly object _refreshLock = new();

        /// <summary>
        /// 切断判定のデバウンス管理用ロック
        /// </summary>
        private readonly object _disconnectDebounceLock = new();

        /// <summary>
        /// 切断判定保留数(デバイスID単位)
        /// </summary>
        private readonly Dictionary<string, int> _pendingDisconnectCounts = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// デバイスキャッシュの保持期間
        /// </summary>
        private readonly TimeSpan _cacheRetention = TimeSpan.FromDays(30);

        /// <summary>
        /// 古いキャッシュ削除処理の実行間隔
        /// </summary>
        private readonly TimeSpan _cacheCleanupInterval = TimeSpan.FromMinutes(30);

        /// <summary>
        /// 最終キャッシュ削除日時(日本時間)
        /// </summary>
        private DateTime _lastCacheCleanupJst = DateTime.MinValue;

        /// <summary>
        /// バッテリー取得タスクの排他制御用ロック
        /// </summary>
        private readonly object _batteryFetchLock = new();

        /// <summary>
        /// バッテリー取得処理中のデバイスID管理
        /// </summary>
        private readonly HashSet<string> _batteryFetchInProgress = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// ポーリング間隔の下限
        /// </summary>
        private static readonly TimeSpan _minDevicePollInterval = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Default period of the poll timer, replaced by SetDevicePollInterval. It also feeds
        /// GetDisconnectConfirmationThreshold, so changing it changes how many not-connected
        /// refreshes a disconnect needs. At 2 s the threshold is ceil(3000/2000) = 2.
        /// </summary>
        private TimeSpan _devicePollInterval = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Limit for each FindAllAsync call. EnumerateDevicesWithWinRT runs four selectors one
        /// after another on the calling thread, so one refresh can block for roughly 12 seconds
        /// before it reaches the InTheHand fallback.
        /// </summary>
        private readonly TimeSpan _deviceEnumerationTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// バッテリー取得処理のタイムアウト時間
        /// </summary>
        private readonly TimeSpan _batteryQueryTimeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// バッテリー取得処理のキャンセル管理用
        /// </summary>
        private CancellationTokenSource? _batteryFetchCancellation;

        /// <summary>
        /// WinRT列挙で取得するデバイス情報のプロパティ
        /// </summary>
        private static readonly string[] _deviceInformationProperties =
        {
            "System.Devices.Aep.DeviceAddress",
            "System.Devices.Aep.IsConnected",
            "System.Devices.Aep.IsPaired"
        };

        /// <summary>
        /// バッテリー取得で試行するプロパティキー候補
        /// </summary>
        private static readonly string[] _batteryPropertyCandidates =
        {
            "System.Devices.Aep.BatteryLevel"
        };

        /// <summary>
        /// 取得失敗したバッテリー系プロパティの一時キャッシュ(補助扱い)
        /// </summary>
        private static readonly HashSet<string> _invalidBatteryProperties = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Static lock for the static set above. That set is shared by every monitor instance in
        /// the process, so a property that failed once is skipped by all instances until the
        /// process ends.
        /// </summary>
        private static readonly object _invalidBatteryPropertiesLock = new();

        /// <summary>
        /// デバイス一覧更新の実行中フラグ
        /// </summary>
        private bool _refreshInProgress;

        /// <summary>
        /// デバイス一覧更新の再実行要求フラグ
        /// </summary>
        private bool _refreshRequested;

        /// <summary>
        /// 再実行時の初期イベント発火フラグ
        /// </summary>
        private bool _pendingEmitInitialEvents;

        /// <summary>
        /// ポーリング間隔を変更する
        /// </summary>
        /// <param name="interval">ポーリング間隔</param>
        public void SetDevicePollInterval(TimeSpan interval)
        {
            // Anything under 500 ms is rejected. At exactly 500 ms,
            // GetDisconnectConfirmationThreshold gives ceil(3000/500) = 6 refreshes to confirm a
            // disconnect.
            if (interval < _minDevicePollInterval)
            {
                throw new ArgumentOutOfRangeException(nameof(interval), $"interval must be >= {_minDevicePollInterval.TotalMilliseconds}ms");
            }

            // The value is stored even when no timer exists yet, so a later StartMonitoring uses
            // it when it creates the timer.
            _devicePollInterval = interval;
            if (_devicePollTimer == null)
            {
                return;
            }

            try
            {
                // Both the due time and the period become the new value, so the next tick comes
                // one full interval after this call rather than on the old schedule.
                // ObjectDisposedException is swallowed because cleanup or Dispose on another
                // thread can dispose the timer between the null check and this call.
                _devicePollTimer.Change(_devicePollInterval, _devicePollInterval);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// キャンセルとDisposeを安全に実施する
        /// </summary>
        /// <param name="source">対象のキャンセルトークンソース</param>
        private static void CancelAndDisposeCancellation(ref CancellationTokenSource? source)
        {
            // Taking the field by ref lets the finally block null the caller's field directly, so
            // no disposed source stays reachable. A null source is a no-op, which makes repeated
            // cleanup calls harmless.
            if (source == null)
            {
                return;
            }

            try
            {
                // Cancel runs registered callbacks, and those can throw. The exception only goes
                // to debug output so that Dispose and the nulling in finally still happen.
                source.Cancel();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
            }
            finally
            {
                source.Dispose();
                source = null;
            }
        }

        // === プライベートメソッド ===

        /// <summary>
        /// 監視リソースをクリーンアップする
        /// </summary>
        private void CleanupMonitoringResources()
        {
            // ポーリングタイマーの停止
            if (_devicePollTimer != null)
            {
                // The timer is stopped first so no new ticks begin while the watcher and tokens
                // are torn down. A tick that is already running is not waited for and can still
                // finish its refresh.
                _devicePollTimer.Dispose();
                _devicePollTimer = null;
            }

            // 初期化キャンセル用トークンの破棄
            CancelAndDisposeCancellation(ref _initializationCancellation);

            // バッテリー取得タスクのキャンセル用トークン破棄
            CancelAndDisposeCancellation(ref _batteryFetchCancellation);

            // WMI監視オブジェクトの破棄
            if (_deviceChangeWatcher != null)
            {
                // Stop and the unsubscribe are wrapped separately, so a failure in one still lets
                // the other run and the watcher is still disposed. Failures go to LogRequested
                // rather than being thrown.
                try
                {
                    _deviceChangeWatcher.Stop();
                }
                catch (Exception ex)
                {
                    RaiseLogRequested("Bluetooth機器の監視停止でエラーが発生しました。", ex);
                }

                try
                {
                    _deviceChangeWatcher.EventArrived -= OnDeviceChange;
                }
                catch (Exception ex)
                {
                    RaiseLogRequested("Bluetooth機器の監視処理でエラーが発生しました。", ex);
                }

                _deviceChangeWatcher.Dispose();
                _deviceChangeWatcher = null;
            }

            // バッテリー取得タスク管理の初期化
            lock (_batteryFetchLock)
            {
                // Clearing the set lets fetches start right away after a restart, even if tasks
                // from the cancelled run have not yet reached the finally block that removes their
                // id.
                _batteryFetchInProgress.Clear();
            }
        }

        /// <summary>
        /// 接続状態ポーリングタイマー発火時の処理
        /// </summary>
        /// <param name="state">未使用</param>
        private void OnDevicePollTimerTick(object? state)
        {
            // Timer callbacks can still run after the timer was disposed, so these checks stop
            // ticks that were queued before cleanup or Dispose.
            if (_disposed)
            {
                return;
            }

            if (!_isMonitoring)
            {
                return;
            }

            try
            {
                // Ticks fire on pool threads even while an earlier refresh is still running. In
                // that case RefreshConnectedDevices only flags a rerun instead of enumerating in
                // parallel.
                RefreshConnectedDevices(emitInitialEvents: false);
            }
            catch (Exception ex)
            {
                // The exception is caught here because an exception escaping a timer callback on a
                // pool thread would end the process.
                LogDebug($"ポーリング処理で例外: {ex}");
                RaiseLogRequested("Bluetooth監視のポーリング処理で例外が発生しました。", ex);
            }
        }

        /// <summary>
        /// デバッグログ出力
        /// </summary>
        /// <param name="message">メッセージ</param>
        private void LogDebug(string message)
        {
            // Debug.WriteLine calls are dropped from builds without the DEBUG symbol, so these
            // messages never reach LogRequested subscribers.
            Debug.WriteLine($"[BluetoothDeviceMonitor] {DateTime.Now:HH:mm:ss.fff} {message}");
        }

        /// <summary>
        /// ログ通知イベント
        /// </summary>
        public event EventHandler<MonitorLogEventArgs>? LogRequested;

        /// <summary>
        /// ログメッセージ通知
        /// </summary>
        /// <param name="message">通知メッセージ</param>
        /// <param name="exception">関連した例外</param>
        /// <param name="deviceId">対象デバイスID</param>
        /// <param name="deviceName">対象デバイス名</param>
        private void RaiseLogRequested(string message, Exception? exception = null, string? deviceId = null, string? deviceName = null)
        {
            // Handlers run synchronously on whichever thread raised the log: timer, WMI,
            // background battery task or caller. An exception from a handler therefore surfaces in
            // that path, often inside a catch block.
            LogRequested?.Invoke(this, new MonitorLogEventArgs(message, exception, deviceId, deviceName));
        }

        /// <summary>
        /// デバイス対象ログ通知
        /// </summary>
        /// <param name="message">通知メッセージ</param>
        /// <param name="deviceInfo">対象デバイス</param>
        /// <param name="exception">関連した例外</param>
        private void RaiseDeviceLogRequested(string message, BluetoothDeviceInfo? deviceInfo, Exception? exception = null)
        {
            // Without a device, the log is raised with a null id and a null name.
            if (deviceInfo == null)
            {
                RaiseLogRequested(message, exception);
                return;
            }

            RaiseLogRequested(message, exception, deviceInfo.DeviceId, deviceInfo.DeviceName);
        }

        // === イベント定義 ===
        /// <summary>
        /// デバイス接続イベント
        /// </summary>
        public event EventHandler<BluetoothDeviceEventArgs>? DeviceConnected;

        /// <summary>
        /// デバイス切断イベント
        /// </summary>
        public event EventHandler<BluetoothDeviceEventArgs>? DeviceDisconnected;

        /// <summary>
        /// デバイス情報更新イベント
        /// </summary>
        public event EventHandler<BluetoothDeviceEventArgs>? DeviceInfoUpdated;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public BluetoothDeviceMonitor()
        {
            // The InTheHand client is created eagerly. EnsureBluetoothClient makes a new one only
            // if the field has become null, which Dispose does.
            _deviceCache = new BluetoothDeviceCache();
            _bluetoothClient = new BluetoothClient();
            _isMonitoring = false;
            // The monitor starts in the initializing state. A refresh that runs before
            // StartMonitoring's delay completes therefore updates the cache but raises no connect
            // or disconnect events.
            _isInitializing = true;
            _disposed = false;
        }

        // === Public Method ===

        /// <summary>
        /// デバイス監視を開始
        /// </summary>
        public void StartMonitoring()
        {
            // Repeated calls while monitoring do nothing. A call after StopMonitoring rebuilds
            // every resource.
            if (_isMonitoring)
            {
                return;
            }

            // All steps share one try, so a failure at any point, most likely the WMI connection,
            // tears down whatever was already created before the error is rethrown. Cleanup comes
            // first so that timers, watchers and tokens from a previous run cannot keep firing.
            // The initial refresh fills the cache before any event source is attached.
            try
            {
                // 監視再開時にゾンビタスクが残らないようにリソースを初期化
                CleanupMonitoringResources();

                // 初期デバイス列挙 (ログ/イベントは抑止)
                RefreshConnectedDevices(emitInitialEvents: false);

                // WMI監視開始
                StartDeviceChangeWatcher();

                // Cleanup has just nulled the timer, so a fresh one is created here. Its first
                // tick comes one poll interval after start, not immediately.
                if (_devicePollTimer == null)
                {
                    _devicePollTimer = new Timer(OnDevicePollTimerTick, null, _devicePollInterval, _devicePollInterval);
                }
                else
                {
                    _devicePollTimer.Change(_devicePollInterval, _devicePollInterval);
                }

                // _isMonitoring turns true only now. Any tick that fires earlier returns at the
                // check in OnDevicePollTimerTick.
                _isMonitoring = true;
                // For the next three seconds, refreshes update the cache without raising connect
                // or disconnect events. Devices that were already on when monitoring began
                // therefore produce no connect events.
                _isInitializing = true;

                // 初期化完了待機用のタスク開始 (3秒後に初期化完了とする)
                CancelAndDisposeCancellation(ref _initializationCancellation);
                // Each start gets a new source. Cancelling it, through cleanup or another start,
                // leaves _isInitializing true, so no events are raised until a later start's delay
                // completes.
                _initializationCancellation = new CancellationTokenSource();
                var token = _initializationCancellation.Token;

                // Battery fetches scheduled from now on capture this token. Cleanup cancels it,
                // which stops those fetches and suppresses their DeviceInfoUpdated event.
                CancelAndDisposeCancellation(ref _batteryFetchCancellation);
                _batteryFetchCancellation = new CancellationTokenSource();

                Task.Run(async () =>
                {
                    try
                    {
                        // Task.Delay throws TaskCanceledException when the token is cancelled, and
                        // the catch below absorbs it. The IsCancellationRequested check covers
                        // cancellation that arrives just as the delay completes.
                        await Task.Delay(3000, token).ConfigureAwait(false);
                        if (!token.IsCancellationRequested)
                        {
                            _isInitializing = false;
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // キャンセルされた場合は何もしない
                    }
                });
            }
            catch (Exception ex)
            {
                CleanupMonitoringResources();
                RaiseLogRequested("Bluetooth監視の開始で例外が発生しました。", ex);
                // LogRequested subscribers are told first. The caller then gets
                // InvalidOperationException, with the original error as its inner exception.
                throw new InvalidOperationException("Bluetoothデバイスの監視を開始できませんでした。", ex);
            }
        }

        /// <summary>
        /// WMIによるデバイス変化の監視を開始する
        /// </summary>
        private void StartDeviceChangeWatcher()
        {
            // Win32_DeviceChangeEvent reports changes for any device, not only Bluetooth, so every
            // matching event triggers a full refresh. A burst of events that arrives during a
            // refresh collapses into a single rerun.
            string queryString =
                "SELECT * FROM Win32_DeviceChangeEvent " +
                "WHERE EventType = 2 OR EventType = 3 OR EventType = 7";

            var scope = new ManagementScope(@"root\CIMV2");
            // Any exception from Connect, or from Start below, propagates to StartMonitoring,
            // which cleans up and rethrows.
            scope.Options.EnablePrivileges = true;
            scope.Connect();

            var query = new WqlEventQuery(queryString);
            _deviceChangeWatcher = new ManagementEventWatcher(scope, query);
            // The handler is attached before Start, so an event arriving right after start is not
            // missed. CleanupMonitoringResources detaches it again.
            _deviceChangeWatcher.EventArrived += OnDeviceChange;
            _deviceChangeWatcher.Start();
        }

        /// <summary>
        /// デバイスの接続状態変化時のイベントハンドラ
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">イベント引数</param>
        private void OnDeviceChange(object sender, EventArrivedEventArgs e)
        {
            // Runs on a WMI thread. The refresh inside is synchronous, so this handler blocks
            // until enumeration finishes. Exceptions are caught and reported so they do not escape
            // onto the watcher's thread.
            try
            {
                int eventType = 0;
                // A missing EventType leaves 0, which matches none of the handled types, so no
                // refresh happens.
                if (e.NewEvent["EventType"] != null)
                {
                    eventType = Convert.ToInt32(e.NewEvent["EventType"]);
                }

                LogDebug($"Win32_DeviceChangeEvent: EventType={eventType}");

                // EventType: 2=DeviceArrival, 3=DeviceRemoval, 7=ConfigChanged
                if (eventType == 2 || eventType == 3 || eventType == 7)
                {
                    RefreshConnectedDevices(emitInitialEvents: false);
                }
            }
            catch (Exception ex)
            {
                LogDebug($"デバイス変化イベント処理エラー: {ex.Message}");
                LogDebug($"StackTrace: {ex.StackTrace}");
                RaiseLogRequested("Bluetooth監視のデバイス変化イベント処理で例外が発生しました。", ex);
            }
        }

        /// <summary>
        /// 接続中デバイスを再列挙する
        /// </summary>
        /// <param name="emitInitialEvents">初回発見時にイベントを発火するか</param>
        private void RefreshConnectedDevices(bool emitInitialEvents)
        {
            // Kept in a local because a queued rerun can carry a different emitInitialEvents value
            // than the original call.
            var currentEmitInitialEvents = emitInitialEvents;

            // Each pass claims the refresh slot, runs one enumeration, releases the slot, then
            // checks whether anyone asked for a rerun meanwhile. For example, a timer tick starts
            // a refresh while a WMI event and a RefreshNow call both arrive. Both set the request
            // flag, the loop makes exactly one more pass, and those two callers return at once.
            while (true)
            {
                // Another thread owns the slot and will pick up this request. The caller does not
                // wait for that rerun.
                if (!TryBeginRefreshOrQueue(currentEmitInitialEvents))
                {
                    LogDebug($"RefreshConnectedDevicesスキップ (emitInitialEvents={currentEmitInitialEvents}) 多重実行防止(予約あり)");
                    return;
                }

                var stopwatch = Stopwatch.StartNew();
                LogDebug($"RefreshConnectedDevices開始 (emitInitialEvents={currentEmitInitialEvents})");

                try
                {
                    // Zero devices from WinRT, whether from timeouts, errors in every selector or
                    // a genuinely empty list, sends this pass to the InTheHand path.
                    var devices = EnumerateDevicesWithWinRT();
                    if (devices.Count > 0)
                    {
                        ProcessDeviceInformationResults(devices, currentEmitInitialEvents);
                    }
                    else
                    {
                        LogDebug("WinRT列挙に失敗したためInTheHand列挙へフォールバック");
                        ProcessInTheHandDeviceResults(currentEmitInitialEvents);
                    }
                }
                finally
                {
                    // Releasing the slot in finally matters. Without it, one exception would leave
                    // _refreshInProgress true, and every later refresh would only queue. Cache
                    // cleanup and timing also run when processing throws.
                    stopwatch.Stop();
                    LogDebug($"RefreshConnectedDevices完了 所要時間={stopwatch.ElapsedMilliseconds}ms");

                    // キャッシュから古いデバイスを削除
                    CleanupCacheIfNeeded();

                    EndRefresh();
                }

                // Dequeuing reads and clears the flag, so each batch of queued requests produces
                // exactly one more pass.
                if (!TryDequeuePendingRefresh(out var nextEmitInitialEvents))
                {
                    return;
                }

                // A rerun is dropped once the monitor is disposed or stopped, even though its
                // request flag has already been cleared.
                if (_disposed)
                {
                    return;
                }

                if (!_isMonitoring)
                {
                    return;
                }

                currentEmitInitialEvents = nextEmitInitialEvents;
            }
        }

        /// <summary>
        /// 前回の削除から実行間隔が経過していない場合は削除処理を抑制する
        /// </summary>
        private void CleanupCacheIfNeeded()
        {
            // _lastCacheCleanupJst starts at MinValue, so the first refresh always cleans. After
            // that, cleaning happens at most once per 30 minutes on the clock from
            // BluetoothDeviceInfo.GetJapanNow.
            var nowJst = BluetoothDeviceInfo.GetJapanNow();

            if (_lastCacheCleanupJst != DateTime.MinValue)
            {
                var elapsed = nowJst - _lastCacheCleanupJst;
                if (elapsed < _cacheCleanupInterval)
                {
                    return;
                }
            }

            _lastCacheCleanupJst = nowJst;

            // 30 days truncates to 720 hours. The guard matters only for a retention under one
            // hour, where truncation would give 0.
            var retentionHours = (int)_cacheRetention.TotalHours;
            if (retentionHours <= 0)
            {
                retentionHours = 1;
            }

            _deviceCache.RemoveOldDevices(retentionHours);
        }

        /// <summary>
        /// WinRTデバイス列挙でデバイスを列挙する
        /// </summary>
        /// <returns>WinRTデバイス列挙結果</returns>
        private IReadOnlyList<DeviceInformation> EnumerateDevicesWithWinRT()
        {
            // Each selector call blocks up to the enumeration timeout and yields an empty array on
            // failure, so one failing selector does not discard the others. GroupBy keeps the
            // first entry per Id in selector order: classic general, LE general, classic paired,
            // then LE paired.
            var results = new List<DeviceInformation>();
            results.AddRange(FindAllDevicesWithSelector(BluetoothDevice.GetDeviceSelector()));
            results.AddRange(FindAllDevicesWithSelector(BluetoothLEDevice.GetDeviceSelector()));
            results.AddRange(FindAllDevicesWithSelector(BluetoothDevice.GetDeviceSelectorFromPairingState(true)));
            results.AddRange(FindAllDevicesWithSelector(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true)));

            // セレクタ差分で重複したデバイスIDを除去する
            var deduplicatedDevices = results
                .GroupBy(d => d.Id)
                .Select(g => g.First())
                .ToList();

            LogDebug($"WinRT列挙結果: 総数={results.Count}, 重複除去後={deduplicatedDevices.Count}");

            return deduplicatedDevices;
        }

        /// <summary>
        /// デバイス一覧の更新を指示する
        /// </summary>
        public void RefreshNow()
        {
            // Unlike the timer path, this does not require monitoring, so it can fill the cache
            // before StartMonitoring. Events are still held back while _isInitializing is true. It
            // runs on the caller's thread and can take seconds, unless a refresh is already
            // running, in which case it queues and returns at once.
            if (_disposed)
            {
                return;
            }

            try
            {
                RefreshConnectedDevices(emitInitialEvents: false);
            }
            catch (Exception ex)
            {
                // Errors are reported through LogRequested and are not thrown to the caller.
                RaiseLogRequested("Bluetooth一覧の更新で例外が発生しました。", ex);
            }
        }

        /// <summary>
        /// 指定したセレクタから全デバイスを取得する
        /// </summary>
        /// <param name="selector">デバイスセレクタ</param>
        /// <returns>デバイス列挙結果</returns>
        private IReadOnlyCollection<DeviceInformation> FindAllDevicesWithSelector(string selector)
        {
            try
            {
                // The source carries the timeout. AsTask cancels the WinRT operation when it
                // fires, and Wait(token) throws OperationCanceledException at the same moment, so
                // the thread stops waiting.
                using var cancellation = new CancellationTokenSource(_deviceEnumerationTimeout);
                var enumerationTask = DeviceInformation
                    .FindAllAsync(selector, _deviceInformationProperties, DeviceInformationKind.AssociationEndpoint)
                    .AsTask(cancellation.Token);

                // If the operation itself faults, Wait throws AggregateException and the general
                // catch handles it. In every failure case the caller gets an empty array.
                enumerationTask.Wait(cancellation.Token);
                return enumerationTask.Result;
            }
            catch (OperationCanceledException)
            {
                LogDebug($"DeviceInformation列挙タイムアウト/キャンセル Selector={selector} Timeout={_deviceEnumerationTimeout.TotalMilliseconds}ms");
                return Array.Empty<DeviceInformation>();
            }
            catch (Exception ex)
            {
                LogDebug($"DeviceInformation列挙エラー Selector={selector} Error={ex.Message}");
                return Array.Empty<DeviceInformation>();
            }
        }

        /// <summary>
        /// WinRTデバイス情報一覧を処理する
        /// </summary>
        /// <param name="devices">デバイス情報一覧</param>
        /// <param name="emitInitialEvents">初回発見時にイベントを発火するか</param>
        private void ProcessDeviceInformationResults(IReadOnlyCollection<DeviceInformation> devices, bool emitInitialEvents)
        {
            // foundDeviceIds collects the cache DeviceId of every device seen in this pass, so the
            // final loop can find connected entries that were not returned. The cache is copied to
            // an array so it can be updated while that array is walked.
            var foundDeviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cachedDevices = _deviceCache.GetAllDevices().ToArray();

            // Idをキーにしたキャッシュを構築
            var cachedById = new Dictionary<string, BluetoothDeviceInfo>(StringComparer.OrdinalIgnoreCase);
            // Maps the WinRT Id to its cached entry, so a device that reports no address can still
            // be matched. Entries with no WinRT id are skipped, and on duplicate ids the first
            // entry wins.
            foreach (var cached in cachedDevices)
            {
                if (string.IsNullOrWhiteSpace(cached.DeviceInformationId))
                {
                    continue;
                }

                if (!cachedById.ContainsKey(cached.DeviceInformationId))
                {
                    cachedById[cached.DeviceInformationId] = cached;
                }
            }

            foreach (var device in devices)
            {
                // A missing address property, or a value that is not a string, sends the device to
                // the id-based path.
                var rawAddress = TryGetDeviceAddress(device);

                // アドレスが取れない場合は、Id で再接続検出を行う
                if (string.IsNullOrWhiteSpace(rawAddress))
                {
                    // A device with neither an address nor a cache match is skipped. It is not
                    // added to foundDeviceIds, and no new entry is created for it.
                    if (!string.IsNullOrWhiteSpace(device.Id)
                        && cachedById.TryGetValue(device.Id, out var idMatchedDevice)
                        && idMatchedDevice != null)
                    {
                        foundDeviceIds.Add(idMatchedDevice.DeviceId);

                        // The address arguments are null, so the stored address fields are kept
                        // while the name, pairing and WinRT ids are refreshed. The core update
                        // never touches IsConnected, so the next line still reads the previous
                        // state.
                        var idMatchedStatePresent = UpdateDeviceInfoFromDeviceInformationCore(idMatchedDevice, device, normalizedAddress: null, rawAddress: null);
                        var idMatchedWasConnected = idMatchedDevice.IsConnected;

                        // 状態変更が取れる場合のみ適用（接続検出は即時、切断検出はデバウンス）
                        if (idMatchedStatePresent.HasValue)
                        {
                            // A null state changes nothing and does not feed the debounce. True
                            // resets the counter and connects immediately. False counts toward a
                            // disconnect only when the device was connected.
                            if (idMatchedStatePresent.Value)
                            {
                                ResetPendingDisconnect(idMatchedDevice.DeviceId);
                                idMatchedDevice.IsConnected = true;
                                _deviceCache.AddOrUpdateDevice(idMatchedDevice);

                                // 前回未接続の場合のみ接続イベントを発火（初期化中は除く）
                                if (!idMatchedWasConnected && !_isInitializing)
                                {
                                    // Fires only on a false-to-true change. emitInitialEvents
                                    // plays no part here because the device is already in the
                                    // cache.
                                    DeviceConnected?.Invoke(this, new BluetoothDeviceEventArgs(idMatchedDevice));
                                }
                            }
                            else if (idMatchedWasConnected)
                            {
                                // Returns false until the threshold is reached. Until then the
                                // device stays connected in the cache and no event is raised.
                                if (TryConfirmDisconnect(idMatchedDevice.DeviceId))
                                {
                                    idMatchedDevice.UpdateConnectionState(false);
                                    _deviceCache.AddOrUpdateDevice(idMatchedDevice);

                                    LogDebug($"切断検出(WinRT:Id経由): {idMatchedDevice.DeviceName}");
                                    if (!_isInitializing)
                                    {
                                        DeviceDisconnected?.Invoke(this, new BluetoothDeviceEventArgs(idMatchedDevice));
                                    }
                                }
                            }
                        }
                    }

                    continue;
                }

                // Separators are stripped and letters uppercased, so "aa:bb:cc:dd:ee:ff" and
                // "AABBCCDDEEFF" both become "AABBCCDDEEFF" and the id "BT::AABBCCDDEEFF". A value
                // with no hex digits becomes empty, and that device is skipped.
                var normalizedAddress = NormalizeMacAddress(rawAddress);
                if (string.IsNullOrEmpty(normalizedAddress))
                {
                    continue;
                }
                var deviceId = BuildDeviceId(normalizedAddress);
                foundDeviceIds.Add(deviceId);

                // 既存デバイスは情報更新、なければ新規作成する
                var existingDevice = _deviceCache.GetDevice(deviceId);
                // A new entry has only its id here. Name, address, pairing and WinRT ids come from
                // the core update below.
                var deviceInfo = existingDevice ?? new BluetoothDeviceInfo
                {
                    DeviceId = deviceId
                };

                // キャッシュから事前に取得（イベント発火判定に使用）
                var wasConnectedBeforeUpdate = existingDevice?.IsConnected ?? false;
                var isInitialDiscovery = existingDevice == null;

                var connectedStatePresent = UpdateDeviceInfoFromDeviceInformationCore(deviceInfo, device, normalizedAddress, rawAddress);
                // With no IsConnected value from WinRT, the previous cached state stands, so a
                // missing property neither connects nor disconnects. A new device with no value
                // counts as not connected.
                var resolvedConnectedState = connectedStatePresent ?? wasConnectedBeforeUpdate;

                if (connectedStatePresent.HasValue && connectedStatePresent.Value)
                {
                    ResetPendingDisconnect(deviceId);
                }

                // WinRT から未接続が返った場合は即時反映せず、連続確認してからのみ切断に反映する
                if (!resolvedConnectedState && wasConnectedBeforeUpdate)
                {
                    // At the default 2 s interval the threshold is 2. The first not-connected
                    // refresh returns false, IsConnected stays true and no event fires. The second
                    // confirms, so IsConnected becomes false and the disconnect event below fires.
                    // A connected report in between resets the count.
                    if (TryConfirmDisconnect(deviceId))
                    {
                        deviceInfo.IsConnected = false;
                    }
                    else
                    {
                        // 切断ノイズ(1回の未接続)は無視し、直前の接続状態を維持する
                        resolvedConnectedState = true;
                    }
                }
                else
                {
                    // Covers devices reported connected, new devices, and devices already
                    // disconnected. No other line on this path sets IsConnected.
                    deviceInfo.IsConnected = resolvedConnectedState;
                }

                // 初回取得時にLastConnectedTimeが未設定なら現在時刻で補完する
                if (!deviceInfo.LastConnectedTime.HasValue)
                {
                    // Filled the first time an entry lacks it, whether or not the device is
                    // connected, using the same clock as CleanupCacheIfNeeded.
                    deviceInfo.LastConnectedTime = BluetoothDeviceInfo.GetJapanNow();

                    LogDebug($"デバイス検出時に接続実績を初期化: {deviceInfo.DeviceName} (isInitial={isInitialDiscovery})");
                }

                // The entry is stored before events are raised, so handlers that read the cache
                // see the new state.
                _deviceCache.AddOrUpdateDevice(deviceInfo);

                if (deviceInfo.IsConnected)
                {
                    // 接続中で前回未接続、または初回発見時はイベント発火（初期化中は除く）
                    if (!wasConnectedBeforeUpdate || (emitInitialEvents && isInitialDiscovery))
                    {
                        // A device first seen already connected has wasConnectedBeforeUpdate
                        // false, so it also raises DeviceConnected unless the monitor is still
                        // initializing.
                        if (!_isInitializing)
                        {
                            DeviceConnected?.Invoke(this, new BluetoothDeviceEventArgs(deviceInfo));
                        }
                    }
                }
                else
                {
                    // 未接続だが前回接続中の場合は切断イベント（初期化中は除く）
                    if (wasConnectedBeforeUpdate)
                    {
                        // Reached only after TryConfirmDisconnect succeeded above, because a
                        // rejected confirmation leaves IsConnected true.
                        LogDebug($"切断検出(WinRT): {deviceInfo.DeviceName}");
                        if (!_isInitializing)
                        {
                            DeviceDisconnected?.Invoke(this, new BluetoothDeviceEventArgs(deviceInfo));
                        }
                    }
                }
            }

            // 列挙されなくなったデバイスを切断状態にする
            foreach (var cached in cachedDevices)
            {
                // This final pass handles connected entries that no selector returned this time.
                // They go through the same debounce, so a device missing from a single enumeration
                // keeps its connected state.
                if (foundDeviceIds.Contains(cached.DeviceId))
                {
                    continue;
                }

                if (!cached.IsConnected)
                {
                    continue;
                }

                if (!TryConfirmDisconnect(cached.DeviceId))
                {
                    continue;
                }

                cached.UpdateConnectionState(false);
                _deviceCache.AddOrUpdateDevice(cached);

                LogDebug($"切断検出(WinRT未列挙): {cached.DeviceName}");
                if (!_isInitializing)
                {
                    DeviceDisconnected?.Invoke(this, new BluetoothDeviceEventArgs(cached));
                }
            }
        }

        /// <summary>
        /// InTheHand列挙結果を処理する(フォールバック)
        /// </summary>
        /// <param name="emitInitialEvents">初回発見時にイベントを発火するか</param>
        private void ProcessInTheHandDeviceResults(bool emitInitialEvents)
        {
            // Reached only when WinRT enumeration returned no devices at all.
            EnsureBluetoothClient();

            var foundDeviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cachedDevices = _deviceCache.GetAllDevices().ToArray();

            IReadOnlyCollection<InTheHand.Net.Sockets.BluetoothDeviceInfo> discoveredDevices;
            try
            {
                // DiscoverDevices is synchronous and blocks this refresh. On failure the method
                // returns without touching the cache or any debounce count.
                discoveredDevices = _bluetoothClient!.DiscoverDevices();
                LogDebug($"InTheHand列挙結果: {discoveredDevices.Count}台");
            }
            catch (Exception ex)
            {
                LogDebug($"Bluetoothデバイス列挙エラー(Fallback): {ex.Message}");
                RaiseLogRequested("Bluetooth機器一覧の取得に失敗しました。", ex);
                return;
            }

            foreach (var sourceDevice in discoveredDevices)
            {
                // Each result becomes a fresh object. Within this method only BatteryLevel is
                // copied from the cached entry, and AddOrUpdateDevice below stores the fresh
                // object under the same id.
                var deviceInfo = ConvertToDeviceInfo(sourceDevice);
                foundDeviceIds.Add(deviceInfo.DeviceId);

                var cached = _deviceCache.GetDevice(deviceInfo.DeviceId);
                if (cached != null && cached.BatteryLevel.HasValue && !deviceInfo.BatteryLevel.HasValue)
                {
                    deviceInfo.BatteryLevel = cached.BatteryLevel;
                }

                var wasConnectedBeforeUpdate = cached?.IsConnected ?? false;
                var isInitialDiscovery = cached == null;
                if (!deviceInfo.LastConnectedTime.HasValue)
                {
                    deviceInfo.LastConnectedTime = BluetoothDeviceInfo.GetJapanNow();

                    LogDebug($"デバイス検出時に接続実績を初期化(Fallback): {deviceInfo.DeviceName} (isInitial={isInitialDiscovery})");
                }

                // Same rule as the WinRT path: a connected report from InTheHand clears any
                // pending disconnect count.
                if (deviceInfo.IsConnected)
                {
                    ResetPendingDisconnect(deviceInfo.DeviceId);
                }

                // InTheHand / WinRT の差分で未接続化したデバイスもデバウンスする
                if (!deviceInfo.IsConnected && wasConnectedBeforeUpdate)
                {
                    // When confirmation is rejected, forcing IsConnected back to true keeps the
                    // freshly built object in line with the cached connected state. Otherwise
                    // storing it below would drop the connection without an event.
                    if (TryConfirmDisconnect(deviceInfo.DeviceId))
                    {
                        deviceInfo.IsConnected = false;
                    }
                    else
                    {
                        // 切断ノイズ(1回の未接続)は無視し、直前の接続状態を維持する
                        deviceInfo.IsConnected = true;
                    }
                }

                _deviceCache.AddOrUpdateDevice(deviceInfo);

                if (deviceInfo.IsConnected)
                {
                    // A battery fetch is scheduled on every connect transition, even while
                    // initializing, with forceRefresh so that a copied cached level is read again.
                    // On success, DeviceInfoUpdated is raised later from a pool thread.
                    if (!wasConnectedBeforeUpdate || (emitInitialEvents && cached == null))
                    {
                        LogDebug($"接続検出(InTheHand): {deviceInfo.DeviceName}");

                        // WinRT列挙が失敗したケースでもバッテリーを試みる
                        ScheduleBatteryLevelRefresh(deviceInfo, notifyOnSuccess: true, forceRefresh: true);

                        if (!_isInitializing)
                        {
                            DeviceConnected?.Invoke(this, new BluetoothDeviceEventArgs(deviceInfo));
                        }
                    }
                }
                else
                {
                    if (wasConnectedBeforeUpdate)
                    {
                        LogDebug($"切断検出(InTheHand): {deviceInfo.DeviceName}");
                        if (!_isInitializing)
                        {
                            DeviceDisconnected?.Invoke(this, new BluetoothDeviceEventArgs(deviceInfo));
                        }
                    }
                }
            }

            // 列挙に出てこなかったデバイスを切断状態にする
            foreach (var cached in cachedDevices)
            {
                // Same handling as the WinRT final pass. Connected entries missing from the
                // InTheHand list are disconnected only once the debounce confirms it.
                if (foundDeviceIds.Contains(cached.DeviceId))
                {
                    continue;
                }

                if (!cached.IsConnected)
                {
                    continue;
                }

                if (!TryConfirmDisconnect(cached.DeviceId))
                {
                    continue;
                }

                cached.UpdateConnectionState(false);
                _deviceCache.AddOrUpdateDevice(cached);

                LogDebug($"切断検出(InTheHand未列挙): {cached.DeviceName}");
                if (!_isInitializing)
                {
                    DeviceDisconnected?.Invoke(this, new BluetoothDeviceEventArgs(cached));
                }
            }
        }

        /// <summary>
        /// WinRTのデバイス情報から接続情報を反映する(共通処理)
        /// </summary>
        /// <param name="targetDevice">反映先のデバイス情報</param>
        /// <param name="sourceDevice">WinRTデバイス情報</param>
        /// <param name="normalizedAddress">正規化済みMACアドレス</param>
        /// <param name="rawAddress">表示用MACアドレス</param>
        /// <returns>
        /// WinRTで判定した接続状態(true/false)。
        /// 状態が得られなかった場合はnull
        /// </returns>
        private bool? UpdateDeviceInfoFromDeviceInformationCore(BluetoothDeviceInfo targetDevice, DeviceInformation sourceDevice, string? normalizedAddress, string? rawAddress)
        {
            // A blank name never overwrites a stored one.
            if (!string.IsNullOrWhiteSpace(sourceDevice.Name))
            {
                targetDevice.DeviceName = sourceDevice.Name;
            }

            // Both values are required. The id-based path passes nulls, so the stored address and
            // numeric address survive there.
            if (!string.IsNullOrWhiteSpace(normalizedAddress) && !string.IsNullOrWhiteSpace(rawAddress))
            {
                targetDevice.DeviceAddress = FormatMacAddressFromNormalized(normalizedAddress, rawAddress);
                targetDevice.DeviceAddressNumeric = ConvertToNumericAddress(normalizedAddress);
            }

            // When Pairing is null the previous paired flag is kept.
            targetDevice.IsPaired = sourceDevice.Pairing?.IsPaired ?? targetDevice.IsPaired;
            targetDevice.DeviceInformationId = sourceDevice.Id;

            // Only ids with the "BluetoothLE#" prefix are stored as the LE id, which
            // CreateBluetoothLeDeviceAsync checks before it uses FromIdAsync. Any other id leaves
            // a previously stored LE id in place.
            if (!string.IsNullOrWhiteSpace(sourceDevice.Id)
                && sourceDevice.Id.StartsWith("BluetoothLE#", StringComparison.OrdinalIgnoreCase))
            {
                targetDevice.BluetoothLeDeviceId = sourceDevice.Id;
            }

            // Only a real bool counts. An absent key or a value of another type gives null, which
            // callers treat as "no information".
            return GetBooleanProperty(sourceDevice.Properties, "System.Devices.Aep.IsConnected");
        }

        /// <summary>
        /// デバイス一覧更新を二重実行しないように排他する
        /// </summary>
        /// <param name="emitInitialEvents">初回発見時にイベントを発火するか</param>
        /// <returns>新規に実行開始できた場合はtrue</returns>
        private bool TryBeginRefreshOrQueue(bool emitInitialEvents)
        {
            // Both flags are read and written only under _refreshLock. emitInitialEvents is OR-ed
            // in, so once any queued request asks for it, the rerun gets true even if later
            // requests pass false.
            lock (_refreshLock)
            {
                if (_refreshInProgress)
                {
                    _refreshRequested = true;
                    if (emitInitialEvents)
                    {
                        _pendingEmitInitialEvents = true;
                    }

                    return false;
                }

                _refreshInProgress = true;
                return true;
            }
        }

        /// <summary>
        /// 予約されていたデバイス一覧更新要求を取得する
        /// </summary>
        /// <param name="emitInitialEvents">次回更新での初回イベント発火要否</param>
        /// <returns>予約要求があった場合はtrue</returns>
        private bool TryDequeuePendingRefresh(out bool emitInitialEvents)
        {
            // Reading the request resets both flags, so requests queued after this point form a
            // new batch.
            lock (_refreshLock)
            {
                if (_refreshRequested)
                {
                    _refreshRequested = false;
                    emitInitialEvents = _pendingEmitInitialEvents;
                    _pendingEmitInitialEvents = false;
                    return true;
                }
            }

            // The out parameter must be assigned on every path, hence false outside the lock when
            // nothing was queued.
            emitInitialEvents = false;
            return false;
        }

        /// <summary>
        /// デバイス一覧更新の排他状態を解除する
        /// </summary>
        private void EndRefresh()
        {
            lock (_refreshLock)
            {
                _refreshInProgress = false;
            }
        }
        /// <summary>
        /// InTheHand情報からデバイス情報に変換
        /// </summary>
        /// <param name="sourceDevice">変換元デバイス情報</param>
        /// <returns>変換後のデバイス情報</returns>
        private BluetoothDeviceInfo ConvertToDeviceInfo(InTheHand.Net.Sockets.BluetoothDeviceInfo sourceDevice)
        {
            // InTheHand entries without a name get this placeholder. The WinRT path instead keeps
            // the stored name when the reported one is blank.
            var deviceName = sourceDevice.DeviceName;
            if (string.IsNullOrWhiteSpace(deviceName))
            {
                deviceName = "Unknown Device";
            }

            string deviceClassString = string.Empty;
            string manufacturerString = string.Empty;
            // Without ClassOfDevice, both strings stay empty.
            if (sourceDevice.ClassOfDevice != null)
            {
                deviceClassString = sourceDevice.ClassOfDevice.Device.ToString();
                manufacturerString = sourceDevice.ClassOfDevice.ToString();
            }

            var deviceInfo = new BluetoothDeviceInfo
            {
                DeviceId = BuildDeviceId(sourceDevice.DeviceAddress),
                DeviceName = deviceName,
                DeviceAddress = FormatMacAddress(sourceDevice.DeviceAddress),
                DeviceAddressNumeric = ConvertToNumericAddress(sourceDevice.DeviceAddress),
                DeviceClass = deviceClassString,
                Manufacturer = manufacturerString,
                IsPaired = sourceDevice.Authenticated,
                DeviceType = DetermineDeviceType(sourceDevice)
            };

            // The connection state comes from InTheHand's Connected flag and is applied through
            // UpdateConnectionState.
            deviceInfo.UpdateConnectionState(sourceDevice.Connected);
            return deviceInfo;
        }

        /// <summary>
        /// WinRTのデバイス情報から接続情報を反映する(フォールバック用)
        /// </summary>
        /// <param name="targetDevice">反映先のデバイス情報</param>
        /// <param name="sourceDevice">WinRTデバイス情報</param>
        /// <param name="normalizedAddress">正規化済みMACアドレス</param>
        /// <param name="rawAddress">表示用MACアドレス</param>
        private void UpdateDeviceInfoFromDeviceInformation(BluetoothDeviceInfo targetDevice, DeviceInformation sourceDevice, string normalizedAddress, string rawAddress)
        {
            // No debounce here. A false from WinRT goes straight to UpdateConnectionState, and
            // only a missing value keeps the current state.
            var connectedStatePresent = UpdateDeviceInfoFromDeviceInformationCore(targetDevice, sourceDevice, normalizedAddress, rawAddress);
            var isConnected = connectedStatePresent ?? targetDevice.IsConnected;

            targetDevice.UpdateConnectionState(isConnected);
        }

        /// <summary>
        /// 切断検出用カウンタをリセットする
        /// </summary>
        /// <param name="deviceId">対象デバイスID</param>
        private void ResetPendingDisconnect(string deviceId)
        {
            // Blank ids are ignored. TryConfirmDisconnect confirms such ids at once, so no counter
            // ever exists for them.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return;
            }

            lock (_disconnectDebounceLock)
            {
                _pendingDisconnectCounts.Remove(deviceId);
            }
        }

        /// <summary>
        /// 切断を確定できるか判定する
        /// </summary>
        /// <param name="deviceId">対象デバイスID</param>
        /// <returns>切断確定としてよい場合はtrue</returns>
        private bool TryConfirmDisconnect(string deviceId)
        {
            // A blank id has no counter to track, so the disconnect is confirmed immediately.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return true;
            }

            // The threshold is derived from the current interval, so a SetDevicePollInterval call
            // also changes it for counts already under way.
            var requiredTicks = GetDisconnectConfirmationThreshold();

            lock (_disconnectDebounceLock)
            {
                // With a threshold of 2, the first call stores 1 and returns false. The second
                // stores 2, removes the entry and returns true, so the next disconnect starts from
                // zero. The count is per refresh, not per tick or per second. Refreshes from WMI
                // events or RefreshNow add to it too, and only a connected report or a
                // confirmation clears it.
                var nextCount = _pendingDisconnectCounts.TryGetValue(deviceId, out var current)
                    ? current + 1
                    : 1;

                _pendingDisconnectCounts[deviceId] = nextCount;

                if (nextCount < requiredTicks)
                {
                    return false;
                }

                _pendingDisconnectCounts.Remove(deviceId);
                return true;
            }
        }

        /// <summary>
        /// 切断確定に必要な連続検出回数を算出する
        /// </summary>
        /// <returns>切断確定に必要な検出回数</returns>
        private int GetDisconnectConfirmationThreshold()
        {
            // Aims for about 3 s of not-connected refreshes at the poll rate, never fewer than 2:
            // 500 ms gives 6, 1 s gives 3, 2 s gives 2, and 5 s gives ceil(0.6) = 1, which is
            // raised to 2. The guard for zero or negative intervals returns 3.
            var pollIntervalMs = _devicePollInterval.TotalMilliseconds;
            if (pollIntervalMs <= 0)
            {
                return 3;
            }

            var requiredTicks = (int)Math.Ceiling(TimeSpan.FromSeconds(3).TotalMilliseconds / pollIntervalMs);
            return Math.Max(2, requiredTicks);
        }
        /// <summary>
        /// Bluetoothアドレスからデバイス一意キー生成
        /// </summary>
        /// <param name="address">Bluetoothアドレス</param>
        /// <returns>デバイス一意キー</returns>
        private string BuildDeviceId(BluetoothAddress address)
        {
            // Uses BluetoothAddress's own string form, whereas the string overload uses the
            // normalized twelve-digit text.
            return $"BT::{address}";
        }

        /// <summary>
        /// 正規化済みMACアドレスからデバイス一意キー生成
        /// </summary>
        /// <param name="normalizedAddress">正規化済みアドレス</param>
        /// <returns>デバイス一意キー</returns>
        private string BuildDeviceId(string normalizedAddress)
        {
            // "AABBCCDDEEFF" gives "BT::AABBCCDDEEFF". The cache and the debounce counts are both
            // keyed by this value.
            return $"BT::{normalizedAddress}";
        }

        /// <summary>
        /// Bluetoothアドレスを表示用文字列に変換
        /// </summary>
        /// <param name="address">Bluetoothアドレス</param>
        /// <returns>文字列化したアドレス</returns>
        private string FormatMacAddress(BluetoothAddress address)
        {
            // バイト列を反転してコロン区切りの表示用文字列を作る
            var bytes = address.ToByteArray();
            // An empty byte array gives an empty display address.
            if (bytes == null || bytes.Length == 0)
            {
                return string.Empty;
            }

            // The order from ToByteArray is reversed, so its last byte is printed first. Each byte
            // becomes two uppercase hex digits, joined by colons.
            Array.Reverse(bytes);
            return string.Join(":", bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// 正規化済みMACアドレスを表示用文字列に変換
        /// </summary>
        /// <param name="normalizedAddress">正規化済みアドレス</param>
        /// <param name="fallback">変換失敗時の代替文字列</param>
        /// <returns>表示用文字列</returns>
        private string FormatMacAddressFromNormalized(string normalizedAddress, string fallback)
        {
            // Only a twelve-character value is split, so "AABBCCDDEEFF" gives "AA:BB:CC:DD:EE:FF".
            // Anything shorter falls back to the raw string as WinRT reported it.
            if (string.IsNullOrEmpty(normalizedAddress) || normalizedAddress.Length != 12)
            {
                return fallback;
            }

            return string.Join(":", Enumerable.Range(0, 6).Select(i => normalizedAddress.Substring(i * 2, 2)));
        }
        /// <summary>
        /// MACアドレスを正規化されたアルファベット大文字12桁に変換
        /// </summary>
        /// <param name="macAddress">変換対象アドレス</param>
        /// <returns>正規化後アドレス</returns>
        private string NormalizeMacAddress(string macAddress)
        {
            // Keeps hex digits only, at most the first twelve, uppercased, so "aa-bb-cc-dd-ee-ff"
            // gives "AABBCCDDEEFF". Input with fewer hex digits gives a shorter string. Formatting
            // and numeric conversion reject that string, while BuildDeviceId still uses it.
            if (string.IsNullOrWhiteSpace(macAddress))
            {
                return string.Empty;
            }

            var normalizedChars = macAddress
                .Where(Uri.IsHexDigit)
                .Take(12)
                .Select(char.ToUpperInvariant)
                .ToArray();

            return new string(normalizedChars);
        }

        /// <summary>
        /// DeviceInformationからMACアドレスを取得
        /// </summary>
        /// <param name="device">DeviceInformationオブジェクト</param>
        /// <returns>MACアドレス(取得できない場合はnull)</returns>
        private string? TryGetDeviceAddress(DeviceInformation device)
        {
            // The key is present only because the enumeration requested it in
            // _deviceInformationProperties. A value that is not a string becomes null through the
            // as cast.
            if (device.Properties != null && device.Properties.TryGetValue("System.Devices.Aep.DeviceAddress", out var address))
            {
                return address as string;
            }

            return null;
        }

        /// <summary>
        /// DeviceInformationから指定したプロパティをbool値として取得
        /// </summary>
        /// <param name="properties">DeviceInformationのプロパティ</param>
        /// <param name="propertyName">取得するプロパティ名</param>
        /// <returns>取得した値(取得できない場合はnull)</returns>
        private bool? GetBooleanProperty(IReadOnlyDictionary<string, object>? properties, string propertyName)
        {
            // The value is pattern-matched as bool, so a boxed value of any other type is treated
            // as missing.
            if (properties != null && properties.TryGetValue(propertyName, out var rawValue) && rawValue is bool boolValue)
            {
                return boolValue;
            }

            return null;
        }

        /// <summary>
        /// DeviceInformationのプロパティからバッテリー値(0-100)を取得する
        /// </summary>
        /// <param name="properties">DeviceInformationのプロパティ</param>
        /// <param name="propertyName">取得するプロパティ名</param>
        /// <returns>バッテリー値(取得できない場合はnull)</returns>
        private int? GetBatteryLevelFromProperties(IReadOnlyDictionary<string, object>? properties, string propertyName)
        {
            if (properties == null)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            if (!properties.TryGetValue(propertyName, out var rawValue) || rawValue == null)
            {
                return null;
            }

            // Only double, float, int and long are recognized. Other numeric types, such as byte
            // or uint, fall to the default arm and give null.
            double? numericValue = rawValue switch
            {
                double value => value,
                float value => value,
                int value => value,
                long value => value,
                _ => null
            };

            if (!numericValue.HasValue)
            {
                return null;
            }

            var batteryRaw = numericValue.Value;

            // | batteryRawが0-1の場合は割合(%) |
            // |------------------|--------------|
            // | 0.85             | 85           |
            // Integer values are already percentages, so an int 1 stays 1%.
            if (rawValue is double or float && batteryRaw > 0 && batteryRaw <= 1)
            {
                batteryRaw *= 100;
            }

            // Math.Round rounds halves to even, so 84.5 gives 84 and 85.5 gives 86. A result
            // outside 0–100, such as 150 or -1, gives null rather than a clamped value. A double 0
            // stays 0 because only values above 0 are scaled.
            var batteryLevel = (int)Math.Round(batteryRaw);
            if (batteryLevel < 0 || batteryLevel > 100)
            {
                return null;
            }

            return batteryLevel;
        }

        /// <summary>
        /// OSが提供するDeviceInformationプロパティからバッテリー値取得を試みる
        /// </summary>
        /// <param name="deviceInfo">対象デバイスの情報</param>
        /// <param name="cancellationToken">キャンセルトークン</param>
        /// <returns>取得成功時はtrue</returns>
        private async Task<bool> TryUpdateBatteryFromWinRtPropertiesAsync(BluetoothDeviceInfo deviceInfo, CancellationToken cancellationToken)
        {
            // A WinRT id is required, and in this class only
            // UpdateDeviceInfoFromDeviceInformationCore sets one. A device known only from
            // InTheHand goes straight to the GATT path.
            if (deviceInfo == null || string.IsNullOrWhiteSpace(deviceInfo.DeviceInformationId))
            {
                return false;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            // The first candidate that yields a valid level wins. A property that throws anything
            // other than cancellation is added to the static skip set and is not tried again in
            // this process.
            foreach (var propertyName in _batteryPropertyCandidates)
            {
                bool isInvalidProperty;
                lock (_invalidBatteryPropertiesLock)
                {
                    isInvalidProperty = _invalidBatteryProperties.Contains(propertyName);
                }

                if (isInvalidProperty)
                {
                    continue;
                }

                try
                {
                    // The incoming token already has the two-second budget from
                    // FetchBatteryLevelWithTimeoutAsync. When that budget runs out, it shows up
                    // below as caller cancellation and returns false without the timeout log.
                    using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    timeoutCancellation.CancelAfter(_batteryQueryTimeout);

                    var info = await DeviceInformation.CreateFromIdAsync(
                        deviceInfo.DeviceInformationId!,
                        new[] { propertyName },
                        DeviceInformationKind.AssociationEndpoint).AsTask(timeoutCancellation.Token);

                    var battery = GetBatteryLevelFromProperties(info.Properties, propertyName);
                    if (battery.HasValue)
                    {
                        LogDebug($"OSプロパティからBatteryLevel取得 Device={deviceInfo.DeviceName} Property={propertyName} Level={battery.Value}%");
                        // The level is saved to the cache immediately. Any DeviceInfoUpdated event
                        // is raised later by ScheduleBatteryLevelRefresh.
                        deviceInfo.UpdateBatteryLevel(battery.Value);
                        _deviceCache.AddOrUpdateDevice(deviceInfo);
                        return true;
                    }
                }
                catch (OperationCanceledException)
                {
                    // 呼び出し元のキャンセル要求ならタイムアウト扱いにしない
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // A timeout from this method's own limit does not return. It moves on to
                        // the next candidate and does not mark the property invalid.
                        return false;
                    }

                    LogDebug($"OSバッテリープロパティ取得タイムアウト Device={deviceInfo.DeviceName} Property={propertyName}");
                }
                catch (Exception ex)
                {
                    LogDebug($"OSバッテリープロパティ取得失敗 Device={deviceInfo.DeviceName} Property={propertyName} Error={ex.Message}");
                    lock (_invalidBatteryPropertiesLock)
                    {
                        _invalidBatteryProperties.Add(propertyName);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 大分類のデバイス種別を返す(現状は常にUnknown)
        /// </summary>
        /// <param name="sourceDevice">変換元デバイス情報</param>
        /// <returns>大分類のデバイス種別</returns>
        private BluetoothDeviceType DetermineDeviceType(InTheHand.Net.Sockets.BluetoothDeviceInfo sourceDevice)
        {
            return BluetoothDeviceType.Unknown;
        }

        /// <summary>
        /// InTheHand列挙用のBluetoothClientを作成
        /// </summary>
        private void EnsureBluetoothClient()
        {
            // Re-creates the client if the field has been set to null, which Dispose does.
            if (_bluetoothClient == null)
            {
                _bluetoothClient = new BluetoothClient();
            }
        }

        /// <summary>
        /// BluetoothAddressをulong値に変換
        /// </summary>
        /// <param name="address">Bluetoothアドレス</param>
        /// <returns>数値変換後のアドレス</returns>
        private ulong? ConvertToNumericAddress(BluetoothAddress address)
        {
            try
            {
                // A conversion failure gives null, so ConvertToDeviceInfo still builds an entry.
                // That entry then cannot be looked up as an LE device by address.
                return address.ToUInt64();
            }
            catch (Exception ex)
            {
                LogDebug($"Bluetoothアドレス変換エラー: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 文字列アドレスを数値アドレスに変換
        /// </summary>
        /// <param name="addressString">文字列アドレス</param>
        /// <returns>数値変換後のアドレス(変換できなかった場合はnull)</returns>
        private ulong? ConvertToNumericAddress(string addressString)
        {
            // "00:00:00:00:00:FF" normalizes to "0000000000FF" and parses to 255. Anything that
            // does not yield exactly twelve hex digits gives null.
            if (string.IsNullOrEmpty(addressString))
            {
                return null;
            }

            var normalizedAddress = NormalizeMacAddress(addressString);
            if (string.IsNullOrEmpty(normalizedAddress) || normalizedAddress.Length != 12)
            {
                return null;
            }

            if (ulong.TryParse(normalizedAddress, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var numericAddress))
            {
                return numericAddress;
            }

            return null;
        }

        /// <summary>
        /// バッテリー取得処理をタイムアウト付き(2秒)で予約する
        /// </summary>
        /// <param name="deviceInfo">対象デバイスの情報</param>
        /// <param name="notifyOnSuccess">取得成功時にイベント発火するか</param>
        /// <param name="forceRefresh">既存値があっても強制取得するか</param>
        private void ScheduleBatteryLevelRefresh(BluetoothDeviceInfo deviceInfo, bool notifyOnSuccess, bool forceRefresh = false)
        {
            // Without a device id there is no key for the in-progress set, so the request is
            // ignored.
            if (deviceInfo == null || string.IsNullOrEmpty(deviceInfo.DeviceId))
            {
                return;
            }

            // アプリケーション終了後や破棄後のデバイス操作を防止する
            if (_disposed)
            {
                return;
            }

            // The token is captured now. When no source exists, before StartMonitoring or after
            // cleanup, it falls back to None, and cleanup cannot cancel that fetch.
            var cancellationToken = _batteryFetchCancellation?.Token ?? CancellationToken.None;
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Without forceRefresh, a device that already has a level is left alone.
            if (!forceRefresh && deviceInfo.BatteryLevel.HasValue)
            {
                LogDebug($"バッテリー非同期取得スキップ: 既に値あり Device={deviceInfo.DeviceName} Level={deviceInfo.BatteryLevel.Value}%");
                return;
            }

            // Only one fetch per device id runs at a time. A second request while one is running
            // is dropped, not queued. The entry is removed in the task's finally block or by
            // cleanup.
            lock (_batteryFetchLock)
            {
                if (_batteryFetchInProgress.Contains(deviceInfo.DeviceId))
                {
                    LogDebug($"バッテリー非同期取得スキップ: 実行中 Device={deviceInfo.DeviceName}");
                    return;
                }

                _batteryFetchInProgress.Add(deviceInfo.DeviceId);
            }

            // The body runs on a pool thread. If the token is already cancelled when the task
            // would start, Task.Run does not run the body.
            Task.Run(async () =>
            {
                try
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    var batteryStopwatch = Stopwatch.StartNew();
                    LogDebug($"バッテリー非同期取得開始 Device={deviceInfo.DeviceName}");

                    // The whole fetch, WinRT property first and then GATT, shares one two-second
                    // budget.
                    var success = await FetchBatteryLevelWithTimeoutAsync(deviceInfo, cancellationToken);

                    batteryStopwatch.Stop();
                    LogDebug($"バッテリー非同期取得完了 Device={deviceInfo.DeviceName} Success={success} 所要時間={batteryStopwatch.ElapsedMilliseconds}ms");

                    if (success && notifyOnSuccess)
                    {
                        // Cancellation and disposal are checked again after the await because stop
                        // or Dispose can happen during the fetch. The event is raised on this pool
                        // thread and carries the same deviceInfo object that was updated.
                        if (!cancellationToken.IsCancellationRequested && !_disposed)
                        {
                            DeviceInfoUpdated?.Invoke(this, new BluetoothDeviceEventArgs(deviceInfo));
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogDebug($"バッテリー非同期取得エラー Device={deviceInfo.DeviceName} Error={ex.Message}");
                    RaiseDeviceLogRequested("機器のバッテリー情報取得中にエラーが発生しました。", deviceInfo, ex);
                }
                finally
                {
                    lock (_batteryFetchLock)
                    {
                        _batteryFetchInProgress.Remove(deviceInfo.DeviceId);
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// バッテリー情報取得処理をタイムアウト付きで実行する
        /// </summary>
        /// <param name="deviceInfo">対象デバイスの情報</param>
        /// <param name="cancellationToken">キャンセルトークン</param>
        /// <returns>取得成功時はtrue</returns>
        private async Task<bool> FetchBatteryLevelWithTimeoutAsync(BluetoothDeviceInfo deviceInfo, CancellationToken cancellationToken)
        {
            // The linked source fires on caller cancellation or after two seconds, and the using
            // declaration disposes it when the method exits.
            using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCancellation.CancelAfter(_batteryQueryTimeout);

            try
            {
                return await UpdateBatteryInformationAsync(deviceInfo, timeoutCancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation returns false silently. Any other cancellation came from the
                // two-second timer and is logged as a timeout.
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                LogDebug($"バッテリー取得タイムアウト Device={deviceInfo.DeviceName} Timeout={_batteryQueryTimeout.TotalMilliseconds}ms");
                return false;
            }
        }

        /// <summary>
        /// バッテリー情報の取得処理
        /// </summary>
        /// <param name="deviceInfo">対象デバイスの情報</param>
        /// <param name="cancellationToken">キャンセルトークン</param>
        /// <returns>取得成功時はtrue</returns>
        private async Task<bool> UpdateBatteryInformationAsync(BluetoothDeviceInfo deviceInfo, CancellationToken cancellationToken)
        {
            BluetoothLEDevice? bleDevice = null;
            GattDeviceServicesResult? serviceResult = null;
            try
            {
                // OSが提供するバッテリープロパティを優先して取得し、
                // 取得できない機器はGATT経路へフォールバックする
                if (await TryUpdateBatteryFromWinRtPropertiesAsync(deviceInfo, cancellationToken))
                {
                    return true;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                // The LE object is built from the stored LE id or from the numeric address. Null,
                // whether from a missing id and address or from an error, ends the attempt with
                // false.
                bleDevice = await CreateBluetoothLeDeviceAsync(deviceInfo, cancellationToken);
                if (bleDevice == null)
                {
                    LogDebug($"BluetoothLEDevice生成失敗 Device={deviceInfo.DeviceName}");
                    return false;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                // Battery Serviceを指定して取得し、取得できない場合は全サービスを対象に再試行する
                serviceResult = await bleDevice
                    .GetGattServicesForUuidAsync(GattServiceUuids.Battery, BluetoothCacheMode.Uncached)
                    .AsTask(cancellationToken);

                LogDebug($"GetGattServices結果 Device={deviceInfo.DeviceName} Status={serviceResult.Status} Services={serviceResult.Services.Count}");

                // If querying the Battery service by UUID fails or returns no services, the code
                // retries with every service on the device, read uncached.
                if (serviceResult.Status != GattCommunicationStatus.Success || serviceResult.Services.Count == 0)
                {
                    serviceResult = await bleDevice
                        .GetGattServicesAsync(BluetoothCacheMode.Uncached)
                        .AsTask(cancellationToken);

                    LogDebug($"GetGattServices全取得 Device={deviceInfo.DeviceName} Status={serviceResult.Status} Services={serviceResult.Services.Count}");
                }

                if (serviceResult.Status != GattCommunicationStatus.Success)
                {
                    return false;
                }

                foreach (var service in serviceResult.Services)
                {
                    try
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return false;
                        }

                        // Only the first BatteryLevel characteristic of each service is read.
                        // Services without one are skipped and the next service is tried.
                        var characteristics = service.GetCharacteristics(GattCharacteristicUuids.BatteryLevel);
                        var characteristicCount = 0;
                        if (characteristics != null)
                        {
                            characteristicCount = characteristics.Count;
                        }
                        LogDebug($"Characteristic探索 Device={deviceInfo.DeviceName} CharCount={characteristicCount}");

                        if (characteristics == null || characteristics.Count == 0)
                        {
                            continue;
                        }

                        var characteristic = characteristics[0];
                        var readResult = await characteristic
                            .ReadValueAsync(BluetoothCacheMode.Uncached)
                            .AsTask(cancellationToken);

                        LogDebug($"CharacteristicRead結果 Device={deviceInfo.DeviceName} Status={readResult.Status} BufferNull={readResult.Value == null}");

                        if (readResult.Status != GattCommunicationStatus.Success || readResult.Value == null)
                        {
                            continue;
                        }

                        using var reader = DataReader.FromBuffer(readResult.Value);
                        // Only the first byte of the value is read as the percentage. An empty
                        // buffer makes ReadByte throw, which the general catch below logs before
                        // false is returned.
                        var batteryLevel = reader.ReadByte();
                        LogDebug($"BatteryLevel取得 Device={deviceInfo.DeviceName} Level={batteryLevel}%");

                        deviceInfo.UpdateBatteryLevel(batteryLevel);
                        _deviceCache.AddOrUpdateDevice(deviceInfo);
                        return true;
                    }
                    finally
                    {
                        // Each visited service is disposed as soon as it has been examined,
                        // including on the early return after a successful read.
                        service.Dispose();
                    }
                }

                LogDebug($"BatteryServiceありだがBatteryLevel特性未取得 Device={deviceInfo.DeviceName}");
            }
            catch (OperationCanceledException)
            {
                // Cancellation or the two-second timeout at any await ends quietly with false.
                return false;
            }
            catch (Exception ex)
            {
                LogDebug($"バッテリー情報取得エラー: {ex.Message}");
                RaiseDeviceLogRequested("機器のバッテリー情報取得中にエラーが発生しました。", deviceInfo, ex);
            }
            finally
            {
                // Services the loop did not reach, after a result or a cancellation, are disposed
                // here; disposing a visited service again does no harm.
                if (serviceResult != null)
                {
                    foreach (var service in serviceResult.Services)
                    {
                        service.Dispose();
                    }
                }

                if (bleDevice != null)
                {
                    LogDebug($"BluetoothLEDevice破棄 Device={deviceInfo.DeviceName}");
                    bleDevice.Dispose();
                }
            }

            // Reached after a logged exception, or when no service produced a readable level.
            return false;
        }

        /// <summary>
        /// BluetoothLEDevice生成
        /// </summary>
        /// <param name="deviceInfo">対象デバイスの情報</param>
        /// <param name="cancellationToken">キャンセルトークン</param>
        /// <returns>BluetoothLEDevice(取得できない場合はnull)</returns>
        private async Task<BluetoothLEDevice?> CreateBluetoothLeDeviceAsync(BluetoothDeviceInfo deviceInfo, CancellationToken cancellationToken)
        {
            try
            {
                // The stored LE id is preferred. FromIdAsync can yield null, which the caller
                // treats as failure.
                if (!string.IsNullOrWhiteSpace(deviceInfo.BluetoothLeDeviceId)
                    && deviceInfo.BluetoothLeDeviceId.StartsWith("BluetoothLE#", StringComparison.OrdinalIgnoreCase))
                {
                    LogDebug($"BluetoothLEDevice FromIdAsync使用 Device={deviceInfo.DeviceName}");
                    return await BluetoothLEDevice.FromIdAsync(deviceInfo.BluetoothLeDeviceId).AsTask(cancellationToken);
                }

                // With no LE id and no numeric address, for example when the address could not be
                // parsed, no LE object can be made.
                if (!deviceInfo.DeviceAddressNumeric.HasValue)
                {
                    LogDebug($"BluetoothLEDevice生成不可: アドレス無し Device={deviceInfo.DeviceName}");
                    return null;
                }

                LogDebug($"BluetoothLEDevice FromBluetoothAddressAsync使用 Device={deviceInfo.DeviceName} Address={deviceInfo.DeviceAddressNumeric.Value}");
                return await BluetoothLEDevice.FromBluetoothAddressAsync(deviceInfo.DeviceAddressNumeric.Value).AsTask(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                LogDebug($"BluetoothLEDevice生成例外 Device={deviceInfo.DeviceName} Error={ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// デバイス監視を停止
        /// </summary>
        public void StopMonitoring()
        {
            // Does nothing when not monitoring. _isMonitoring becomes false only after cleanup
            // succeeds. If cleanup throws, the flag stays true and the caller gets
            // InvalidOperationException.
            if (!_isMonitoring)
            {
                return;
            }

            try
            {
                CleanupMonitoringResources();
                _isMonitoring = false;
            }
            catch (Exception ex)
            {
                RaiseLogRequested("Bluetooth監視の停止で例外が発生しました。", ex);
                throw new InvalidOperationException("Bluetoothデバイスの監視を停止できませんでした。", ex);
            }
        }

        /// <summary>
        /// キャッシュ済みデバイスのスナップショットを返す
        /// </summary>
        public IReadOnlyList<BluetoothDeviceInfo> GetCachedDevicesSnapshot()
        {
            return _deviceCache.GetAllDevicesSnapshot();
        }

        /// <summary>
        /// バッテリー情報の更新を要求する
        /// </summary>
        public void RequestBatteryRefresh(string deviceId)
        {
            // Blank or unknown ids are ignored silently. The fetch is forced but raises no
            // DeviceInfoUpdated, so the caller reads the new level from the cache or a snapshot
            // afterwards.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return;
            }

            var deviceInfo = _deviceCache.GetDevice(deviceId);
            if (deviceInfo == null)
            {
                return;
            }

            ScheduleBatteryLevelRefresh(deviceInfo, notifyOnSuccess: false, forceRefresh: true);
        }

        /// <summary>
        /// デバイスキャッシュを保存する
        /// </summary>
        public async Task SaveDeviceCacheAsync(string filePath)
        {
            // Storage format and file handling belong to BluetoothDeviceCache. This method does
            // not check monitoring or disposed state.
            await _deviceCache.SaveAsync(filePath).ConfigureAwait(false);
        }

        /// <summary>
        /// デバイスキャッシュを読み込む
        /// </summary>
        public async Task LoadDeviceCacheAsync(string filePath)
        {
            // The next refresh compares against whatever this loads, so the loaded connection
            // states decide which connect or disconnect events that refresh raises.
            await _deviceCache.LoadAsync(filePath).ConfigureAwait(false);
        }

        /// <summary>
        /// リソース解放
        /// </summary>
        public void Dispose()
        {
            // Makes Dispose idempotent: a second call returns immediately.
            if (_disposed)
            {
                return;
            }

            // Cleanup also runs when monitoring never started. _disposed is set last, so a tick or
            // refresh already running can still see it as false.
            CleanupMonitoringResources();
            _isMonitoring = false;

            if (_bluetoothClient != null)
            {
                _bluetoothClient.Dispose();
                _bluetoothClient = null;
            }

            _disposed = true;
        }
    }
}
