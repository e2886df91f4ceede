// 代替実装: WinRTの非同期操作 Windows.Foundation.IAsyncOperation<TResult>。
namespace Windows.Foundation;

/// <summary>
/// WinRTの非同期操作。AsTaskで開始され、その完了をTaskで返す
/// </summary>
/// <typeparam name="TResult">操作の結果の型</typeparam>
public interface IAsyncOperation<TResult>
{
    /// <summary>
    /// 操作を開始する
    /// </summary>
    /// <param name="cancellationToken">キャンセルトークン</param>
    /// <returns>操作の完了を表すTask</returns>
    Task<TResult> Start(CancellationToken cancellationToken);
}

/// <summary>
/// 処理をスレッドプールで実行する非同期操作
/// </summary>
internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
{
    private readonly Func<TResult> _work;

    public AsyncOperation(Func<TResult> work)
    {
        _work = work;
    }

    public Task<TResult> Start(CancellationToken cancellationToken)
    {
        return Task.Run(_work, cancellationToken);
    }
}
