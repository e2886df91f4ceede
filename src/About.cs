/*
 * Shows a fixed-size dialog with a close button, whose hover colors come from MainForm, and a link
 * label that opens a web page through ShellOpenHelper.
 */
using System;
using System.Windows.Forms;

namespace BluetoothConnect;

public partial class About : Form
{
    public About(MainForm main)
    {
        InitializeComponent();

        //サイズ固定
        MaximumSize = Size;
        MinimumSize = Size;

        //テキストボックスをフォーカスしない
        ActiveControl = CloseButton;
    }

    // 閉じるボタン
    private void CloseButton_Click(object sender, EventArgs e)
    {
        Close();
    }

    // テキストボックスにフォーカスが有ったとき
    private void AboutTextBox_Enter(object sender, EventArgs e)
    {
        // Disabling the focused text box moves focus to another control, so its text never shows a
        // caret; enabling it again restores its normal look.
        AboutTextBox.Enabled = false;
        AboutTextBox.Enabled = true;
    }

    // 閉じるボタンにマウスが乗ったとき
    private void CloseButton_MouseEnter(object sender, EventArgs e)
    {
        CloseButton.BackColor = MainForm.OnCursorButtonColor;
        Refresh();
    }

    // 閉じるボタンからマウスが離れたとき
    private void CloseButton_MouseLeave(object sender, EventArgs e)
    {
        CloseButton.BackColor = MainForm.DefaultButtonColor;
    }

    // 公式サイトのリンクラベル
    private void OfficialWebLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        ShellOpenHelper.TryOpen("https://vendor-site.example/?utm_medium=app&utm_source=bluetoothconnect");
    }
}
