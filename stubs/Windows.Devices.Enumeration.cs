// 代替実装: WinRTの機器列挙(Windows.Devices.Enumeration)。機器ファイルの機器をエンドポイントとして返す。
using System.Runtime.InteropServices;
using BluetoothConnect.Stubs;
using Windows.Foundation;

namespace Windows.Devices.Enumeration;

/// <summary>
/// 列挙する機器情報の種類
/// </summary>
public enum DeviceInformationKind
{
    AssociationEndpoint = 5
}

/// <summary>
/// 機器のペアリング情報
/// </summary>
public sealed class DeviceInformationPairing
{
    internal DeviceInformationPairing(bool isPaired)
    {
        IsPaired = isPaired;
    }

    /// <summary>
    /// ペアリング済みか
    /// </summary>
    public bool IsPaired { get; }
}

/// <summary>
/// 列挙された機器(エンドポイント)の情報
/// </summary>
public sealed class DeviceInformation
{
    private DeviceInformation(DeviceEntry entry, IEnumerable<string> requestedProperties)
    {
        Id = entry.EndpointId;
        Name = entry.Name;
        Pairing = new DeviceInformationPairing(entry.IsPaired);

        var properties = new Dictionary<string, object>();
        if (entry.Address != null)
        {
            properties["System.Devices.Aep.DeviceAddress"] = entry.Address.ToLowerInvariant();
        }

        properties["System.Devices.Aep.IsConnected"] = entry.IsConnected;
        properties["System.Devices.Aep.IsPaired"] = entry.IsPaired;
        // LE機器はバッテリー残量をプロパティで持たず、GATTで読む
        if (!entry.IsLowEnergy && entry.BatteryLevel.HasValue)
        {
            properties["System.Devices.Aep.BatteryLevel"] = entry.BatteryLevel.Value;
        }

        Properties = requestedProperties.Where(properties.ContainsKey).ToDictionary(name => name, name => properties[name]);
    }

    /// <summary>
    /// エンドポイントID
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// 機器名
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// ペアリング情報
    /// </summary>
    public DeviceInformationPairing Pairing { get; }

    /// <summary>
    /// 要求されたプロパティのうち、機器が持つもの
    /// </summary>
    public IReadOnlyDictionary<string, object> Properties { get; }

    /// <summary>
    /// セレクタに合う機器をすべて列挙する
    /// </summary>
    public static IAsyncOperation<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
    {
        // The kind argument is ignored, and the selector is matched only by its protocol prefix
        // and pairing suffix rather than parsed as a general AQS filter as Windows does.
        return new AsyncOperation<IReadOnlyList<DeviceInformation>>(() =>
        {
            var file = DeviceFile.Read();
            if (!file.WinRt)
            {
                // When the device file sets WinRt to false, every enumeration throws a
                // COMException with this HRESULT instead of listing endpoints.
                throw new COMException("機器の列挙に失敗しました。", unchecked((int)0x80004005));
            }

            return file.Devices
                .Where(entry => DeviceSelector.Matches(aqsFilter, entry))
                .Select(entry => new DeviceInformation(entry, additionalProperties))
                .ToList();
        });
    }

    /// <summary>
    /// エンドポイントIDから機器情報を取得する
    /// </summary>
    public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string deviceId, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
    {
        return new AsyncOperation<DeviceInformation>(() =>
        {
            var entry = DeviceFile.Read().Devices.FirstOrDefault(d => string.Equals(d.EndpointId, deviceId, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("機器が見つかりません。", nameof(deviceId));
            return new DeviceInformation(entry, additionalProperties);
        });
    }
}
