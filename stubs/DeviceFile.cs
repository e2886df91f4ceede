// 代替実装: Bluetooth無線機とその周囲の機器の代わり。
// 環境変数 BLUETOOTHCONNECT_DEVICES が指すJSONファイルを、呼び出しのたびに読み直す。
using System.Globalization;
using System.Text.Json;

namespace BluetoothConnect.Stubs;

/// <summary>
/// 代替実装が読む機器ファイルの内容
/// </summary>
internal sealed class DeviceFile
{
    /// <summary>
    /// WinRTの機器列挙が動くか(falseのときWinRT列挙は失敗する)
    /// </summary>
    public bool WinRt { get; set; } = true;

    /// <summary>
    /// 周囲の機器
    /// </summary>
    public List<DeviceEntry> Devices { get; set; } = new();

    /// <summary>
    /// 環境変数が指す機器ファイルのフルパス(未設定の場合はnull)
    /// </summary>
    public static string? FilePath
    {
        get
        {
            var path = Environment.GetEnvironmentVariable("BLUETOOTHCONNECT_DEVICES");
            return string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);
        }
    }

    /// <summary>
    /// 機器ファイルを読み込む。環境変数もファイルもなければ機器のない無線機とする
    /// </summary>
    public static DeviceFile Read()
    {
        var path = FilePath;
        if (path == null || !File.Exists(path))
        {
            return new DeviceFile();
        }

        return JsonSerializer.Deserialize<DeviceFile>(File.ReadAllText(path)) ?? new DeviceFile();
    }
}

/// <summary>
/// 機器ファイル内の1台分の機器
/// </summary>
internal sealed class DeviceEntry
{
    /// <summary>
    /// エンドポイントID(省略可)
    /// </summary>
    public string? Id { get; set; }

    /// <summary>
    /// 機器名
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// アドレス(例: 0A:1B:2C:3D:4E:5F、省略可)
    /// </summary>
    public string? Address { get; set; }

    /// <summary>
    /// Bluetooth LE機器か
    /// </summary>
    public bool IsLowEnergy { get; set; }

    /// <summary>
    /// ペアリング済みか
    /// </summary>
    public bool IsPaired { get; set; }

    /// <summary>
    /// 接続中か
    /// </summary>
    public bool IsConnected { get; set; }

    /// <summary>
    /// バッテリー残量(省略可)
    /// </summary>
    public int? BatteryLevel { get; set; }

    /// <summary>
    /// Class of Device(省略可)
    /// </summary>
    public uint? ClassOfDevice { get; set; }

    /// <summary>
    /// 48ビットのアドレス値(アドレスがなければ0)
    /// </summary>
    public ulong AddressValue => Address == null
        ? 0
        : ulong.Parse(new string(Address.Where(Uri.IsHexDigit).ToArray()), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    /// <summary>
    /// エンドポイントID(省略時は種別とアドレスから作る)
    /// </summary>
    public string EndpointId => Id ?? (IsLowEnergy ? "BluetoothLE#BluetoothLE" : "Bluetooth#Bluetooth") + Address?.ToLowerInvariant();
}

/// <summary>
/// 機器列挙のセレクタ文字列を作り、機器と照合する
/// </summary>
internal static class DeviceSelector
{
    private const string ClassicProtocol = "System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\"";
    private const string LowEnergyProtocol = "System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\"";
    private const string PairingFilter = " AND System.Devices.Aep.IsPaired:=System.StructuredQueryType.Boolean#";

    public static string Build(bool lowEnergy, bool? isPaired)
    {
        var protocol = lowEnergy ? LowEnergyProtocol : ClassicProtocol;
        return isPaired.HasValue ? protocol + PairingFilter + (isPaired.Value ? "True" : "False") : protocol;
    }

    public static bool Matches(string selector, DeviceEntry entry)
    {
        return selector.StartsWith(entry.IsLowEnergy ? LowEnergyProtocol : ClassicProtocol, StringComparison.Ordinal)
            && (!selector.Contains(PairingFilter) || selector.EndsWith(entry.IsPaired ? "True" : "False", StringComparison.Ordinal));
    }
}
