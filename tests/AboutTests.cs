/*
 * Tests that the About dialog's official link is handed to an xdg-open found on PATH, and that
 * clicking it with no xdg-open on PATH raises no error. WithPath swaps PATH for one action and
 * restores it in finally, so later tests see the original value even if the action throws.
 */
namespace BluetoothConnect.Tests;

public class AboutTests
{
    private static void WithPath(string path, Action action)
    {
        var originalPath = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", path);
        try
        {
            action();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", originalPath);
        }
    }

    private static void ClickOfficialLink()
    {
        using var main = new MainForm();
        using var about = new About(main);
        TestFiles.CallPrivate(about, "OfficialWebLinkLabel_LinkClicked", about, null);
    }

    [Fact]
    public void OfficialLinkHandsVendorAddressToShellAndNoShellIsNoError()
    {
        using var files = new TestFiles();
        var opened = Path.Combine(files.Folder, "opened.txt");
        var shell = Path.Combine(files.Folder, "xdg-open");
        // The fake xdg-open writes its first argument to opened.txt, so the test can read which
        // address the link passed on.
        File.WriteAllText(shell, $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{shell}\"")!.WaitForExit();

        WithPath(files.Folder + ":/bin:/usr/bin", ClickOfficialLink);
        // The script runs as its own process, so the file may appear or fill after the click
        // returns.
        TestFiles.WaitUntil(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0);
        Assert.StartsWith("https://vendor-site.example/", File.ReadAllText(opened));

        // With PATH set to an empty folder, no xdg-open can be found: the click must not throw and
        // TryOpen must report false.
        var emptyFolder = Directory.CreateDirectory(Path.Combine(files.Folder, "empty")).FullName;
        WithPath(emptyFolder, () =>
        {
            ClickOfficialLink();
            Assert.False(ShellOpenHelper.TryOpen("https://vendor-site.example/"));
        });
    }
}
