namespace BluetoothConnect;

partial class MainForm
{
    private NotifyIcon notifyIcon;
    private ContextMenuStrip trayMenu;
    private ToolStripMenuItem aboutMenuItem;
    private ToolStripMenuItem exitMenuItem;
    private Label deviceListLabel;
    private System.Windows.Forms.Timer hideTimer;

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
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
        notifyIcon = new NotifyIcon(components);
        trayMenu = new ContextMenuStrip(components);
        aboutMenuItem = new ToolStripMenuItem();
        exitMenuItem = new ToolStripMenuItem();
        deviceListLabel = new Label();
        hideTimer = new System.Windows.Forms.Timer(components);
        trayMenu.SuspendLayout();
        SuspendLayout();
        // 
        // notifyIcon
        // 
        notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
        notifyIcon.BalloonTipTitle = "BluetoothConnect";
        notifyIcon.ContextMenuStrip = trayMenu;
        notifyIcon.Icon = (Icon)resources.GetObject("notifyIcon.Icon");
        notifyIcon.Text = "BluetoothConnect";
        notifyIcon.Visible = true;
        notifyIcon.MouseMove += NotifyIcon_MouseMove;
        // 
        // trayMenu
        // 
        trayMenu.Items.AddRange(new ToolStripItem[] { aboutMenuItem, exitMenuItem });
        trayMenu.Name = "trayMenu";
        // 
        // aboutMenuItem
        // 
        aboutMenuItem.Name = "aboutMenuItem";
        aboutMenuItem.Text = "BluetoothConnectについて";
        aboutMenuItem.Click += AboutMenuItem_Click;
        // 
        // exitMenuItem
        // 
        exitMenuItem.Name = "exitMenuItem";
        exitMenuItem.Text = "終了";
        exitMenuItem.Click += ExitMenuItem_Click;
        // 
        // deviceListLabel
        // 
        deviceListLabel.AutoSize = true;
        deviceListLabel.Location = new Point(8, 8);
        deviceListLabel.Name = "deviceListLabel";
        deviceListLabel.Size = new Size(0, 17);
        deviceListLabel.TabIndex = 0;
        // 
        // hideTimer
        // 
        hideTimer.Interval = 1000;
        hideTimer.Tick += HideTimer_Tick;
        // 
        // MainForm
        // 
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = SystemColors.ControlLightLight;
        ClientSize = new Size(120, 33);
        Controls.Add(deviceListLabel);
        Font = new Font("Meiryo UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 128);
        FormBorderStyle = FormBorderStyle.None;
        Icon = (Icon)resources.GetObject("$this.Icon");
        Name = "MainForm";
        Padding = new Padding(8);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Text = "BluetoothConnect";
        TopMost = true;
        trayMenu.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
