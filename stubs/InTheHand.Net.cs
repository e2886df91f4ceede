// 代替実装: InTheHand.Net.Bluetooth の BluetoothAddress。
namespace InTheHand.Net;

/// <summary>
/// 48ビットのBluetoothアドレス
/// </summary>
public sealed class BluetoothAddress
{
    private readonly ulong _address;

    public BluetoothAddress(ulong address)
    {
        _address = address;
    }

    /// <summary>
    /// 数値のアドレス
    /// </summary>
    public ulong ToUInt64()
    {
        return _address;
    }

    /// <summary>
    /// 下位バイトから順の6バイト
    /// </summary>
    public byte[] ToByteArray()
    {
        return Enumerable.Range(0, 6).Select(i => (byte)(_address >> (8 * i))).ToArray();
    }

    /// <summary>
    /// 区切りのない大文字16進12桁
    /// </summary>
    public override string ToString()
    {
        return _address.ToString("X12");
    }
}
