// 代替実装: InTheHand.Net.Bluetooth の ClassOfDevice。
namespace InTheHand.Net.Bluetooth;

/// <summary>
/// 機器のClass of Device
/// </summary>
public sealed class ClassOfDevice
{
    private readonly uint _value;

    public ClassOfDevice(uint value)
    {
        _value = value;
    }

    /// <summary>
    /// 機器分類の部分(メジャー・マイナークラス)
    /// </summary>
    public uint Device => _value & 0x1FFC;

    /// <summary>
    /// 値の16進表記
    /// </summary>
    public override string ToString()
    {
        return _value.ToString("X");
    }
}
