namespace BluetoothConnect;

partial class MsgDialog
{
    private Button Button2;
    private Button Button1;
    private Button Button3;
    private TextBox MsgTextBox;
    private ToolTip toolTip;

    private System.ComponentModel.IContainer components = null;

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
        components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MsgDialog));
        Button2 = new Button();
        Button1 = new Button();
        Button3 = new Button();
        MsgTextBox = new TextBox();
        toolTip = new ToolTip(components);
        SuspendLayout();
        // 
        // Button2
        // 
        Button2.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        Button2.BackColor = Color.LightSkyBlue;
        Button2.DialogResult = DialogResult.Cancel;
        Button2.Location = new Point(261, 79);
        Button2.Margin = new Padding(4);
        Button2.Name = "Button2";
        Button2.Size = new Size(108, 39);
        Button2.TabIndex = 2;
        Button2.Text = "ボタン2";
        Button2.UseVisualStyleBackColor = false;
        Button2.Click += CommonButton_Click;
        Button2.MouseEnter += CommonButton_MouseEnter;
        Button2.MouseLeave += CommonButton_MouseLeave;
        // 
        // Button1
        // 
        Button1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        Button1.BackColor = Color.LightSkyBlue;
        Button1.DialogResult = DialogResult.Cancel;
        Button1.Location = new Point(377, 79);
        Button1.Margin = new Padding(4);
        Button1.Name = "Button1";
        Button1.Size = new Size(108, 39);
        Button1.TabIndex = 1;
        Button1.Text = "ボタン1";
        Button1.UseVisualStyleBackColor = false;
        Button1.Click += CommonButton_Click;
        Button1.MouseEnter += CommonButton_MouseEnter;
        Button1.MouseLeave += CommonButton_MouseLeave;
        // 
        // Button3
        // 
        Button3.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        Button3.BackColor = Color.LightSkyBlue;
        Button3.DialogResult = DialogResult.Cancel;
        Button3.Location = new Point(145, 79);
        Button3.Margin = new Padding(4);
        Button3.Name = "Button3";
        Button3.Size = new Size(108, 39);
        Button3.TabIndex = 3;
        Button3.Text = "ボタン3";
        Button3.UseVisualStyleBackColor = false;
        Button3.Click += CommonButton_Click;
        Button3.MouseEnter += CommonButton_MouseEnter;
        Button3.MouseLeave += CommonButton_MouseLeave;
        // 
        // MsgTextBox
        // 
        MsgTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        MsgTextBox.BackColor = SystemColors.ControlLightLight;
        MsgTextBox.BorderStyle = BorderStyle.None;
        MsgTextBox.Location = new Point(13, 13);
        MsgTextBox.Multiline = true;
        MsgTextBox.Name = "MsgTextBox";
        MsgTextBox.ReadOnly = true;
        MsgTextBox.Size = new Size(472, 54);
        MsgTextBox.TabIndex = 0;
        MsgTextBox.Text = "ここにメッセージを表示\r\nここにメッセージを表示\r\nここにメッセージを表示";
        MsgTextBox.Enter += MsgTextBox_Enter;
        // 
        // toolTip
        // 
        toolTip.BackColor = Color.Azure;
        // 
        // MsgDialog
        // 
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = SystemColors.ControlLightLight;
        ClientSize = new Size(498, 131);
        ControlBox = false;
        Controls.Add(Button3);
        Controls.Add(Button2);
        Controls.Add(Button1);
        Controls.Add(MsgTextBox);
        Font = new Font("Meiryo UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 128);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Icon = (Icon)resources.GetObject("$this.Icon");
        Margin = new Padding(4);
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "MsgDialog";
        ShowInTaskbar = false;
        SizeGripStyle = SizeGripStyle.Hide;
        Text = "ClockWidget";
        Shown += MsgDialog_Shown;
        ResumeLayout(false);
        PerformLayout();
    }
}
