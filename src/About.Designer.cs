using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BluetoothConnect;

partial class About
{
    private IContainer components = null;

    private Button CloseButton;
    private TextBox AboutTextBox;
    private LinkLabel OfficialWebLinkLabel;
    private Label AuthorNameLabel;
    private Label AuthorPosiLabel;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        ComponentResourceManager resources = new ComponentResourceManager(typeof(About));
        CloseButton = new Button();
        AboutTextBox = new TextBox();
        OfficialWebLinkLabel = new LinkLabel();
        AuthorNameLabel = new Label();
        AuthorPosiLabel = new Label();
        SuspendLayout();
        // 
        // CloseButton
        // 
        CloseButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        CloseButton.BackColor = Color.LightSkyBlue;
        CloseButton.DialogResult = DialogResult.Cancel;
        CloseButton.Location = new Point(399, 240);
        CloseButton.Margin = new Padding(4);
        CloseButton.Name = "CloseButton";
        CloseButton.Size = new Size(120, 40);
        CloseButton.TabIndex = 0;
        CloseButton.Text = "閉じる";
        CloseButton.UseVisualStyleBackColor = false;
        CloseButton.Click += CloseButton_Click;
        CloseButton.MouseEnter += CloseButton_MouseEnter;
        CloseButton.MouseLeave += CloseButton_MouseLeave;
        // 
        // AboutTextBox
        // 
        AboutTextBox.BackColor = SystemColors.ControlLightLight;
        AboutTextBox.BorderStyle = BorderStyle.None;
        AboutTextBox.Font = new Font("Meiryo UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 128);
        AboutTextBox.Location = new Point(12, 18);
        AboutTextBox.Multiline = true;
        AboutTextBox.Name = "AboutTextBox";
        AboutTextBox.ReadOnly = true;
        AboutTextBox.Size = new Size(506, 139);
        AboutTextBox.TabIndex = 1;
        AboutTextBox.TabStop = false;
        AboutTextBox.Text = "Bluetooth機器の接続・切断時に通知を出すシンプルなアプリケーションです。\r\nタスクトレイに常駐し、タスクトレイアイコンにカーソルを当てることで最大10台のペアリング済機器の接続状態を表示します。\r\n\r\n<動作環境>\r\n\u3000・Windows10以上\r\n\u3000・.NET Runtime 9";
        AboutTextBox.Enter += AboutTextBox_Enter;
        // 
        // OfficialWebLinkLabel
        // 
        OfficialWebLinkLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        OfficialWebLinkLabel.AutoSize = true;
        OfficialWebLinkLabel.Location = new Point(13, 250);
        OfficialWebLinkLabel.Margin = new Padding(4, 0, 4, 0);
        OfficialWebLinkLabel.Name = "OfficialWebLinkLabel";
        OfficialWebLinkLabel.Padding = new Padding(0, 0, 0, 12);
        OfficialWebLinkLabel.Size = new Size(120, 29);
        OfficialWebLinkLabel.TabIndex = 4;
        OfficialWebLinkLabel.TabStop = true;
        OfficialWebLinkLabel.Text = "サンプルソフト公式サイト";
        OfficialWebLinkLabel.LinkClicked += OfficialWebLinkLabel_LinkClicked;
        // 
        // AuthorNameLabel
        // 
        AuthorNameLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        AuthorNameLabel.AutoSize = true;
        AuthorNameLabel.Font = new Font("Yu Gothic UI", 9.75F, FontStyle.Italic, GraphicsUnit.Point, 128);
        AuthorNameLabel.Location = new Point(13, 223);
        AuthorNameLabel.Margin = new Padding(4, 0, 4, 0);
        AuthorNameLabel.Name = "AuthorNameLabel";
        AuthorNameLabel.Size = new Size(106, 17);
        AuthorNameLabel.TabIndex = 3;
        AuthorNameLabel.Text = "Taro Yamada";
        // 
        // AuthorPosiLabel
        // 
        AuthorPosiLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        AuthorPosiLabel.AutoSize = true;
        AuthorPosiLabel.Font = new Font("Yu Gothic UI", 9F, FontStyle.Italic, GraphicsUnit.Point, 128);
        AuthorPosiLabel.Location = new Point(13, 208);
        AuthorPosiLabel.Margin = new Padding(4, 0, 4, 0);
        AuthorPosiLabel.Name = "AuthorPosiLabel";
        AuthorPosiLabel.Size = new Size(206, 15);
        AuthorPosiLabel.TabIndex = 2;
        AuthorPosiLabel.Text = "Executive producer && Senior engineer";
        // 
        // About
        // 
        AcceptButton = CloseButton;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = SystemColors.ControlLightLight;
        ClientSize = new Size(532, 293);
        Controls.Add(OfficialWebLinkLabel);
        Controls.Add(AuthorNameLabel);
        Controls.Add(AuthorPosiLabel);
        Controls.Add(AboutTextBox);
        Controls.Add(CloseButton);
        Font = new Font("Meiryo UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 128);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        Icon = (Icon)resources.GetObject("$this.Icon");
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "About";
        ShowInTaskbar = false;
        Text = "BluetoothConnectについて";
        ResumeLayout(false);
        PerformLayout();
    }
}
