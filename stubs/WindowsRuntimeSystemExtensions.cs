// 代替実装: .NET FrameworkのWinRT対応が System 名前空間に置く AsTask 拡張メソッド。
using Windows.Foundation;

namespace System;

/// <summary>
/// WinRTの非同期操作をTaskとして扱うための拡張メソッド
/// </summary>
public static class WindowsRuntimeSystemExtensions
{
    /// <summary>
    /// 非同期操作を開始し、Taskとして返す
    /// </summary>
    public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
    {
        return source.Start(cancellationToken);
    }
}
