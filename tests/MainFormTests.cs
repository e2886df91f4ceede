/*
 * Tests MainForm through private members reached by reflection: the tray icon's hover list, the
 * balloon shown on connection, startup with an unreadable device cache, the exit flow with its
 * confirmation dialog, the log line format, and MsgDialog's button sets. HoverList invokes the
 * icon's mouse-move handler and reads the label it fills, so the text can be checked without a
 * real mouse. Device lists come from TestFiles, and the log and cache are read from the
 * BluetoothConnect folder under the temporary data folder.
 */
using static BluetoothConnect.Tests.TestFiles;

namespace BluetoothConnect.Tests;

public class MainFormTests
{
    private static string HoverList(MainForm form)
    {
        CallPrivate(form, "NotifyIcon_MouseMove", null, null);
        return ((Label)GetPrivate(form, "deviceListLabel")!).Text;
    }

    [Fact]
    public void HoverListShowsAtMostTenPairedDevicesAndNoUnpairedOne()
    {
        using var files = new TestFiles();
        // Eleven paired devices, with even indexes connected and batteries 41 to 51, plus one
        // unpaired device; the address ends in i as hex, e.g. i = 11 gives 0B.
        var devices = Enumerable.Range(1, 11)
            .Select(i => Device($"Paired{i:00}", $"00:00:00:00:00:{i:X2}", connected: i % 2 == 0, battery: 40 + i))
            .Append(Device("Unpaired", "00:00:00:00:01:00", connected: false, paired: false))
            .ToArray();
        files.WriteDevices(true, devices);
        using var form = new MainForm();

        form.Show();
        var lines = HoverList(form).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

        // Twelve devices go in and ten lines come out: the cap applies and the unpaired one is
        // left out.
        Assert.Equal(10, lines.Length);
        Assert.All(lines, line => Assert.StartsWith("Paired", line));
        // Even and odd indexes alternate, so any ten of the paired devices include both status
        // texts.
        Assert.Contains(lines, line => line.EndsWith(": 接続中"));
        Assert.Contains(lines, line => line.EndsWith(": 未接続"));
    }

    [Fact]
    public void HoverListSaysSoWhenNoDeviceIsPaired()
    {
        using var files = new TestFiles();
        // The only device is connected but unpaired, so it is left out and the empty-list message
        // appears instead.
        files.WriteDevices(true, Device("Unpaired", "00:00:00:00:01:00", connected: true, paired: false));
        using var form = new MainForm();

        form.Show();

        Assert.Equal("ペアリング済の機器はありません。", HoverList(form));
    }

    [Fact]
    public void ConnectingDeviceShowsNotificationWithItsNameAndItsBatteryLevelBecomesKnown()
    {
        using var files = new TestFiles();
        files.WriteDevices(true, Device("Headphones", "0A:1B:2C:3D:4E:5F", connected: false, battery: 80));
        using var form = new MainForm();
        form.Show();
        // Waiting past the startup window lets the connection below raise a notification.
        WaitStartupWindow();

        files.WriteDevices(true, Device("Headphones", "0A:1B:2C:3D:4E:5F", connected: true, battery: 80));

        var notifyIcon = (NotifyIcon)GetPrivate(form, "notifyIcon")!;
        WaitUntil(() => notifyIcon.BalloonTipText == "Headphones が接続されました。");
        // The hover line gains the battery suffix once the level for the newly connected device is
        // known.
        WaitUntil(() => HoverList(form) == "Headphones: 接続中 (バッテリー 80%)");
    }

    [Fact]
    public void UnreadableDeviceCacheIsLoggedAndMonitoringStillStarts()
    {
        using var files = new TestFiles();
        files.WriteDevices(true, Device("Headphones", "0A:1B:2C:3D:4E:5F", connected: true));
        var folder = Directory.CreateDirectory(Path.Combine(files.Folder, "BluetoothConnect")).FullName;
        // Invalid JSON at the cache path the form loads at startup, in the BluetoothConnect folder
        // under XDG_DATA_HOME.
        File.WriteAllText(Path.Combine(folder, "DeviceCache.json"), "{壊れたキャッシュ");
        using var form = new MainForm();
        // Monoの同期コンテキストは最初にコントロールを作ったスレッド(別のテストのスレッド)に送るため、
        // 読み込み失敗後の続きはスレッドプールで動かす
        SynchronizationContext.SetSynchronizationContext(null);

        form.Show();

        // Monitoring still lists the device from the device file although the cache load failed.
        WaitUntil(() => HoverList(form) == "Headphones: 接続中");
        Assert.Contains("[ERROR] デバイスキャッシュを読み込めませんでした。", File.ReadAllText(Path.Combine(folder, "BluetoothConnect.log")));
    }

    /// <summary>
    /// 「終了」メニューを選び、開いた確認ダイアログのボタンを押す。ダイアログが開いて答えたかを返す
    /// </summary>
    private static bool ChooseExit(MainForm form, string answer)
    {
        var answered = false;
        // The timer ticks every 50 ms on the message loop that keeps running while the exit
        // handler's dialog is open, and clicks the visible button whose text matches answer.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (sender, e) =>
        {
            // Single throws if no visible button, or more than one, carries that text once a
            // dialog is open.
            var button = Application.OpenForms.OfType<MsgDialog>().FirstOrDefault()?
                .Controls.OfType<Button>().Single(candidate => candidate.Visible && candidate.Text == answer);
            button?.PerformClick();
            // Stays true once any tick has clicked a button.
            answered |= button is not null;
        };
        timer.Start();
        // Monoの同期コンテキストは最初にコントロールを作ったスレッド(別のテストのスレッド)に送るため、
        // ダイアログを作っても入れ直させず、保存後の続きはスレッドプールで動かす
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            CallPrivate(form, "ExitMenuItem_Click", null, EventArgs.Empty);
        }
        finally
        {
            // Restored in finally so later tests that create controls get the default behaviour
            // back.
            WindowsFormsSynchronizationContext.AutoInstall = true;
        }

        return answered;
    }

    [Fact]
    public void ExitAsksFirstThenSavesDeviceCacheAndLogsIt()
    {
        using var files = new TestFiles();
        files.WriteDevices(true, Device("Headphones", "0A:1B:2C:3D:4E:5F", connected: true));
        var folder = Path.Combine(files.Folder, "BluetoothConnect");
        using var form = new MainForm();
        form.Show();
        WaitUntil(() => HoverList(form) == "Headphones: 接続中");

        // Answering "いいえ" stops the exit, so no cache file is written.
        Assert.True(ChooseExit(form, "いいえ"));
        Assert.False(File.Exists(Path.Combine(folder, "DeviceCache.json")));

        // Answering "はい" goes on to save the cache, log the exit and close the form.
        Assert.True(ChooseExit(form, "はい"));
        // ログの書き込み中に読まないよう、最後のApplication.Exitでフォームが閉じるまで待つ
        WaitUntil(() => form.IsDisposed);
        Assert.Contains("[INFO] BluetoothConnectを終了しました。", File.ReadAllText(Path.Combine(folder, "BluetoothConnect.log")));
        Assert.Contains("Headphones", File.ReadAllText(Path.Combine(folder, "DeviceCache.json")));
    }

    [Fact]
    public void OutLogFileAppendsTimestampedLineMarkedAsError()
    {
        using var files = new TestFiles();
        using var form = new MainForm();

        // The second argument picks the marker: true writes [ERROR], false writes [INFO].
        form.OutLogFile("ログのテスト", true);
        form.OutLogFile("情報のテスト", false);

        var lines = File.ReadAllLines(Path.Combine(files.Folder, "BluetoothConnect", "BluetoothConnect.log"));
        Assert.Equal(2, lines.Length);
        // Each line is a timestamp as year/month/day hour:minute:second, the marker, then the
        // message.
        Assert.Matches(@"^\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2} \[ERROR\] ログのテスト$", lines[0]);
        Assert.EndsWith("[INFO] 情報のテスト", lines[1]);
    }

    /// <summary>
    /// Expected lists the visible buttons sorted by control Name, each as Text:DialogResult, joined
    /// by "|".
    /// </summary>
    [Theory]
    [InlineData(MessageBoxButtons.OK, "OK:OK")]
    [InlineData(MessageBoxButtons.OKCancel, "キャンセル:Cancel|OK:OK")]
    [InlineData(MessageBoxButtons.YesNo, "いいえ:No|はい:Yes")]
    [InlineData(MessageBoxButtons.YesNoCancel, "キャンセル:Cancel|いいえ:No|はい:Yes")]
    public void MsgDialogShowsButtonsOfEachPatternWithTheirResults(MessageBoxButtons buttonType, string expected)
    {
        // The dialog takes its title from the caller's Text, as checked below.
        using var caller = new Form { Text = "BluetoothConnect" };
        using var dialog = new MsgDialog("メッセージ", buttonType, caller);
        dialog.Show();

        var buttons = dialog.Controls.OfType<Button>().Where(b => b.Visible).OrderBy(b => b.Name).ToList();
        Assert.Equal(expected, string.Join("|", buttons.Select(b => $"{b.Text}:{b.DialogResult}")));
        Assert.Equal("BluetoothConnect", dialog.Text);

        // Clicking the last button closes the dialog with that button's result, e.g. for YesNo the
        // last is はい, giving Yes.
        buttons.Last().PerformClick();
        Assert.Equal(buttons.Last().DialogResult, dialog.DialogResult);
    }
}
