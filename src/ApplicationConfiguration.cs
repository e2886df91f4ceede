namespace BluetoothConnect;

/// <summary>
/// アプリケーションの初期設定を行うクラス
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// 初期化ルーチン
    /// </summary>
    public static void Initialize()
    {
        // These settings must be made before the first window is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // システムのDPIに合わせて高解像度対応する。
#if NET5_0_OR_GREATER
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
