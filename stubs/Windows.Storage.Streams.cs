// 代替実装: WinRTのバッファと読み取り(Windows.Storage.Streams)。GATTの読み取り値を運ぶ。
namespace Windows.Storage.Streams;

/// <summary>
/// WinRTのバッファ
/// </summary>
public interface IBuffer
{
}

/// <summary>
/// バイト列を保持するバッファ
/// </summary>
internal sealed class ByteBuffer : IBuffer
{
    public ByteBuffer(byte[] bytes)
    {
        Bytes = bytes;
    }

    public byte[] Bytes { get; }
}

/// <summary>
/// バッファを先頭から読み取る
/// </summary>
public sealed class DataReader : IDisposable
{
    private readonly byte[] _bytes;
    private int _position;

    private DataReader(byte[] bytes)
    {
        _bytes = bytes;
    }

    /// <summary>
    /// バッファを読み取るDataReaderを作る
    /// </summary>
    public static DataReader FromBuffer(IBuffer buffer)
    {
        // Casts to ByteBuffer, so any other IBuffer throws here, unlike WinRT, which reads any
        // buffer.
        return new DataReader(((ByteBuffer)buffer).Bytes);
    }

    /// <summary>
    /// 1バイト読み取る
    /// </summary>
    public byte ReadByte()
    {
        return _bytes[_position++];
    }

    public void Dispose()
    {
    }
}
