namespace BluetoothConnect;

/// <summary>
/// アプリケーションの開始クラス
/// </summary>
internal static class Program
{
    /// <summary>
    /// アプリケーションのメインエントリポイント
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
