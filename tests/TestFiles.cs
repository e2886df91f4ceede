/*
 * Points the program under test at temporary data: each instance creates a unique folder, sets
 * XDG_DATA_HOME to it and BLUETOOTHCONNECT_DEVICES to a JSON device file inside it, and Dispose
 * clears both variables and deletes the folder. WriteDevices serializes a WinRt flag and the
 * objects built by Device into that file. Tests share these process-wide variables, so parallel
 * execution is disabled for the whole assembly. WaitUntil pumps UI messages while it polls, so
 * handlers that need the message loop can run.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BluetoothConnect.Tests;

/// <summary>
/// テスト用の機器ファイルとデータフォルダ。環境変数を一時フォルダに向ける
/// </summary>
internal sealed class TestFiles : IDisposable
{
    public TestFiles()
    {
        Folder = Path.Combine(Path.GetTempPath(), "BluetoothConnectTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        UseNewDeviceFile();
    }

    public string Folder { get; }

    public string DeviceFilePath { get; private set; } = string.Empty;

    /// <summary>
    /// 機器ファイルを別のファイルに切り替える(監視中のファイルには変更を起こさない)
    /// </summary>
    public void UseNewDeviceFile()
    {
        // Each call takes a new GUID name, so the file being watched is left untouched.
        DeviceFilePath = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".json");
        Environment.SetEnvironmentVariable("BLUETOOTHCONNECT_DEVICES", DeviceFilePath);
    }

    public void WriteDevices(bool winRt, params object[] devices)
    {
        // Replaces the whole file on each call.
        File.WriteAllText(DeviceFilePath, JsonSerializer.Serialize(new { WinRt = winRt, Devices = devices }));
    }

    public static object Device(string name, string address, bool connected, bool paired = true, bool lowEnergy = false, int? battery = null)
    {
        return new { Name = name, Address = address, IsLowEnergy = lowEnergy, IsPaired = paired, IsConnected = connected, BatteryLevel = battery };
    }

    /// <summary>
    /// 条件が満たされるまで、UIのメッセージを処理しながら待つ
    /// </summary>
    public static void WaitUntil(Func<bool> condition, int timeoutMilliseconds = 5000)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!condition())
        {
            // Fails the test once the limit passes, 5000 ms by default.
            Assert.True(stopwatch.ElapsedMilliseconds < timeoutMilliseconds, "条件が時間内に満たされませんでした。");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// 監視開始後、接続・切断をイベントにしない初期化期間(3秒)が過ぎるまで待つ
    /// </summary>
    public static void WaitStartupWindow()
    {
        var stopwatch = Stopwatch.StartNew();
        // 3500 ms leaves a 500 ms margin over the 3-second window, and the 10000 ms limit exceeds
        // it so the wait cannot time out first.
        WaitUntil(() => stopwatch.ElapsedMilliseconds > 3500, 10000);
    }

    public static object? GetPrivate(object target, string name)
    {
        return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target);
    }

    public static void CallPrivate(object target, string name, params object?[] arguments)
    {
        target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, arguments);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BLUETOOTHCONNECT_DEVICES", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        try
        {
            // If deletion fails with IOException the folder is left in place instead of failing
            // the test.
            Directory.Delete(Folder, true);
        }
        catch (IOException)
        {
        }
    }
}
