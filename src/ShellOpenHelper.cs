/*
 * Opens a target through the OS. On Unix it runs xdg-open with the target quoted as a single
 * argument; elsewhere it hands the target to shell execution. It reports only whether the process
 * start threw.
 */
using System.Diagnostics;

namespace BluetoothConnect;

/// <summary>
/// アドレスをOSのシェル(既定のアプリケーション)で開くクラス
/// </summary>
internal static class ShellOpenHelper
{
    /// <summary>
    /// 指定したアドレスをシェルで開く
    /// </summary>
    /// <param name="target">開くアドレス</param>
    /// <returns>開けた場合はtrue、失敗した場合はfalse</returns>
    public static bool TryOpen(string target)
    {
        // Monoのシェル実行はアドレスを開けないため、Linuxではxdg-openに渡す
        var startInfo = Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", "\"" + target + "\"")
            : new ProcessStartInfo(target) { UseShellExecute = true };

        try
        {
            // The returned Process, which may be null, is disposed at once, without waiting for
            // the opened program.
            using (Process.Start(startInfo))
            {
            }

            return true;
        }
        catch (Exception ex)
        {
            Debug.WriteLine("アドレスを開けませんでした。\r\n" + ex.ToString());
            return false;
        }
    }
}
