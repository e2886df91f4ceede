/*
 * Builds a custom message dialog that stands in for the standard message box. The constructor
 * fills in the message and sizes the text box and window to the measured text. It then maps a
 * MessageBoxButtons value onto up to three buttons, each carrying its own DialogResult, and
 * centres the dialog on the calling form. The form starts fully transparent; the Shown handler
 * brings it to the front and then makes it opaque. Button clicks copy the clicked button's
 * DialogResult to the form, and the hover handlers swap colours taken from MainForm.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace BluetoothConnect;

/// <summary>
/// 自作メッセージダイアログ本体
/// ボタンパターンは様々な文言に合わせて4種
/// 　・OK
/// 　・Cancel・OK
/// 　・いいえ・はい
/// 　・Cancel・いいえ・はい
/// </summary>
public partial class MsgDialog : Form
{
    /// <summary>
    /// メッセージダイアログを開いたメインフォーム
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public MainForm? MainFormOwner { get; set; }

    /// <summary>
    /// ダイアログのテキストボックスに表示するメッセージと、対応するボタンパターンを指定してダイアログを初期化する
    /// </summary>
    /// <param name="msg">ダイアログのメッセージ内容テキスト</param>
    /// <param name="buttonType">表示で使用するボタンパターン</param>
    /// <param name="callerForm">このダイアログを開いているフォーム（中央位置調整やタイトルの継承に使用）</param>
    public MsgDialog(string msg, MessageBoxButtons buttonType, Form callerForm)
    {
        InitializeComponent();
        // The dialog stays invisible while it is resized and repositioned below; MsgDialog_Shown
        // sets Opacity back to 1.
        Opacity = 0;

        try
        {
            Text = callerForm.Text;

            MsgTextBox.Text = msg;
            // Clearing the selection keeps the message from appearing highlighted.
            MsgTextBox.SelectionStart = 0;
            MsgTextBox.SelectionLength = 0;

            using (var textBoxGraphics = MsgTextBox.CreateGraphics())
            {
                // Passing the client width as the layout width makes MeasureString return the
                // height of the wrapped text; for example, a measured height of 53.2 gives a text
                // box height of 54 + 10 = 64.
                var textSize = textBoxGraphics.MeasureString(MsgTextBox.Text, MsgTextBox.Font, MsgTextBox.ClientSize.Width);
                MsgTextBox.Height = (int)Math.Ceiling(textSize.Height) + 10;
                // With Top 13, text box height 64 and button height 39, the window height becomes
                // 13 + 64 + 39 + 70 = 186.
                Height = MsgTextBox.Top + MsgTextBox.Height + Button1.Height + 70;
            }

            // Button1 is made visible in every branch below, while Button2 and Button3 appear only
            // when the pattern needs them.
            Button2.Visible = false;
            Button3.Visible = false;

            // Button1 sits rightmost (x 377), Button2 at 261 and Button3 at 145, so the OK or Yes
            // choice is always the leftmost visible button and is the one given focus.
            switch (buttonType)
            {
                case MessageBoxButtons.OK:
                    Button1.Visible = true;
                    Button1.Text = "OK";
                    Button1.DialogResult = DialogResult.OK;
                    Button1.Focus();

                    break;

                case MessageBoxButtons.OKCancel:
                    Button1.Visible = true;
                    Button1.Text = "キャンセル";
                    Button1.DialogResult = DialogResult.Cancel;

                    Button2.Visible = true;
                    Button2.Text = "OK";
                    Button2.DialogResult = DialogResult.OK;
                    Button2.Focus();

                    break;

                case MessageBoxButtons.YesNo:
                    Button1.Visible = true;
                    Button1.Text = "いいえ";
                    Button1.DialogResult = DialogResult.No;

                    Button2.Visible = true;
                    Button2.Text = "はい";
                    Button2.DialogResult = DialogResult.Yes;
                    Button2.Focus();

                    break;

                case MessageBoxButtons.YesNoCancel:
                    Button1.Visible = true;
                    Button1.Text = "キャンセル";
                    Button1.DialogResult = DialogResult.Cancel;

                    Button2.Visible = true;
                    Button2.Text = "いいえ";
                    Button2.DialogResult = DialogResult.No;

                    Button3.Visible = true;
                    Button3.Text = "はい";
                    Button3.DialogResult = DialogResult.Yes;
                    Button3.Focus();

                    break;

                // Any other value, such as AbortRetryIgnore, falls back to a single OK button.
                default:
                    Button1.Visible = true;
                    Button1.Text = "OK";
                    Button1.DialogResult = DialogResult.OK;
                    Button1.Focus();

                    break;
            }

            // Centring runs after Height has been set, so the calculation uses the final size.
            MoveCenterPosi(callerForm);
        }
        catch (Exception ex)
        {
            MainFormOwner?.OutLogFile("ダイアログ表示で予期しないエラーが発生しました。" + "\r\n" + ex.ToString(), true);
        }
    }

    /// <summary>
    /// ダイアログ表示後に呼ばれるイベントハンドラ
    /// </summary>
    private async void MsgDialog_Shown(object sender, EventArgs e)
    {
        try
        {
            // Setting TopMost on and then off raises the dialog above other windows without
            // leaving it pinned on top.
            Activate();
            TopMost = true;
            TopMost = false;

            if (MainFormOwner is not null)
            {
                // The owner's title replaces the caller title copied in the constructor.
                Text = MainFormOwner.Text;
            }

            ActiveControl = null;

            // The window stays transparent for 100 ms after being shown and then becomes fully
            // opaque.
            await Task.Delay(100);
            Opacity = 1;
        }
        catch (Exception ex)
        {
            MainFormOwner?.OutLogFile("メッセージの表示に失敗しました。" + "\r\n" + ex.ToString(), true);

            if (MainFormOwner is null)
            {
                // Without an owner there is no log file, so the exception is written only to debug
                // output.
                Debug.WriteLine(ex.ToString());
            }
        }
    }

    /// <summary>
    /// 呼び出し元のフォームの中央にメッセージダイアログを移動させる
    /// 呼び出し元のフォームのサイズが取得できない場合はモニターの中央にフォームを表示させる
    /// </summary>
    /// <param name="callerForm">ダイアログの呼び出し元のフォーム</param>
    public void MoveCenterPosi(Form callerForm)
    {
        try
        {
            // Manual is required for the Location assigned below to be kept when the form is
            // shown.
            StartPosition = FormStartPosition.Manual;

            // The caller is used only when it is visible, not minimized and has a positive size;
            // otherwise the dialog is centred in a screen working area.
            if (callerForm is not null && callerForm.Visible && callerForm.WindowState is not FormWindowState.Minimized && callerForm.Width > 0 && callerForm.Height > 0)
            {
                int callerFormPosiCenterX = callerForm.Location.X + (callerForm.Width / 2);
                int callerFormPosiCenterY = callerForm.Location.Y + (callerForm.Height / 2);
                // For example, a caller at (100, 100) sized 800x600 has its centre at (500, 400),
                // so a 498x186 dialog is placed at (251, 307).
                Location = new Point(callerFormPosiCenterX - (Width / 2), callerFormPosiCenterY - (Height / 2));
            }
            else
            {
                // If there is no primary screen, the working area of the screen holding this
                // dialog is used instead.
                var workingArea = Screen.PrimaryScreen?.WorkingArea ?? Screen.GetWorkingArea(this);
                Location = new Point(workingArea.Left + ((workingArea.Width - Width) / 2), workingArea.Top + ((workingArea.Height - Height) / 2));
            }
        }
        catch (Exception ex)
        {
            MainFormOwner?.OutLogFile("メッセージダイアログの表示位置調整処理で予期しないエラーが発生しました。" + "\r\n" + ex.ToString(), true);
        }
    }

    /// <summary>
    /// ダイアログ内のいずれかのボタンのクリック時に呼び出されるイベントハンドラ
    /// クリックされたボタンのDialogResultプロパティの値をダイアログのDialogResultプロパティに設定する
    /// </summary>
    private void CommonButton_Click(object sender, EventArgs e)
    {
        if (sender is Button button)
        {
            // Assigning the form's DialogResult closes a modal dialog and returns this value from
            // ShowDialog.
            this.DialogResult = button.DialogResult;
        }
    }

    /// <summary>
    /// メッセージテキストボックスのスクロールバーツマミをドラッグしたときに
    /// テキストボックスのフォーカスインイベントが発生して選択中の文字色が変化してしまうため、
    /// メッセージテキストボックスのフォーカスインイベントが発生したときに、
    /// テキストボックスのEnabledプロパティをいったんfalse->trueに変更して選択中の文字色を元に戻す
    /// </summary>
    private void MsgTextBox_Enter(object sender, EventArgs e)
    {
        // Disabling and then re-enabling the box clears the selection colouring that focusing it
        // produces.
        MsgTextBox.Enabled = false;
        MsgTextBox.Enabled = true;
    }

    /// <summary>
    /// ダイアログ内のボタンにマウスカーソルが乗っかったときに背景色を変える
    /// </summary>
    private void CommonButton_MouseEnter(object sender, EventArgs e)
    {
        Button button = (Button)sender;
        if (button.Enabled)
        {
            // Disabled buttons keep their colour on hover.
            button.BackColor = MainForm.OnCursorButtonColor;
        }
    }

    /// <summary>
    /// ダイアログ内のボタンからマウスカーソルが外れたときに背景色を戻す
    /// </summary>
    private void CommonButton_MouseLeave(object sender, EventArgs e)
    {
        Button button = (Button)sender;
        if (button.Enabled)
        {
            button.BackColor = MainForm.DefaultButtonColor;
        }
    }
}
