/*
 * Hosts the desktop window for a serial-attached imaging scanner: it picks or auto-detects a port,
 * opens a SerialSession, reads and writes camera parameters, streams and previews images with
 * device decode outlines, sends device setting commands and manual bytes, and logs decoded text.
 * Session and port-watcher event handlers do no UI work; they only push into concurrent queues or
 * swap single-slot pending fields with Interlocked. An 80 ms Windows Forms timer (Tick) drains
 * those on the UI thread in a fixed order: port snapshots, deferred device actions, the
 * post-connect query, parameters, live updates, frames, raw text, then notices. All scheduling
 * fields hold milliseconds from one shared Stopwatch, and 0 means "not scheduled".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ZXing;
using Timer = System.Windows.Forms.Timer;

namespace ImageToolStudio
{
    public sealed class MainForm : Form
    {
        private static readonly Color Ink = Color.FromArgb(35, 43, 48);
        private static readonly Color Muted = Color.FromArgb(88, 101, 110);
        private static readonly Color Accent = Color.FromArgb(0, 112, 89);

        /// <summary>
        /// Owns the port; its Parser and Images events feed the queues and pending slots wired in
        /// WireSession.
        /// </summary>
        private readonly SerialSession session = new SerialSession();
        private readonly ToolTip tips = new ToolTip();
        /// <summary>
        /// Unframed bytes from the parser, decoded into scan-log lines by Tick and also fed to the
        /// version reader while it waits.
        /// </summary>
        private readonly ConcurrentQueue<byte[]> raw = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Status messages for the UI; the exact text "PORT_CLOSED" is a sentinel that Tick turns
        /// into a disconnect instead of a log line.
        /// </summary>
        private readonly ConcurrentQueue<string> notices = new ConcurrentQueue<string>();
        private readonly Timer timer = new Timer();
        private readonly ComboBox ports = Combo(110);
        private readonly ComboBox mode = Combo(125);
        private readonly ComboBox baud = Combo(100);
        private readonly ComboBox acquireMode = Combo(110);
        private readonly ComboBox rotation = Combo(75);
        private readonly ComboBox encoding = Combo(100);
        private readonly Button connect = new Button();
        private readonly Button acquire = new Button();
        private readonly Button query = new Button();
        private readonly Button apply = new Button();
        private readonly Button saveCode = new Button();
        private readonly PictureBox preview = new PictureBox();
        private readonly PictureBox connectionCode = new PictureBox();
        private readonly Label connectionCodeCaption = new Label();
        private readonly Label imageInfo = new Label();
        private readonly Label parameterState = new Label();
        private readonly Label deviceInfo = new Label();
        private readonly CheckBox record = new CheckBox();
        private readonly CheckBox autoSave = new CheckBox();
        private readonly CheckBox overlay = new CheckBox();
        private readonly CheckBox liveAdjust = new CheckBox();
        private readonly LiveParameterUpdates liveUpdates = new LiveParameterUpdates();
        /// <summary>
        /// Monotonic millisecond time base for every deadline and timestamp field below; a field
        /// value of 0 is treated as "unset".
        /// </summary>
        private readonly Stopwatch adjustmentClock = Stopwatch.StartNew();
        private readonly TextBox scanLog = new TextBox();
        private readonly TextBox sendText = new TextBox();
        private readonly ComboBox sendFormat = Combo(85);
        private readonly ComboBox sendEncoding = Combo(110);
        private readonly TextBox manualResults = new TextBox();
        private readonly CheckBox autoPort = new CheckBox();
        private readonly Label portDetection = new Label();
        private readonly PortWatcher portWatcher = new PortWatcher();
        /// <summary>
        /// Filled by the port watcher's Changed event; Tick applies only the newest snapshot queued
        /// since the last tick.
        /// </summary>
        private readonly ConcurrentQueue<PortSnapshot> portSnapshots = new ConcurrentQueue<PortSnapshot>();
        /// <summary>
        /// Last valid snapshot, reused when the mode or auto-detect option changes while the port
        /// is closed.
        /// </summary>
        private PortSnapshot latestPorts;
        private PortPreference portPreference;
        /// <summary>
        /// Set while ApplyPortSnapshot rewrites the port list so the combo's SelectedIndexChanged
        /// handler does not treat that as a manual pick.
        /// </summary>
        private bool populatingPorts;
        /// <summary>
        /// Port the session was opened on; a snapshot that no longer lists it closes the session.
        /// </summary>
        private string activePortName;
        private readonly ToolStripStatusLabel status = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel counters = new ToolStripStatusLabel();
        /// <summary>
        /// Keyed "min", "max", "gain", "led" and "target"; each NumericUpDown is mirrored by the
        /// TrackBar under the same key in sliders.
        /// </summary>
        private readonly Dictionary<string, NumericUpDown> values = new Dictionary<string, NumericUpDown>();
        private readonly Dictionary<string, TrackBar> sliders = new Dictionary<string, TrackBar>();
        private readonly string root = AppDomain.CurrentDomain.BaseDirectory;
        private readonly TabControl workspaceTabs = new TabControl();
        private readonly SettingsPanel deviceSettings = new SettingsPanel();
        private readonly Button readVersion = new Button();
        private readonly Button restartDevice = new Button();
        private readonly Label versionInfo = new Label();
        /// <summary>
        /// Collects the firmware version reply from raw bytes and reply packets while Waiting is
        /// true.
        /// </summary>
        private readonly VersionReplyReader versionReader = new VersionReplyReader();
        /// <summary>
        /// Packets of type 2 and 3 from the parser, consumed by ProcessDeviceCommands.
        /// </summary>
        private readonly ConcurrentQueue<Packet> deviceReplies = new ConcurrentQueue<Packet>();
        /// <summary>
        /// Clock time at which an unanswered firmware version query is given up (4000 ms after it
        /// is sent).
        /// </summary>
        private long versionDeadline;
        /// <summary>
        /// Clock time of the last raw chunk seen while the version reader waits; 0 until the first
        /// chunk arrives.
        /// </summary>
        private long versionLastData;
        private long deviceActionAt;
        /// <summary>
        /// Single device command run once by Tick when the clock reaches deviceActionAt; non-null
        /// also blocks parameter reads and manual sends.
        /// </summary>
        private Action deferredDeviceAction;
        private CameraParameters latestParameters;
        /// <summary>
        /// Latest-wins mailbox: the session swaps each parsed parameter set in and Tick swaps it
        /// out, so an older set not yet consumed is replaced.
        /// </summary>
        private CameraParameters pendingParameters;
        /// <summary>
        /// Same latest-wins mailbox for frames; if two frames arrive within one tick, only the
        /// second is displayed (both are still counted and auto-saved).
        /// </summary>
        private ImageFrame pendingFrame;
        private byte[] currentImageBytes, currentMetadata;
        private Bitmap original;
        private List<DeviceDecode> decodePoints = new List<DeviceDecode>();
        /// <summary>
        /// loading suppresses MarkDirty and the min/max cross-adjustment while fields are filled
        /// from the device or a file.
        /// </summary>
        private bool streaming, loading, closing;
        private string captureFolder;
        private int frameCount, parameterReplies, sequenceWarnings;
        /// <summary>
        /// Stateful decoder so a multi-byte character split across two chunks is still decoded;
        /// replaced whenever the text encoding changes or a connection opens.
        /// </summary>
        private Decoder rawDecoder = Encoding.UTF8.GetDecoder();
        private readonly StringBuilder scanLine = new StringBuilder();
        private DateTime lastRaw;
        /// <summary>
        /// editRevision counts user edits; readRevision records it when a read is sent so a reply
        /// can tell whether edits happened meanwhile. readbackAt schedules a read after live sends.
        /// </summary>
        private long editRevision, readRevision, readSentAt, readbackAt;
        /// <summary>
        /// readOutstanding is true from a sent read until a reply or timeout; parameterDirty is
        /// true while fields hold unapplied edits.
        /// </summary>
        private bool readOutstanding, parameterDirty;
        /// <summary>
        /// When non-zero, the clock time at which Tick sends the first parameter read after
        /// connecting.
        /// </summary>
        private long connectionQueryAt;
        /// <summary>
        /// Image transfer progress: imagePackets, lastImagePacketAt and unframedBytes are written
        /// by session handlers via Interlocked; the AtStart values are baselines taken when
        /// acquisition starts.
        /// </summary>
        private long imageStartedAt, imagePackets, imagePacketsAtStart, lastImagePacketAt, unframedBytes;
        private int framesAtStart;
        /// <summary>
        /// Mirror of the auto-save checkbox, read from the ImageReceived handler, which must not
        /// touch the control itself.
        /// </summary>
        private volatile bool autoSaveImages;

        private bool SerialMode
        {
            // Index 1 of the mode combo is "TTL / RS-232"; index 0 is USB CDC.
            get { return mode.SelectedIndex == 1; }
        }

        private int ParameterReplyTimeout
        {
            // Milliseconds a parameter read may stay unanswered before it is resent or reported as
            // timed out: 7000 in serial mode, 2000 over USB.
            get { return SerialMode ? 7000 : 2000; }
        }

        public MainForm()
        {
            Text = "Mirinia ImageTool Studio"; Font = new Font(Ui.IsEnglish ? "Segoe UI" : "Microsoft YaHei UI", 9F);
            ForeColor = Ink; BackColor = Color.White;
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new Size(1100, 760); Size = new Size(1360, 900); StartPosition = FormStartPosition.CenterScreen; Icon = SystemIcons.Application;
            // The saved connection preference must load before BuildLayout, which reads its mode
            // and baud values; any load failure falls back to a default preference.
            try { portPreference = PortPreference.Load(Path.Combine(root, "scanner-connection.xml")); }
            catch { portPreference = new PortPreference(); }
            BuildLayout(); WireSession();
            // The watcher callback only queues the snapshot; Tick applies it on the UI thread.
            portWatcher.Changed += delegate(PortSnapshot snapshot) { portSnapshots.Enqueue(snapshot); };
            timer.Interval = 80; timer.Tick += Tick; timer.Start();
            // Port watching starts only once the window is shown, so the first snapshot finds the
            // layout already built.
            Shown += delegate { portWatcher.Start(); RefreshPorts(); };
            FormClosing += HandleClosing;
        }

        /// <summary>
        /// Builds a fixed-list, owner-drawn combo; the drawing handler renders the text itself so a
        /// disabled combo shows its selection in gray text.
        /// </summary>
        private static ComboBox Combo(int width)
        {
            ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = width, Margin = new Padding(5, 7, 5, 3), DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 21 };
            combo.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                e.DrawBackground();
                // Index -1 is drawn for the closed combo's edit area, so the selected item is used
                // there instead.
                int itemIndex = e.Index >= 0 ? e.Index : combo.SelectedIndex;
                if (itemIndex >= 0)
                {
                    Rectangle textBounds = new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 4, e.Bounds.Height);
                    TextRenderer.DrawText(e.Graphics, combo.Items[itemIndex].ToString(), e.Font, textBounds, combo.Enabled ? e.ForeColor : SystemColors.GrayText, TextFormatFlags.VerticalCenter);
                }
                e.DrawFocusRectangle();
            };
            return combo;
        }

        private static Label LabelText(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(6, 11, 3, 3), ForeColor = Muted };
        }

        /// <summary>
        /// Creates a flat button whose click runs the action through Guard, turning any exception
        /// into a status message and warning box.
        /// </summary>
        private Button Command(string text, Action action, int width)
        {
            Button button = new Button { Text = text, Width = width, Height = 32, Margin = new Padding(4), FlatStyle = FlatStyle.Flat };
            button.FlatAppearance.BorderColor = Color.FromArgb(198, 207, 211);
            button.AccessibleName = text;
            button.Click += delegate { Guard(action); };
            return button;
        }

        /// <summary>
        /// Applies the same styling and guarded click to a button that already exists as a readonly
        /// field, so other methods can enable or disable it.
        /// </summary>
        private void Configure(Button button, string text, Action action, int width)
        {
            button.Text = text; button.Width = width; button.Height = 32; button.Margin = new Padding(4);
            button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = Color.FromArgb(198, 207, 211);
            button.AccessibleName = text;
            button.Click += delegate { Guard(action); };
        }

        private static FlowLayoutPanel Bar()
        {
            return new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(4, 2, 4, 2), AutoScroll = false };
        }

        /// <summary>
        /// Lays out the form as four rows: title bar (52 px), connection block (98 px), tabbed
        /// workspace (fills the rest) and status strip (26 px).
        /// </summary>
        private void BuildLayout()
        {
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Color.FromArgb(242, 246, 247) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 98));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            Controls.Add(root);
            TableLayoutPanel topBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Color.FromArgb(239, 244, 244), Padding = new Padding(16, 6, 12, 4) };
            topBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            topBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            topBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            Label productTitle = new Label { Text = Ui.T("obvirix  /  ImageTool Studio"), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(Ui.IsEnglish ? "Segoe UI" : "Microsoft YaHei UI", 15F, FontStyle.Bold) };
            deviceInfo.Text = Ui.T("未连接"); deviceInfo.AutoEllipsis = true; deviceInfo.TextAlign = ContentAlignment.MiddleRight;
            deviceInfo.Width = 400; deviceInfo.ForeColor = Muted; deviceInfo.Dock = DockStyle.Fill;
            topBar.Controls.Add(productTitle, 0, 0); topBar.Controls.Add(deviceInfo, 1, 0);
            // The about dialog is modal and disposed as soon as it closes.
            Button aboutButton = Command(Ui.T("关于公司"), delegate { using (AboutForm about = new AboutForm()) { about.ShowDialog(this); } }, 125);
            topBar.Controls.Add(aboutButton, 2, 0);
            root.Controls.Add(topBar, 0, 0);
            TableLayoutPanel connectionBlock = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(8, 0, 8, 0), BackColor = Color.White };
            connectionBlock.RowStyles.Add(new RowStyle(SizeType.Absolute, 49));
            connectionBlock.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.Controls.Add(connectionBlock, 0, 1);
            FlowLayoutPanel connection = Bar(); connectionBlock.Controls.Add(connection, 0, 0);
            // Item order matters: SerialMode and the connection code both test index 1 and 0 of
            // this list.
            mode.Items.AddRange(new object[] { "USB CDC", "TTL / RS-232" }); mode.SelectedIndex = 0; mode.Width = 120;
            mode.AccessibleName = Ui.T("连接方式");
            // Switching mode regenerates the connection code, picks the preferred baud for the new
            // mode and, only while disconnected, re-chooses the port using that mode's remembered
            // device.
            mode.SelectedIndexChanged += delegate { UpdateConnectionCode(); if (baud.Items.Count > 0) SelectPreferredBaud(); if (latestPorts != null && !session.IsOpen) ApplyPortSnapshot(latestPorts); };
            ports.AccessibleName = Ui.T("串口");
            autoPort.Text = Ui.T("自动识别串口"); autoPort.Checked = true; autoPort.AutoSize = true; autoPort.Margin = new Padding(8, 10, 8, 3); autoPort.AccessibleName = Ui.T("自动识别扫描器串口");
            autoPort.CheckedChanged += delegate { if (latestPorts != null && !session.IsOpen) ApplyPortSnapshot(latestPorts); };
            // A manual pick unchecks auto-detect; that raises autoPort.CheckedChanged, which
            // re-applies the snapshot, and the manual branch keeps the user's port because it is
            // still among the candidates.
            ports.SelectedIndexChanged += delegate
            {
                // Ignored while the list is being refilled or while connected, when the combo is
                // disabled anyway.
                if (populatingPorts || session.IsOpen) return;
                if (autoPort.Checked)
                {
                    autoPort.Checked = false;
                }
                if (ports.SelectedItem != null) portDetection.Text = Ui.T("手动选择：") + ports.Text + Ui.T("；连接后会记住设备，下次自动识别");
            };
            baud.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200", "230400", "460800", "921600" });
            baud.SelectedItem = "115200"; baud.AccessibleName = Ui.T("波特率");
            // Set after the baud list is filled so the mode handler can select a baud; when the
            // index stays 0 no event fires, so the next call selects it explicitly.
            mode.SelectedIndex = portPreference.SerialMode ? 1 : 0;
            SelectPreferredBaud();
            Configure(connect, Ui.T("连接"), ToggleConnection, 85); connect.BackColor = Accent; connect.ForeColor = Color.White;
            Button refresh = Command(Ui.T("刷新串口"), RefreshPorts, 85); refresh.AccessibleName = Ui.T("刷新端口");
            record.Text = Ui.T("记录原始数据"); record.AutoSize = true; record.Checked = true;
            connection.Controls.AddRange(new Control[] { mode, LabelText(Ui.T("串口")), ports, autoPort, refresh, LabelText(Ui.T("波特率")), baud, connect });
            TableLayoutPanel detectionBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
            detectionBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            detectionBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            detectionBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118));
            portDetection.Dock = DockStyle.Fill; portDetection.Text = Ui.T("正在识别扫描器 USB 串口…"); portDetection.TextAlign = ContentAlignment.MiddleLeft;
            portDetection.AutoEllipsis = true; portDetection.ForeColor = Muted; portDetection.AccessibleName = Ui.T("扫描器串口识别状态");
            record.Margin = new Padding(8, 8, 8, 3);
            detectionBar.Controls.Add(portDetection, 0, 0); detectionBar.Controls.Add(record, 1, 0);
            detectionBar.Controls.Add(Command(Ui.T("打开原始记录"), OpenCapture, 110), 2, 0);
            connectionBlock.Controls.Add(detectionBar, 0, 1);
            TableLayoutPanel workspace = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(10, 0, 10, 0) };
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 310));
            workspaceTabs.Dock = DockStyle.Fill;
            workspaceTabs.AccessibleName = Ui.T("图像与功能设置");
            workspaceTabs.Padding = new Point(18, 9);
            workspaceTabs.Margin = new Padding(10, 8, 10, 4);
            TabPage imageTab = new TabPage(Ui.T("图像调节"));
            TabPage configurationTab = new TabPage(Ui.T("功能设置 / 一键下发"));
            workspaceTabs.TabPages.AddRange(new TabPage[] { imageTab, configurationTab });
            root.Controls.Add(workspaceTabs, 0, 2);
            imageTab.Controls.Add(workspace);
            TableLayoutPanel deviceSettingsTab = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            deviceSettingsTab.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            deviceSettingsTab.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            TableLayoutPanel systemBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Padding = new Padding(4, 2, 4, 2) };
            systemBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118));
            systemBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108));
            systemBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            systemBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128));
            Configure(readVersion, Ui.T("读取版本号"), ReadFirmwareVersion, 110);
            Configure(restartDevice, Ui.T("重启设备"), RestartDevice, 100);
            versionInfo.Text = Ui.T("固件版本：未读取"); versionInfo.Dock = DockStyle.Fill; versionInfo.TextAlign = ContentAlignment.MiddleLeft;
            versionInfo.AutoEllipsis = true; versionInfo.Margin = new Padding(12, 2, 4, 2); versionInfo.AccessibleName = Ui.T("设备固件版本号");
            systemBar.Controls.Add(readVersion, 0, 0);
            systemBar.Controls.Add(restartDevice, 1, 0);
            systemBar.Controls.Add(versionInfo, 2, 0);
            // Index 2 is the scan results tab, which BuildLogs appends after the image and
            // configuration tabs.
            systemBar.Controls.Add(Command(Ui.T("查看扫码结果"), delegate { workspaceTabs.SelectedIndex = 2; }, 120), 3, 0);
            deviceSettingsTab.Controls.Add(systemBar, 0, 0);
            deviceSettingsTab.Controls.Add(deviceSettings, 0, 1);
            configurationTab.Controls.Add(deviceSettingsTab);
            // The settings panel sends each command step through SendDeviceStep and calls
            // PrepareDeviceCommands before a batch, which stops streaming and cancels pending
            // reads.
            deviceSettings.Transmit += SendDeviceStep;
            deviceSettings.BatchStarting += PrepareDeviceCommands;
            // After a batch, controls stay locked if a firmware version query started by the batch
            // is still waiting.
            deviceSettings.BatchFinished += delegate { SetDeviceCommandBusy(versionReader.Waiting); deviceSettings.Enabled = !versionReader.Waiting; };
            deviceSettings.Message += delegate(string message) { status.Text = message; AppendScan(Ui.T("[设置] ") + message); };
            TableLayoutPanel left = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(0, 0, 12, 0) };
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); left.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); left.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            workspace.Controls.Add(left, 0, 0);
            FlowLayoutPanel imageBar = Bar();
            acquireMode.Items.AddRange(new object[] { Ui.T("按键取图"), Ui.T("连续取图") }); acquireMode.SelectedIndex = 1; acquireMode.AccessibleName = Ui.T("取图模式");
            Configure(acquire, Ui.T("开始取图"), ToggleAcquisition, 104);
            rotation.Items.AddRange(new object[] { "0°", "180°" }); rotation.SelectedIndex = 0; rotation.Width = 70; rotation.AccessibleName = Ui.T("图像旋转");
            rotation.SelectedIndexChanged += delegate { RenderPreview(); };
            Button save = Command(Ui.T("保存图像"), SaveImage, 104);
            imageBar.Controls.AddRange(new Control[] { acquireMode, acquire, save, LabelText(Ui.T("旋转")), rotation, Command(Ui.T("本地识码"), DecodeLocal, 100) });
            left.Controls.Add(imageBar, 0, 0);
            preview.Dock = DockStyle.Fill; preview.BackColor = Color.FromArgb(28, 32, 35); preview.SizeMode = PictureBoxSizeMode.Zoom; preview.AccessibleName = Ui.T("模组图像");
            preview.Paint += PaintPreview; left.Controls.Add(preview, 0, 1);
            imageInfo.Text = Ui.T("等待图像"); imageInfo.Dock = DockStyle.Fill; imageInfo.TextAlign = ContentAlignment.MiddleLeft; imageInfo.ForeColor = Muted;
            left.Controls.Add(imageInfo, 0, 2);
            // BuildSettings adds the right-hand column into the workspace's second column;
            // BuildLogs appends the results and manual-send tabs.
            BuildSettings(workspace);
            BuildLogs();
            StatusStrip bottom = new StatusStrip { Dock = DockStyle.Fill, SizingGrip = false };
            status.Text = Ui.T("未连接"); status.Spring = true; status.TextAlign = ContentAlignment.MiddleLeft;
            counters.Text = "RX 0 B    TX 0 B"; bottom.Items.Add(status); bottom.Items.Add(counters);
            root.Controls.Add(bottom, 0, 3);
            // Starts with every connection-dependent control disabled until a port is opened.
            SetConnected(false);
            UpdateConnectionCode();
        }

        /// <summary>
        /// Builds the right column: a card with the connection setting code and its buttons on top,
        /// and a scrolling panel of parameter rows, read/apply buttons, XML import/export and
        /// display options below.
        /// </summary>
        private void BuildSettings(TableLayoutPanel parent)
        {
            TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0), BackColor = Color.FromArgb(247, 249, 249) };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 226)); right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            parent.Controls.Add(right, 1, 0);
            TableLayoutPanel connectionCard = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(8), BackColor = Color.White, Margin = new Padding(0, 0, 0, 6) };
            connectionCard.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 168)); connectionCard.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            connectionCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); connectionCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Label connectionTitle = new Label { Text = Ui.T("DM 扫码设置"), Font = new Font(Font, FontStyle.Bold), Dock = DockStyle.Fill, ForeColor = Accent, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(3, 0, 3, 0) };
            connectionCard.Controls.Add(connectionTitle, 0, 0); connectionCard.SetColumnSpan(connectionTitle, 2);
            connectionCode.Dock = DockStyle.Fill; connectionCode.SizeMode = PictureBoxSizeMode.CenterImage; connectionCode.Margin = new Padding(0);
            connectionCode.BackColor = Color.White;
            connectionCard.Controls.Add(connectionCode, 0, 1);
            TableLayoutPanel connectionActions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = new Padding(5, 0, 0, 0) };
            connectionActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            connectionActions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            connectionActions.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            connectionActions.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            connectionCodeCaption.Dock = DockStyle.Fill; connectionCodeCaption.TextAlign = ContentAlignment.TopLeft;
            connectionCodeCaption.Margin = new Padding(3, 8, 2, 3);
            connectionActions.Controls.Add(connectionCodeCaption, 0, 0);
            Button showConnectionCode = Command(Ui.T("放大扫码"), ShowConnectionCode, 110);
            showConnectionCode.Dock = DockStyle.Fill; showConnectionCode.Margin = new Padding(1, 3, 1, 3);
            connectionActions.Controls.Add(showConnectionCode, 0, 1);
            Configure(saveCode, Ui.T("参数保存码"), ShowSaveCode, 110);
            saveCode.Dock = DockStyle.Fill; saveCode.Margin = new Padding(1, 3, 1, 3);
            connectionActions.Controls.Add(saveCode, 0, 2);
            connectionCard.Controls.Add(connectionActions, 1, 1);
            right.Controls.Add(connectionCard, 0, 0);
            Panel controlPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(247, 249, 249) };
            right.Controls.Add(controlPanel, 0, 1);
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(10, 6, 10, 10) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            controlPanel.Controls.Add(panel);
            Label title = new Label { Text = Ui.T("图像参数"), Font = new Font(Font, FontStyle.Bold), AutoSize = true, Margin = new Padding(4, 6, 4, 6) };
            panel.Controls.Add(title);
            parameterState.Text = Ui.T("尚未读取"); parameterState.AutoSize = true; parameterState.MaximumSize = new Size(260, 0);
            parameterState.ForeColor = Muted; parameterState.Margin = new Padding(4, 0, 4, 6);
            panel.Controls.Add(parameterState);
            liveAdjust.Text = Ui.T("实时调节"); liveAdjust.AutoSize = true; liveAdjust.Checked = true;
            liveAdjust.AccessibleName = Ui.T("实时调节图像参数");
            liveAdjust.Margin = new Padding(4, 0, 4, 6);
            // Toggling live adjustment drops any queued live update so nothing half-edited is sent
            // later.
            liveAdjust.CheckedChanged += delegate { liveUpdates.Cancel(); };
            panel.Controls.Add(liveAdjust);
            // Each parameter gets its own range and starting value; for example gain is limited to
            // 1–14 and LED current to 10–400.
            AddParameter(panel, "min", Ui.T("最小曝光"), 1, 800, 3);
            AddParameter(panel, "max", Ui.T("最大曝光"), 10, 800, 800);
            AddParameter(panel, "gain", Ui.T("增益"), 1, 14, 3);
            AddParameter(panel, "led", Ui.T("电流值"), 10, 400, 150);
            AddParameter(panel, "target", Ui.T("目标亮度"), 10, 255, 90);
            FlowLayoutPanel imageActions = Bar(); imageActions.Height = 44; imageActions.Dock = DockStyle.Top;
            // A manual read first cancels queued live updates so ReceiveParameters is allowed to
            // show the reply.
            Configure(query, Ui.T("读取参数"), delegate { liveUpdates.Cancel(); QueryParameters(); }, 120);
            Configure(apply, Ui.T("应用参数"), ApplyParameters, 120);
            imageActions.Controls.AddRange(new Control[] { query, apply });
            panel.Controls.Add(imageActions);
            FlowLayoutPanel files = Bar(); files.Height = 44; files.Dock = DockStyle.Top;
            files.Controls.Add(Command(Ui.T("导入 XML"), ImportParameters, 120));
            files.Controls.Add(Command(Ui.T("导出 XML"), ExportParameters, 120));
            panel.Controls.Add(files);
            autoSave.Text = Ui.T("自动保存每帧"); autoSave.AutoSize = true; autoSave.Margin = new Padding(6, 8, 4, 4);
            panel.Controls.Add(autoSave);
            overlay.Text = Ui.T("标注模组解码位置"); overlay.AutoSize = true; overlay.Checked = true; overlay.Margin = new Padding(6, 4, 4, 4);
            overlay.CheckedChanged += delegate { preview.Invalidate(); };
            panel.Controls.Add(overlay);
        }

        /// <summary>
        /// Adds one parameter row with a label, a number box and a full-width slider bound to each
        /// other and registered under key.
        /// </summary>
        private void AddParameter(TableLayoutPanel panel, string key, string title, int min, int max, int initial)
        {
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Top, Height = 59, ColumnCount = 2, RowCount = 2, Margin = new Padding(0) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86));
            row.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            row.RowStyles.Add(new RowStyle(SizeType.Absolute, 31));
            Label label = LabelText(title); label.Margin = new Padding(4, 5, 4, 2);
            NumericUpDown number = new NumericUpDown { Minimum = min, Maximum = max, Value = initial, Dock = DockStyle.Fill, Margin = new Padding(3, 0, 4, 0), AccessibleName = title };
            TrackBar slider = new TrackBar { Minimum = min, Maximum = max, Value = initial, TickStyle = TickStyle.None, Dock = DockStyle.Fill, Margin = new Padding(0), AccessibleName = title + Ui.T("滑块") };
            values.Add(key, number); sliders.Add(key, slider);
            // Copies the number to the slider and keeps min ≤ max outside of loading: raising min
            // to 500 while max is 400 lifts max to 500, and lowering max below min pulls min down.
            // Every change then goes through MarkDirty, which may queue a live send.
            number.ValueChanged += delegate { slider.Value = (int)number.Value; if (!loading && key == "min" && number.Value > values["max"].Value) values["max"].Value = number.Value; if (!loading && key == "max" && number.Value < values["min"].Value) values["min"].Value = number.Value; MarkDirty(); };
            // Setting the number to the slider's value raises no second ValueChanged when they
            // already match, so the pair does not loop.
            slider.ValueChanged += delegate { number.Value = slider.Value; };
            row.Controls.Add(label, 0, 0); row.Controls.Add(number, 1, 0); row.Controls.Add(slider, 0, 1); row.SetColumnSpan(slider, 2);
            panel.Controls.Add(row);
        }

        /// <summary>
        /// Adds the scan results tab (encoding, clear, copy, export, back to settings) and the
        /// manual send tab with a resizable split between input and replies.
        /// </summary>
        private void BuildLogs()
        {
            TabPage scanTab = new TabPage(Ui.T("扫码结果")), manualTab = new TabPage(Ui.T("手动发送"));
            scanTab.Padding = manualTab.Padding = new Padding(10);
            scanTab.BackColor = manualTab.BackColor = Color.White;
            workspaceTabs.TabPages.AddRange(new TabPage[] { scanTab, manualTab });
            TableLayoutPanel top = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            top.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            scanTab.Controls.Add(top);
            FlowLayoutPanel toolbar = Bar();
            encoding.Items.AddRange(new object[] { "UTF-8", "GB18030", "ASCII" }); encoding.SelectedIndex = 0;
            encoding.AccessibleName = Ui.T("文本编码");
            // Already-decoded text is flushed before the decoder is replaced; any incomplete byte
            // sequence held by the old decoder is discarded with it.
            encoding.SelectedIndexChanged += delegate { FlushScanLine(); rawDecoder = SelectedEncoding().GetDecoder(); };
            toolbar.Controls.AddRange(new Control[] { LabelText(Ui.T("编码")), encoding, Command(Ui.T("清空"), delegate { scanLog.Clear(); }, 80), Command(Ui.T("复制全部"), delegate { if (scanLog.TextLength > 0) Clipboard.SetText(scanLog.Text); }, 105), Command(Ui.T("导出结果"), ExportScanLog, 105), Command(Ui.T("返回功能设置"), delegate { workspaceTabs.SelectedIndex = 1; }, 125) });
            top.Controls.Add(toolbar, 0, 0);
            scanLog.Multiline = true; scanLog.ReadOnly = true; scanLog.ScrollBars = ScrollBars.Both; scanLog.WordWrap = false;
            scanLog.Dock = DockStyle.Fill; scanLog.BackColor = Color.White; scanLog.Font = new Font("Consolas", 12); scanLog.AccessibleName = Ui.T("扫码结果");
            scanLog.BorderStyle = BorderStyle.FixedSingle;
            top.Controls.Add(scanLog, 0, 1);
            TableLayoutPanel manualLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            manualLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); manualLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            FlowLayoutPanel manualBar = Bar();
            sendFormat.Items.AddRange(new object[] { "HEX", Ui.T("文本") }); sendFormat.SelectedIndex = 0; sendFormat.AccessibleName = Ui.T("发送格式");
            // The text encoding only applies to text sends, so it is enabled only while the format
            // is index 1 (text).
            sendEncoding.Items.AddRange(new object[] { "UTF-8", "GB18030", "ASCII" }); sendEncoding.SelectedIndex = 0; sendEncoding.AccessibleName = Ui.T("手动发送文本编码"); sendEncoding.Enabled = false;
            sendFormat.SelectedIndexChanged += delegate { sendEncoding.Enabled = sendFormat.SelectedIndex == 1; };
            manualBar.Controls.AddRange(new Control[] { LabelText(Ui.T("发送格式")), sendFormat, LabelText(Ui.T("文本编码")), sendEncoding, Command(Ui.T("发送到设备"), SendManual, 120), Command(Ui.T("清空输入"), delegate { sendText.Clear(); }, 100) });
            manualLayout.Controls.Add(manualBar, 0, 0);
            // The initial Size gives the splitter room to accept a distance of 270 alongside the
            // 100 px minimum of the lower panel before docking resizes it.
            SplitContainer manualContent = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 8, Panel1MinSize = 120, Panel2MinSize = 100, Size = new Size(1000, 500) };
            manualContent.SplitterDistance = 270;
            manualContent.AccessibleName = Ui.T("拖动分隔条调整发送区与回复区高度");
            TableLayoutPanel sendLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            sendLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); sendLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            sendLayout.Controls.Add(new Label { Text = Ui.T("发送内容"), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(Font, FontStyle.Bold) }, 0, 0);
            sendText.Dock = DockStyle.Fill; sendText.Multiline = true; sendText.ScrollBars = ScrollBars.Both; sendText.WordWrap = false; sendText.Font = new Font("Consolas", 12);
            sendText.AccessibleName = Ui.T("发送数据"); sendText.AcceptsReturn = true; sendText.AcceptsTab = true;
            sendLayout.Controls.Add(sendText, 0, 1);
            manualContent.Panel1.Controls.Add(sendLayout);
            TableLayoutPanel receivePanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            receivePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); receivePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            FlowLayoutPanel receiveBar = Bar();
            receiveBar.Controls.Add(LabelText(Ui.T("接收结果")));
            receiveBar.Controls.Add(Command(Ui.T("清空接收"), delegate { manualResults.Clear(); }, 100));
            receivePanel.Controls.Add(receiveBar, 0, 0);
            manualResults.Dock = DockStyle.Fill; manualResults.Multiline = true; manualResults.ReadOnly = true; manualResults.ScrollBars = ScrollBars.Both; manualResults.WordWrap = false;
            manualResults.Font = new Font("Consolas", 11); manualResults.BackColor = Color.FromArgb(247, 250, 250); manualResults.AccessibleName = Ui.T("手动发送的接收结果");
            receivePanel.Controls.Add(manualResults, 0, 1);
            manualContent.Panel2.Controls.Add(receivePanel);
            manualLayout.Controls.Add(manualContent, 0, 1);
            manualTab.Controls.Add(manualLayout);
        }

        /// <summary>
        /// Connects session events to thread-safe hand-off state; no control is touched here except
        /// the auto-save checkbox handler, which runs on the UI thread.
        /// </summary>
        private void WireSession()
        {
            // Bytes outside any frame are counted for the transfer status and queued for the text
            // log.
            session.Parser.Unframed += delegate(byte[] bytes) { Interlocked.Add(ref unframedBytes, bytes.Length); raw.Enqueue(bytes); };
            session.Parser.Received += delegate(Packet packet)
            {
                // Packet types 2 and 3 are kept for device command handling; type 6 counts as an
                // image packet and stamps the time it arrived.
                if (packet.Type == 3 || packet.Type == 2) deviceReplies.Enqueue(packet);
                if (packet.Type == 6) { Interlocked.Increment(ref imagePackets); Interlocked.Exchange(ref lastImagePacketAt, adjustmentClock.ElapsedMilliseconds); }
            };
            session.Parser.Warning += delegate(string text) { Interlocked.Increment(ref sequenceWarnings); notices.Enqueue(text); };
            session.Images.Warning += delegate(string text) { Interlocked.Increment(ref sequenceWarnings); notices.Enqueue(text); };
            session.Error += delegate(string text) { notices.Enqueue(text); };
            session.Images.ParametersReceived += delegate(CameraParameters p) { Interlocked.Exchange(ref pendingParameters, p); };
            session.Images.ImageReceived += delegate(ImageFrame frame)
            {
                Interlocked.Increment(ref frameCount);
                // Each frame is written straight to disk here, independent of whether Tick later
                // displays it.
                if (autoSaveImages)
                {
                    try
                    {
                        string imageFolder = Path.Combine(captureFolder ?? Path.Combine(root, "captures"), "images");
                        Directory.CreateDirectory(imageFolder);
                        // Files are named by local timestamp to the millisecond plus a six-digit
                        // frame number, for example frame 42 ends in "_000042".
                        string stem = Path.Combine(imageFolder, SerialSession.Now().ToString("yyyyMMdd_HHmmss_fff") + "_" + frameCount.ToString("D6"));
                        File.WriteAllBytes(stem + ".jpg", frame.ImageBytes);
                        if (frame.Metadata.Length > 0) File.WriteAllBytes(stem + ".metadata.bin", frame.Metadata);
                    }
                    catch (Exception exc)
                    {
                        // After a write failure automatic saving stops for the rest of the session
                        // and one notice is queued.
                        autoSaveImages = false;
                        notices.Enqueue("Image save failed: " + exc.Message);
                    }
                }
                Interlocked.Exchange(ref pendingFrame, frame);
            };
            session.Disconnected += delegate { notices.Enqueue("PORT_CLOSED"); };
            autoSave.CheckedChanged += delegate { autoSaveImages = autoSave.Checked; };
        }

        /// <summary>
        /// Runs every 80 ms on the UI thread and is the only place the queued session data reaches
        /// the controls.
        /// </summary>
        private void Tick(object sender, EventArgs args)
        {
            // Once closing starts, queued data is no longer applied to controls that are being
            // disposed.
            if (closing) return;
            PortSnapshot portSnapshot;
            PortSnapshot applied = null;
            while (portSnapshots.TryDequeue(out portSnapshot)) applied = portSnapshot;
            if (applied != null) ApplyPortSnapshot(applied);
            ProcessDeviceCommands();
            // Runs the first parameter read 500 ms after connecting; connectionQueryAt is cleared
            // first because QueryParameters returns immediately while it is set.
            if (connectionQueryAt > 0 && session.IsOpen && adjustmentClock.ElapsedMilliseconds >= connectionQueryAt)
            {
                connectionQueryAt = 0;
                // Re-enables the buttons ToggleConnection disabled, unless a settings batch,
                // deferred action or version query is in progress.
                query.Enabled = acquire.Enabled = !deviceSettings.IsSending && deferredDeviceAction == null && !versionReader.Waiting;
                try { QueryParameters(); } catch (Exception exc) { notices.Enqueue(exc.Message); }
            }
            CameraParameters p = Interlocked.Exchange(ref pendingParameters, null);
            if (p != null) ReceiveParameters(p);
            ProcessLiveUpdates();
            ImageFrame frame = Interlocked.Exchange(ref pendingFrame, null);
            if (frame != null)
            {
                try { ReceiveFrame(frame); }
                catch (Exception exc) { notices.Enqueue("Image display failed: " + exc.Message); }
            }
            byte[] rawBytes;
            while (raw.TryDequeue(out rawBytes))
            {
                // While a firmware version query waits, raw text is also offered to the version
                // reader, and the arrival time feeds the 250 ms quiet-period check.
                if (versionReader.Waiting) { versionLastData = adjustmentClock.ElapsedMilliseconds; if (versionReader.Feed(rawBytes)) ShowFirmwareVersion(); }
                // The buffer is sized for the worst case of the selected encoding, which is also
                // the encoding rawDecoder was created from.
                char[] chars = new char[SelectedEncoding().GetMaxCharCount(rawBytes.Length)];
                // flush is false so a trailing partial character stays in the decoder and
                // completes with the next chunk.
                int count = rawDecoder.GetChars(rawBytes, 0, rawBytes.Length, chars, 0, false);
                for (int i = 0; i < count; i++)
                {
                    char c = chars[i];
                    // CR or LF ends a line; a CRLF pair flushes once, as the second flush finds
                    // the line empty. Other control characters except tab are dropped.
                    if (c == '\r' || c == '\n') FlushScanLine();
                    else if (c == '\t' || !char.IsControl(c)) scanLine.Append(c);
                }
                lastRaw = DateTime.UtcNow;
                // Forces a line out once it passes 32768 characters so a stream without line
                // endings cannot grow it without limit.
                if (scanLine.Length > 32768) FlushScanLine();
            }
            // Text without a line ending is shown once no raw data has arrived for 200 ms.
            if (scanLine.Length > 0 && (DateTime.UtcNow - lastRaw).TotalMilliseconds > 200) FlushScanLine();
            string notice;
            // At most 12 notices per tick, so a burst of warnings cannot stall the UI thread; the
            // rest wait for later ticks.
            int budget = 12;
            while (budget-- > 0 && notices.TryDequeue(out notice))
            {
                if (notice == "PORT_CLOSED")
                {
                    // The sentinel only resets the UI if the session really reports closed, since
                    // a new connection may already be open.
                    if (!session.IsOpen) { streaming = false; SetConnected(false); }
                }
                else
                {
                    status.Text = notice; AppendScan(Ui.T("[系统] ") + notice);
                }
            }
            counters.Text = "RX " + session.RxBytes.ToString("N0") + " B   TX " + session.TxBytes.ToString("N0") + Ui.T(" B   帧 ") + frameCount + Ui.T("   异常 ") + sequenceWarnings;
            UpdateImageTransferStatus();
        }

        /// <summary>
        /// Explains a stalled first frame: runs only while connected and streaming and before any
        /// frame has arrived since acquisition started.
        /// </summary>
        private void UpdateImageTransferStatus()
        {
            if (!session.IsOpen || !streaming || frameCount > framesAtStart) return;
            long packets = Interlocked.Read(ref imagePackets) - imagePacketsAtStart;
            // Image packets since the start baseline mean a transfer is under way, so the packet
            // count is shown instead of a timeout message.
            if (packets > 0)
            {
                imageInfo.Text = Ui.T("正在接收图像分包：") + packets + Ui.T(" 包；等待完整图片");
                return;
            }
            // With no image packets at all after 15 s in serial mode or 5 s over USB, the message
            // tells whether any unframed text arrived instead.
            if (adjustmentClock.ElapsedMilliseconds - imageStartedAt >= (SerialMode ? 15000 : 5000))
            {
                imageInfo.Text = Interlocked.Read(ref unframedBytes) > 0 ? Ui.T("已收到串口文本；尚未收到图像回复") : Ui.T("取图指令已发送；设备尚未返回图像数据");
                status.Text = imageInfo.Text;
            }
        }

        private Encoding SelectedEncoding()
        {
            // Uses the encoding name shown in the combo, falling back to UTF-8 when nothing is
            // selected.
            return Encoding.GetEncoding(encoding.SelectedItem == null ? "UTF-8" : encoding.SelectedItem.ToString());
        }

        private void FlushScanLine()
        {
            if (scanLine.Length == 0) return;
            AppendScan(Ui.T("[串口] ") + scanLine.ToString());
            scanLine.Clear();
        }

        /// <summary>
        /// Writes a timestamped line to both the scan log and the manual-send reply box.
        /// </summary>
        private void AppendScan(string text)
        {
            // Once a box exceeds 800000 characters it keeps only the last 400000, so its text
            // stays bounded.
            if (scanLog.TextLength > 800000) scanLog.Text = scanLog.Text.Substring(scanLog.TextLength - 400000);
            if (manualResults.TextLength > 800000) manualResults.Text = manualResults.Text.Substring(manualResults.TextLength - 400000);
            string line = SerialSession.Now().ToString("HH:mm:ss.fff") + "  " + text + Environment.NewLine;
            scanLog.AppendText(line); manualResults.AppendText(line);
        }

        private void Guard(Action action)
        {
            try { action(); }
            catch (Exception exc) { status.Text = exc.Message; Ui.ShowMessage(this, exc.Message, Ui.T("操作失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Asks the watcher for a new snapshot; the result arrives later through the snapshot
        /// queue, not from this call.
        /// </summary>
        private void RefreshPorts()
        {
            portWatcher.Refresh();
            if (latestPorts == null) portDetection.Text = Ui.T("正在识别扫描器 USB 串口…");
        }

        /// <summary>
        /// Picks the remembered baud for the current mode; a remembered 57600 is selected, while a
        /// value missing from the list such as 12345 falls back to 115200.
        /// </summary>
        private void SelectPreferredBaud()
        {
            string preferredBaud = (SerialMode ? portPreference.SerialBaud : portPreference.UsbBaud).ToString();
            baud.SelectedItem = baud.Items.Contains(preferredBaud) ? preferredBaud : "115200";
        }

        /// <summary>
        /// Applies a port listing: closes the session if its port vanished, rebuilds the port list,
        /// and selects either the automatically chosen device or the user's still-present manual
        /// choice.
        /// </summary>
        private void ApplyPortSnapshot(PortSnapshot snapshot)
        {
            // An invalid snapshot only shows its error; latestPorts and the current selection are
            // kept.
            if (!snapshot.Valid)
            {
                portDetection.Text = snapshot.Error;
                return;
            }
            latestPorts = snapshot;
            if (session.IsOpen)
            {
                // The open port is still present, so nothing else changes while connected.
                if (snapshot.Devices.Any(d => d.PortName == activePortName)) return;
                // The device disappeared: pending reads, live sends, deferred commands and the
                // version query are dropped before closing, and no stop command is sent because
                // the port is gone.
                liveUpdates.Reset(); readbackAt = 0; readOutstanding = false; connectionQueryAt = 0; deferredDeviceAction = null; versionReader.Cancel(); streaming = false;
                try { session.Close(); }
                catch (Exception exc) { notices.Enqueue(exc.Message); }
                SetConnected(false);
                AppendScan(Ui.T("[连接] 扫描器已断开，待下发列表已保留"));
            }
            string currentPort = ports.SelectedItem as string;
            string[] candidates = snapshot.Devices.Select(d => d.PortName).ToArray();
            // The choice is made against the device instance remembered for the current mode, so
            // USB and serial connections each recall their own device.
            PortChoice selected = PortSelection.Choose(snapshot.Devices, SerialMode ? portPreference.SerialInstanceId : portPreference.InstanceId, SerialMode);
            string selectedPort = autoPort.Checked
                ? (selected.Device == null ? null : selected.Device.PortName)
                : candidates.Contains(currentPort) ? currentPort : null;
            populatingPorts = true;
            try
            {
                // The list is rebuilt only when the port names change, which leaves an unchanged
                // selection alone.
                if (!ports.Items.Cast<string>().SequenceEqual(candidates))
                {
                    ports.Items.Clear();
                    ports.Items.AddRange(candidates);
                }
                ports.SelectedItem = selectedPort;
                // An explicit -1 makes sure no port stays selected when nothing qualifies.
                if (selectedPort == null) ports.SelectedIndex = -1;
            }
            finally { populatingPorts = false; }
            portDetection.Text = autoPort.Checked
                ? selected.Message + (selected.Device == null ? "" : "  ·  " + selected.Device.PortName + "  /  " + selected.Device.Name)
                : selectedPort == null ? Ui.T("请选择串口，或勾选自动识别") : Ui.T("手动选择：") + selectedPort;
            // A snapshot error message takes priority over the detection text.
            if (!string.IsNullOrEmpty(snapshot.Error)) portDetection.Text = snapshot.Error;
            portDetection.ForeColor = selectedPort == null ? Muted : Accent;
            deviceInfo.Text = selectedPort == null ? Ui.T("等待扫描器连接") : Ui.T("已识别  ") + selectedPort + "  /  " + mode.Text;
            tips.SetToolTip(portDetection, portDetection.Text);
        }

        /// <summary>
        /// Opens or closes the connection; opening resets all per-connection counters and state,
        /// opens the port and schedules the first parameter read.
        /// </summary>
        private void ToggleConnection()
        {
            if (session.IsOpen) { Disconnect(); return; }
            if (ports.SelectedItem == null) throw new InvalidOperationException(Ui.T("请先选择串口。"));
            // Closes any leftover session before reopening so Open starts from a closed port.
            session.Close();
            latestParameters = null; frameCount = sequenceWarnings = parameterReplies = 0;
            Interlocked.Exchange(ref imagePackets, 0); Interlocked.Exchange(ref lastImagePacketAt, 0); Interlocked.Exchange(ref unframedBytes, 0);
            liveUpdates.Reset(); editRevision = readRevision = 0; readbackAt = 0; readOutstanding = parameterDirty = false;
            Interlocked.Exchange(ref pendingParameters, null); Interlocked.Exchange(ref pendingFrame, null);
            // Fresh decoder, empty partial line, cancelled version query and drained reply queue,
            // so nothing from a previous connection is processed on the new one.
            rawDecoder = SelectedEncoding().GetDecoder(); scanLine.Clear(); versionReader.Cancel(); versionInfo.Text = Ui.T("固件版本：未读取"); Packet priorReply; while (deviceReplies.TryDequeue(out priorReply)) { }
            // Raw data is captured under the captures folder only when recording is checked; null
            // turns capture off.
            session.Open(ports.SelectedItem.ToString(), int.Parse(baud.Text), record.Checked ? Path.Combine(root, "captures") : null);
            activePortName = ports.SelectedItem.ToString();
            SerialDevice selectedDevice = latestPorts == null ? null : latestPorts.Devices.FirstOrDefault(d => d.PortName == activePortName);
            // Only devices with an instance id that are not Bluetooth are remembered; the id and
            // baud are stored under the current mode and the preference file is rewritten.
            if (selectedDevice != null && !string.IsNullOrEmpty(selectedDevice.InstanceId) && !selectedDevice.IsBluetooth)
            {
                if (SerialMode)
                {
                    portPreference.SerialInstanceId = selectedDevice.InstanceId;
                    portPreference.SerialBaud = int.Parse(baud.Text);
                }
                else
                {
                    portPreference.InstanceId = selectedDevice.InstanceId;
                    portPreference.UsbBaud = int.Parse(baud.Text);
                }
                portPreference.SerialMode = SerialMode;
                // A failed preference save is reported as a notice and does not undo the
                // connection.
                try { portPreference.Save(Path.Combine(root, "scanner-connection.xml")); }
                catch (Exception exc) { notices.Enqueue(Ui.T("设备识别偏好保存失败：") + exc.Message); }
            }
            captureFolder = session.CaptureFolder; SetConnected(true);
            status.Text = Ui.T("串口已打开，等待参数回复");
            deviceInfo.Text = ports.Text + "  /  " + mode.Text + "  /  " + baud.Text;
            portDetection.Text = Ui.T("已连接：") + ports.Text + (selectedDevice == null ? "" : "  /  " + selectedDevice.Name);
            // Query and acquire stay disabled until Tick sends the delayed first read 500 ms from
            // now.
            connectionQueryAt = adjustmentClock.ElapsedMilliseconds + 500; query.Enabled = acquire.Enabled = false;
            parameterState.Text = Ui.T("串口已打开，正在查询图像通道…");
            imageInfo.Text = Ui.T("等待图像通道回复");
        }

        /// <summary>
        /// Clears every pending read, live update and deferred command, then closes the port.
        /// </summary>
        private void Disconnect()
        {
            liveUpdates.Reset(); readbackAt = 0; readOutstanding = false; connectionQueryAt = 0; deferredDeviceAction = null; versionReader.Cancel();
            // A stop command is sent only while streaming; the finally block closes the port and
            // resets the UI even if that send throws.
            try { if (streaming && session.IsOpen) session.Send(Protocol.StopImages()); }
            finally { streaming = false; session.Close(); SetConnected(false); }
        }

        /// <summary>
        /// Sets control states for the connection; parameter editing, applying and live adjustment
        /// require both a connection and a parameter set already read from the device.
        /// </summary>
        private void SetConnected(bool connected)
        {
            connect.Text = connected ? Ui.T("断开") : Ui.T("连接");
            ports.Enabled = mode.Enabled = baud.Enabled = record.Enabled = autoPort.Enabled = !connected;
            query.Enabled = acquire.Enabled = connected;
            deviceSettings.Connected = connected; readVersion.Enabled = restartDevice.Enabled = connected;
            // On disconnect, pending query and command state is cleared and the settings panel is
            // re-enabled.
            if (!connected) { connectionQueryAt = 0; readOutstanding = false; deferredDeviceAction = null; versionReader.Cancel(); deviceSettings.Enabled = true; }
            acquire.Text = Ui.T("开始取图"); acquireMode.Enabled = true;
            apply.Enabled = connected && latestParameters != null;
            liveAdjust.Enabled = connected && latestParameters != null;
            foreach (NumericUpDown n in values.Values) n.Enabled = connected && latestParameters != null;
            foreach (TrackBar slider in sliders.Values) slider.Enabled = connected && latestParameters != null;
            if (!connected) status.Text = Ui.T("未连接");
        }

        /// <summary>
        /// Sends one parameter read unless one is blocked or already pending, recording the edit
        /// revision and time the read was sent.
        /// </summary>
        private void QueryParameters()
        {
            if (connectionQueryAt > 0) return;
            // No read while a settings batch, deferred command or version query uses the link.
            if (deviceSettings.IsSending || deferredDeviceAction != null || versionReader.Waiting) return;
            // A pending read is not repeated until its timeout passes; over USB, a read sent at
            // 1000 ms blocks another until 3000 ms.
            if (readOutstanding && adjustmentClock.ElapsedMilliseconds - readSentAt < ParameterReplyTimeout) return;
            readRevision = editRevision;
            readSentAt = adjustmentClock.ElapsedMilliseconds;
            readOutstanding = true;
            try
            {
                session.Send(Protocol.ReadParameters());
            }
            catch
            {
                // A send failure leaves no read marked outstanding and the exception goes on to
                // the caller.
                readOutstanding = false;
                throw;
            }
            status.Text = Ui.T("已发送参数读取指令");
        }

        /// <summary>
        /// Stores every reply as latestParameters but overwrites the fields only when doing so
        /// cannot discard user edits.
        /// </summary>
        private void ReceiveParameters(CameraParameters p)
        {
            // Shown when it is the first reply, or when no live update is queued and either no
            // edit happened since the read was sent or, without a pending read, nothing is dirty.
            // A read sent at revision 5 followed by an edit to revision 6 is stored but not shown.
            bool canDisplay = latestParameters == null ||
                (!liveUpdates.HasPending && (readOutstanding ? readRevision == editRevision : !parameterDirty));
            latestParameters = p; parameterReplies++;
            portDetection.Text = Ui.T("图像通道已确认：") + activePortName + "  /  " + p.Width + " × " + p.Height;
            readOutstanding = false;
            if (canDisplay)
            {
                // loading stops the programmatic field changes from counting as edits or
                // triggering live sends.
                loading = true;
                try { SetValue("min", p.MinExposure); SetValue("max", p.MaxExposure); SetValue("gain", p.Gain); SetValue("led", p.LedCurrent); SetValue("target", p.TargetBrightness); }
                finally { loading = false; }
                parameterDirty = false;
                readbackAt = 0;
                parameterState.Text = Ui.T("已读回  ") + SerialSession.Now().ToString("HH:mm:ss") + "  /  " + p.Width + "×" + p.Height;
            }
            // Fields are enabled after any reply and then disabled again below if a device command
            // still holds the link.
            foreach (NumericUpDown n in values.Values) n.Enabled = true;
            foreach (TrackBar slider in sliders.Values) slider.Enabled = true;
            apply.Enabled = session.IsOpen && !deviceSettings.IsSending && deferredDeviceAction == null && !versionReader.Waiting; liveAdjust.Enabled = apply.Enabled;
            if (!apply.Enabled) { foreach (NumericUpDown n in values.Values) n.Enabled = false; foreach (TrackBar slider in sliders.Values) slider.Enabled = false; }
            status.Text = Ui.T("设备已回复") + (captureFolder != null ? Ui.T("  /  正在记录原始数据") : "");
            // While recording, each readback is also written to parameters-readback.xml in the
            // capture folder.
            if (captureFolder != null) try { p.Save(Path.Combine(captureFolder, "parameters-readback.xml")); } catch (Exception exc) { notices.Enqueue(exc.Message); }
        }

        /// <summary>
        /// Clamps a device value into the control's range; a gain of 20 with a maximum of 14 shows
        /// 14 and queues a notice with the real value.
        /// </summary>
        private void SetValue(string key, int value)
        {
            NumericUpDown n = values[key];
            n.Value = Math.Min(n.Maximum, Math.Max(n.Minimum, value));
            if (value < n.Minimum || value > n.Maximum) notices.Enqueue("Parameter " + key + " is outside the original UI range: " + value);
        }

        private void MarkDirty()
        {
            MarkDirty(true);
        }

        /// <summary>
        /// Records an edit and, when realtime is true and live adjustment is usable, queues the
        /// current fields for sending; realtime false only marks the fields dirty.
        /// </summary>
        private void MarkDirty(bool realtime)
        {
            if (loading) return;
            editRevision++;
            parameterDirty = true;
            parameterState.Text = Ui.T("已编辑，未应用");
            if (!realtime)
            {
                liveUpdates.Cancel();
                readbackAt = 0;
                return;
            }
            if (!liveAdjust.Checked || !liveAdjust.Enabled || !session.IsOpen) { readbackAt = 0; return; }
            try
            {
                // ReadFields validates the values; an ArgumentException cancels the queue and
                // shows its message instead of sending.
                liveUpdates.Queue(ReadFields(), adjustmentClock.ElapsedMilliseconds);
                parameterState.Text = Ui.T("正在实时调节");
            }
            catch (ArgumentException exc)
            {
                liveUpdates.Cancel();
                parameterState.Text = exc.Message;
            }
        }

        /// <summary>
        /// Sends a due live update, schedules and times out parameter reads; runs every tick.
        /// </summary>
        private void ProcessLiveUpdates()
        {
            // With the port closed all live state is discarded.
            if (!session.IsOpen)
            {
                liveUpdates.Reset();
                return;
            }
            long now = adjustmentClock.ElapsedMilliseconds;
            CameraParameters due;
            // TryTake yields a parameter set only once it is due at the current time.
            if (liveAdjust.Checked && liveUpdates.TryTake(now, out due))
            {
                try { SendParameters(due); }
                catch (Exception exc)
                {
                    // A failed live send turns live adjustment off so the next edit does not retry
                    // immediately.
                    liveUpdates.Reset();
                    liveAdjust.Checked = false;
                    readbackAt = 0;
                    parameterState.Text = Ui.T("实时调节失败");
                    notices.Enqueue(exc.Message);
                }
            }
            // A readback runs only after the live queue is empty, and not while another read is
            // still within its timeout.
            if (readbackAt > 0 && !liveUpdates.HasPending && now >= readbackAt)
            {
                if (!readOutstanding || now - readSentAt >= ParameterReplyTimeout)
                {
                    readbackAt = 0;
                    try { QueryParameters(); }
                    catch (Exception exc) { notices.Enqueue(exc.Message); }
                }
            }
            // A timed-out read is kept open while streaming if an image packet arrived within the
            // timeout, and is declared lost only once packets stop as well.
            if (readOutstanding && now - readSentAt >= ParameterReplyTimeout)
            {
                long imageAge = Interlocked.Read(ref lastImagePacketAt);
                if (!streaming || imageAge <= 0 || now - imageAge >= ParameterReplyTimeout)
                {
                    readOutstanding = false;
                    parameterState.Text = Ui.T("参数读回超时");
                    if (latestParameters == null) portDetection.Text = Ui.T("串口已打开；设备未回复图像参数，图像通道尚未确认");
                }
            }
        }

        /// <summary>
        /// Sends the set, tells the live queue what was sent, and schedules a readback 450 ms later
        /// to confirm what the device holds.
        /// </summary>
        private void SendParameters(CameraParameters p)
        {
            session.Send(Protocol.SetParameters(p));
            liveUpdates.MarkSent(p, adjustmentClock.ElapsedMilliseconds);
            readbackAt = adjustmentClock.ElapsedMilliseconds + 450;
            parameterState.Text = Ui.T("已实时发送  ") + SerialSession.Now().ToString("HH:mm:ss.fff");
        }

        /// <summary>
        /// Builds a validated parameter set from the fields; width, height and acquisition value
        /// come from the last device reply, or default to 640, 480 and 60 before any reply.
        /// </summary>
        private CameraParameters ReadFields()
        {
            CameraParameters p = new CameraParameters
            {
                Width = latestParameters == null ? 640 : latestParameters.Width,
                Height = latestParameters == null ? 480 : latestParameters.Height,
                AcquisitionValue = latestParameters == null ? 60 : latestParameters.AcquisitionValue,
                MinExposure = (int)values["min"].Value,
                MaxExposure = (int)values["max"].Value,
                Gain = (int)values["gain"].Value,
                LedCurrent = (int)values["led"].Value,
                TargetBrightness = (int)values["target"].Value
            };
            p.Validate();
            return p;
        }

        private void ApplyParameters()
        {
            CameraParameters p = ReadFields();
            // With live adjustment off the user confirms first; with it on the send goes straight
            // out.
            if (!liveAdjust.Checked && Ui.ShowMessage(this, Ui.T("将新参数发送到 ") + ports.Text + Ui.T("？"), Ui.T("应用参数"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            liveUpdates.Cancel(); SendParameters(p);
        }

        /// <summary>
        /// Starts or stops acquisition; starting records baselines for the transfer status check.
        /// </summary>
        private void ToggleAcquisition()
        {
            if (streaming)
            {
                session.Send(Protocol.StopImages()); streaming = false; acquire.Text = Ui.T("开始取图");
                acquireMode.Enabled = true; status.Text = Ui.T("已发送停止取图指令");
            }
            else
            {
                // Acquire-mode index 1 requests continuous images, index 0 key-triggered ones.
                session.Send(Protocol.StartImages(acquireMode.SelectedIndex == 1)); streaming = true;
                imageStartedAt = adjustmentClock.ElapsedMilliseconds;
                // Baselines let UpdateImageTransferStatus count only packets and frames received
                // after this start.
                imagePacketsAtStart = Interlocked.Read(ref imagePackets); framesAtStart = frameCount;
                imageInfo.Text = SerialMode ? Ui.T("等待图像分包；串口传图需要数秒，请稍候") : Ui.T("等待图像分包");
                acquire.Text = Ui.T("停止取图"); acquireMode.Enabled = false;
                status.Text = Ui.T("已发送取图指令，等待设备图像");
            }
        }

        /// <summary>
        /// Decodes the JPEG bytes into a detached bitmap, stores the raw bytes and metadata, logs
        /// device decodes and refreshes the preview.
        /// </summary>
        private void ReceiveFrame(ImageFrame frame)
        {
            using (MemoryStream input = new MemoryStream(frame.ImageBytes))
            using (Image image = Image.FromStream(input, true, true))
            {
                // Copying into a new Bitmap lets the stream and decoded image be disposed at the
                // end of the using blocks; the previous original is disposed on replacement.
                Bitmap bitmap = new Bitmap(image);
                if (original != null) original.Dispose();
                original = bitmap;
            }
            currentImageBytes = frame.ImageBytes;
            currentMetadata = frame.Metadata;
            if (streaming) status.Text = Ui.T("正在取图");
            // Before any parameter reply, a frame is what confirms the image channel and shows its
            // size.
            if (latestParameters == null)
            {
                portDetection.Text = Ui.T("图像通道已确认：") + activePortName + "  /  " + original.Width + " × " + original.Height;
            }
            decodePoints.Clear();
            if (frame.Metadata.Length > 0)
            {
                try
                {
                    // Metadata decode failures are reported as a notice; the image is still shown,
                    // without outlines.
                    decodePoints = NativeMetadata.Decode(frame.Metadata);
                    foreach (DeviceDecode decode in decodePoints) AppendScan(Ui.T("[模组] ID=") + (char)decode.CodeId + "  " + decode.Text);
                }
                catch (Exception exc) { notices.Enqueue("Metadata parsing failed: " + exc.Message); }
            }
            RenderPreview();
            imageInfo.Text = original.Width + " × " + original.Height + "   |   " + currentImageBytes.Length.ToString("N0") +
                             Ui.T(" B   |   第 ") + frameCount + Ui.T(" 帧   |   ") + SerialSession.Now().ToString("HH:mm:ss.fff");
        }

        /// <summary>
        /// Works on a copy so rotation never changes original, which decoding and the overlay use;
        /// the old preview image is disposed after the replacement is assigned.
        /// </summary>
        private void RenderPreview()
        {
            if (original == null) return;
            Bitmap bitmap = new Bitmap(original);
            if (rotation.SelectedIndex == 1) bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
            Image old = preview.Image; preview.Image = bitmap; if (old != null) old.Dispose();
        }

        /// <summary>
        /// Draws a placeholder when no image exists, otherwise outlines each device decode by
        /// mapping image coordinates into the zoomed, letterboxed preview.
        /// </summary>
        private void PaintPreview(object sender, PaintEventArgs e)
        {
            if (original == null)
            {
                TextRenderer.DrawText(e.Graphics, Ui.T("等待模组图像"), Font, preview.ClientRectangle, Color.FromArgb(185, 197, 202), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            if (!overlay.Checked || decodePoints.Count == 0) return;
            // Mirrors PictureBox Zoom: a 640×480 image in a 1280×720 box gets scale min(2, 1.5) =
            // 1.5, draws 960×720 and so starts at left 160, top 0.
            float scale = Math.Min((float)preview.Width / original.Width, (float)preview.Height / original.Height);
            float left = (preview.Width - original.Width * scale) / 2, top = (preview.Height - original.Height * scale) / 2;
            using (Pen pen = new Pen(Color.LimeGreen, 2))
            {
                foreach (DeviceDecode item in decodePoints)
                {
                    // In the 1280×720 example, point (100, 50) maps to (310, 75); with 180°
                    // rotation it becomes (539, 429) in image pixels, i.e. (968.5, 643.5) on
                    // screen.
                    PointF ToDisplay(Point p)
                    {
                        return new PointF(left + (rotation.SelectedIndex == 1 ? original.Width - 1 - p.X : p.X) * scale,
                            top + (rotation.SelectedIndex == 1 ? original.Height - 1 - p.Y : p.Y) * scale);
                    }
                    PointF[] displayed = item.Points.Select(ToDisplay).ToArray();
                    e.Graphics.DrawPolygon(pen, displayed);
                }
            }
        }

        private void SaveImage()
        {
            if (original == null) throw new InvalidOperationException(Ui.T("还没有可保存的图像。"));
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "PNG|*.png|JPEG|*.jpg", FileName = "image_" + SerialSession.Now().ToString("yyyyMMdd_HHmmss") + ".png" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Saves the preview image, which includes the selected rotation, in the format
                    // chosen by filter index (2 is JPEG).
                    preview.Image.Save(dialog.FileName, dialog.FilterIndex == 2 ? ImageFormat.Jpeg : ImageFormat.Png);
                    status.Text = Ui.T("图像已保存");
                }
            }
        }

        /// <summary>
        /// Decodes barcodes on the PC with ZXing, trying rotation, inversion and harder search on
        /// the unrotated original.
        /// </summary>
        private void DecodeLocal()
        {
            if (original == null) throw new InvalidOperationException(Ui.T("请先获取图像。"));
            BarcodeReader reader = new BarcodeReader { AutoRotate = true, TryInverted = true };
            reader.Options.TryHarder = true;
            Result[] results = reader.DecodeMultiple(original);
            // DecodeMultiple returns null when nothing is found, and that is logged the same way
            // as an empty result.
            if (results == null || results.Length == 0) { AppendScan(Ui.T("[PC] 未解出条码")); return; }
            foreach (Result r in results) AppendScan("[PC] " + r.BarcodeFormat + "  " + r.Text);
        }

        /// <summary>
        /// Loads an XML parameter file into the fields without sending it to the device.
        /// </summary>
        private void ImportParameters()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Parameters|*.xml" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                CameraParameters loaded = CameraParameters.Load(dialog.FileName);
                // loading suppresses one edit per field; MarkDirty(false) then records a single
                // non-live edit for the whole import.
                loading = true;
                SetValue("min", loaded.MinExposure); SetValue("max", loaded.MaxExposure); SetValue("gain", loaded.Gain); SetValue("led", loaded.LedCurrent); SetValue("target", loaded.TargetBrightness);
                loading = false; foreach (NumericUpDown n in values.Values) n.Enabled = true;
                foreach (TrackBar slider in sliders.Values) slider.Enabled = true;
                MarkDirty(false);
            }
        }

        private void ExportParameters()
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Parameters|*.xml", FileName = "camera-parameters.xml" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) ReadFields().Save(dialog.FileName);
            }
        }

        /// <summary>
        /// The save code encodes the current field values, so it requires acquisition stopped and
        /// at least one device parameter reply.
        /// </summary>
        private void ShowSaveCode()
        {
            if (streaming) throw new InvalidOperationException(Ui.T("请先停止取图。"));
            if (latestParameters == null) throw new InvalidOperationException(Ui.T("请先读取设备参数。"));
            ShowCode(Ui.T("参数保存码"), ReadFields().SaveCode());
        }

        private Bitmap GenerateCode(string text, int size)
        {
            return CodeImages.DataMatrix(text, size);
        }

        /// <summary>
        /// Regenerates the 168 px connection code for the selected mode and disposes the previous
        /// image only after the new one is assigned.
        /// </summary>
        private void UpdateConnectionCode()
        {
            Image oldCode = connectionCode.Image;
            connectionCode.Image = GenerateCode(mode.SelectedIndex == 0 ? "%#*00CDC*#%" : "%#*00TTL*#%", 168);
            connectionCodeCaption.Text = Ui.T("扫码设置连接") + Environment.NewLine + mode.Text;
            connectionCode.AccessibleName = connectionCodeCaption.Text;
            tips.SetToolTip(connectionCode, connectionCodeCaption.Text);
            tips.SetToolTip(saveCode, Ui.T("生成当前图像参数的 DM 保存码"));
            if (oldCode != null) oldCode.Dispose();
        }

        private void ShowConnectionCode()
        {
            ShowCode(mode.Text + Ui.T(" 设置码"), mode.SelectedIndex == 0 ? "%#*00CDC*#%" : "%#*00TTL*#%");
        }

        /// <summary>
        /// Shows a modal dialog with a 600 px code image, its text and a PNG save button; the image
        /// is disposed when the dialog closes.
        /// </summary>
        private void ShowCode(string title, string text)
        {
            using (Form dialog = new Form { Text = title, Size = new Size(440, 500), MinimumSize = new Size(440, 500), StartPosition = FormStartPosition.CenterParent, Font = Font })
            using (Bitmap code = GenerateCode(text, 600))
            {
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
                PictureBox picture = new PictureBox { Image = code, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, BackColor = Color.White, AccessibleName = title };
                TextBox content = new TextBox { Text = text, ReadOnly = true, Multiline = true, Dock = DockStyle.Fill, AccessibleName = Ui.T("设置码内容") };
                Button save = Command(Ui.T("保存 PNG"), delegate
                {
                    using (SaveFileDialog saveDialog = new SaveFileDialog { Filter = "PNG|*.png", FileName = "setting-code.png" })
                    {
                        if (saveDialog.ShowDialog(dialog) == DialogResult.OK) code.Save(saveDialog.FileName, ImageFormat.Png);
                    }
                }, 140);
                layout.Controls.Add(picture, 0, 0); layout.Controls.Add(content, 0, 1); layout.Controls.Add(save, 0, 2);
                dialog.Controls.Add(layout);
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Sends hex or encoded text exactly as typed after a confirmation, refused while any
        /// device command is in progress.
        /// </summary>
        private void SendManual()
        {
            if (deviceSettings.IsSending || versionReader.Waiting || deferredDeviceAction != null) throw new InvalidOperationException(Ui.T("请等待功能指令下发完成。"));
            byte[] bytes = sendFormat.SelectedIndex == 0 ? Protocol.ParseHex(sendText.Text) : DeviceCommands.StrictEncoding(sendEncoding.Text).GetBytes(sendText.Text);
            // Both an empty payload and one over 65535 bytes are rejected before the confirmation
            // is shown.
            if (bytes.Length == 0 || bytes.Length > 65535) throw new ArgumentException(Ui.T("发送长度必须为 1~65535 字节。"));
            if (Ui.ShowMessage(this, Ui.T("发送 ") + bytes.Length + Ui.T(" 字节到 ") + ports.Text + Ui.T("？\n自定义指令可能修改设备设置。"), Ui.T("确认发送"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                session.Send(bytes);
        }

        /// <summary>
        /// Gets the link ready for device setting commands: requires a connection, cancels
        /// parameter traffic and the version query, stops streaming and locks the related controls.
        /// </summary>
        private void PrepareDeviceCommands()
        {
            if (!session.IsOpen) throw new InvalidOperationException(Ui.T("请先连接设备。"));
            liveUpdates.Cancel(); readbackAt = 0; readOutstanding = false; connectionQueryAt = 0;
            versionReader.Cancel();
            if (streaming) { session.Send(Protocol.StopImages()); streaming = false; acquire.Text = Ui.T("开始取图"); acquireMode.Enabled = true; }
            SetDeviceCommandBusy(true);
        }

        /// <summary>
        /// Enables device and parameter controls only when connected, not busy and past the
        /// post-connect query; parameter editing also needs a device reply.
        /// </summary>
        private void SetDeviceCommandBusy(bool busy)
        {
            bool connectedReady = session.IsOpen && !busy && connectionQueryAt == 0;
            readVersion.Enabled = restartDevice.Enabled = query.Enabled = acquire.Enabled = connectedReady;
            apply.Enabled = liveAdjust.Enabled = connectedReady && latestParameters != null;
            foreach (NumericUpDown n in values.Values) n.Enabled = connectedReady && latestParameters != null;
            foreach (TrackBar slider in sliders.Values) slider.Enabled = connectedReady && latestParameters != null;
            if (!busy) deviceSettings.Enabled = true;
        }

        /// <summary>
        /// Sends one command step and logs it; for the firmware version step it first starts the
        /// reply reader with a 4000 ms deadline.
        /// </summary>
        private void SendDeviceStep(byte[] bytes, CommandStep step)
        {
            if (step.Code == "QUREFIRM")
            {
                // Queued raw text and reply packets are discarded so data received before the
                // query is not read as its answer.
                byte[] stale; while (raw.TryDequeue(out stale)) { }
                Packet oldPacket; while (deviceReplies.TryDequeue(out oldPacket)) { }
                versionReader.Begin(); versionLastData = 0; versionDeadline = adjustmentClock.ElapsedMilliseconds + 4000;
                versionInfo.Text = Ui.T("固件版本：等待设备回复…");
            }
            try { session.Send(bytes); }
            catch { if (step.Code == "QUREFIRM") versionReader.Cancel(); throw; }
            AppendScan(Ui.T("[下发] ") + step.Name + " / " + bytes.Length + " B");
        }

        /// <summary>
        /// Builds the version query for the panel's transport, prepares the link and sends it 300
        /// ms later from Tick, after any stop command PrepareDeviceCommands sent.
        /// </summary>
        private void ReadFirmwareVersion()
        {
            if (deviceSettings.IsSending) return;
            CommandStep step = CommandStep.From(DeviceCommands.Find("QUREFIRM"), deviceSettings.Transport);
            byte[] bytes = step.Build();
            PrepareDeviceCommands();
            deviceSettings.Enabled = false;
            deferredDeviceAction = delegate { SendDeviceStep(bytes, step); };
            deviceActionAt = adjustmentClock.ElapsedMilliseconds + 300;
            status.Text = Ui.T("正在读取设备固件版本号");
        }

        /// <summary>
        /// After confirmation, sends the reboot command 300 ms later from Tick and then closes the
        /// port locally, leaving reconnection to the user.
        /// </summary>
        private void RestartDevice()
        {
            if (deviceSettings.IsSending) return;
            if (Ui.ShowMessage(this, Ui.T("重启当前设备？设备将暂时断开，重启后请重新连接。"), Ui.T("重启设备"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            CommandStep step = CommandStep.From(DeviceCommands.Find("DCREBOOT"), deviceSettings.Transport);
            byte[] bytes = step.Build();
            PrepareDeviceCommands(); deviceSettings.Enabled = false;
            deferredDeviceAction = delegate
            {
                SendDeviceStep(bytes, step);
                session.Close(); SetConnected(false); SetDeviceCommandBusy(false);
                versionInfo.Text = Ui.T("已发送重启指令，等待重新连接");
                status.Text = Ui.T("已发送重启指令；设备启动后点击连接。");
            };
            deviceActionAt = adjustmentClock.ElapsedMilliseconds + 300;
        }

        /// <summary>
        /// Runs a due deferred command, routes reply packets, and completes or times out the
        /// version query; called at the start of each tick.
        /// </summary>
        private void ProcessDeviceCommands()
        {
            long now = adjustmentClock.ElapsedMilliseconds;
            if (deferredDeviceAction != null && now >= deviceActionAt)
            {
                // The action is cleared before it runs, so it runs once even if it throws; a
                // failure unlocks the controls and is reported.
                Action action = deferredDeviceAction; deferredDeviceAction = null;
                try { action(); }
                catch (Exception exc) { versionReader.Cancel(); SetDeviceCommandBusy(false); notices.Enqueue(Ui.T("设备指令发送失败：") + exc.Message); }
            }
            Packet packet;
            while (deviceReplies.TryDequeue(out packet))
            {
                // A reply packet may complete the version; type 3 packets are also logged as hex.
                if (versionReader.Waiting && versionReader.FeedPacket(packet)) ShowFirmwareVersion();
                if (packet.Type == 3) AppendScan(Ui.T("[设备设置回复] ") + Protocol.Hex(packet.Payload));
            }
            // Raw-text replies count as complete after 250 ms with no new data, if the reader
            // accepts what it has.
            if (versionReader.Waiting && versionLastData > 0 && now - versionLastData >= 250 && versionReader.TryComplete()) ShowFirmwareVersion();
            if (versionReader.Waiting && now >= versionDeadline)
            {
                versionReader.Cancel();
                versionInfo.Text = Ui.T("固件版本：查询超时，未收到版本回复");
                AppendScan(Ui.T("[版本查询] 超时；请核对发送方式。启用原始数据记录时，可在原始记录文件中查看回复。"));
                // On timeout the controls unlock unless a settings batch is still sending, which
                // unlocks them itself when finished.
                if (!deviceSettings.IsSending) SetDeviceCommandBusy(false);
            }
        }

        /// <summary>
        /// Shows the version in the label, status bar and log, and unlocks controls unless a batch
        /// is still sending.
        /// </summary>
        private void ShowFirmwareVersion()
        {
            versionInfo.Text = Ui.T("固件版本：") + versionReader.Value;
            status.Text = versionInfo.Text; AppendScan(Ui.T("[版本] ") + versionReader.Value);
            if (!deviceSettings.IsSending) SetDeviceCommandBusy(false);
        }

        private void OpenCapture()
        {
            // Opens the current capture folder, or the default one, creating it first so the shell
            // always has a folder to open.
            string folder = captureFolder ?? Path.Combine(root, "captures");
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }

        private void ExportScanLog()
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Text|*.txt", FileName = "scan-results.txt" })
            {
                // Written as UTF-8 with a byte order mark.
                if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllText(dialog.FileName, scanLog.Text, new UTF8Encoding(true));
            }
        }

        /// <summary>
        /// Stops the timer first so no tick touches disposed controls, then closes the port and
        /// releases images and components.
        /// </summary>
        private void HandleClosing(object sender, FormClosingEventArgs args)
        {
            closing = true; timer.Stop();
            portWatcher.Dispose();
            // Errors while disconnecting at shutdown are appended to shutdown-errors.log rather
            // than blocking the close.
            try { Disconnect(); }
            catch (Exception exc) { File.AppendAllText(Path.Combine(root, "shutdown-errors.log"), exc.ToString()); }
            if (original != null) original.Dispose(); if (preview.Image != null) preview.Image.Dispose();
            if (connectionCode.Image != null) connectionCode.Image.Dispose();
            tips.Dispose(); timer.Dispose();
        }

        /// <summary>
        /// Runs a one-second-per-step sequence that captures window screenshots and, with hardware,
        /// connects, streams, exports results and checks editing; step 9 writes a summary file and
        /// closes the form.
        /// </summary>
        public void StartVerification(bool hardware)
        {
            string folder = Path.Combine(root, "verification"); Directory.CreateDirectory(folder);
            // Steps 5 and 6 do nothing, leaving about three seconds of streaming between starting
            // acquisition at step 4 and stopping it at step 7.
            int step = 0; Timer test = new Timer { Interval = 1000 };
            test.Tick += delegate
            {
                try
                {
                    step++;
                    if (step == 1) { Size = new Size(1280, 900); Snapshot(Path.Combine(folder, "desktop-offline.png")); }
                    if (step == 2) { Size = new Size(1100, 760); Snapshot(Path.Combine(folder, "compact-offline.png")); }
                    // Hardware verification needs an automatically selected port; without one the
                    // exception path writes ui-error.txt and closes the form.
                    if (step == 3) { Size = new Size(1280, 900); if (hardware) { if (ports.SelectedItem == null) throw new Exception("No scanner was automatically identified for device verification."); ToggleConnection(); } }
                    if (step == 4 && hardware) ToggleAcquisition();
                    if (step == 7 && hardware)
                    {
                        ToggleAcquisition(); Snapshot(Path.Combine(folder, "desktop-device.png"));
                        if (original != null)
                        {
                            original.Save(Path.Combine(folder, "device-image.png"), ImageFormat.Png);
                            File.WriteAllBytes(Path.Combine(folder, "device-image-original.jpg"), currentImageBytes);
                        }
                        if (latestParameters != null)
                        {
                            CameraParameters exportParameters = ReadFields();
                            exportParameters.Save(Path.Combine(folder, "parameters-export.xml"));
                            using (Bitmap saveCodeImage = GenerateCode(exportParameters.SaveCode(), 600))
                                saveCodeImage.Save(Path.Combine(folder, "parameter-save-code.png"), ImageFormat.Png);
                            // With live adjustment off, changing LED current must not transmit
                            // anything; the transmit byte count is compared before and after the
                            // edit.
                            int oldLed = (int)values["led"].Value; bool oldLive = liveAdjust.Checked;
                            liveAdjust.Checked = false; long txBeforeEdit = session.TxBytes;
                            // 400 is the LED maximum, so it steps down to 399 instead of up.
                            values["led"].Value = oldLed == 400 ? 399 : oldLed + 1;
                            if (session.TxBytes != txBeforeEdit) throw new Exception("Editing a parameter unexpectedly transmitted data.");
                            values["led"].Value = oldLed; liveAdjust.Checked = oldLive; QueryParameters();
                        }
                        rotation.SelectedIndex = 1; Snapshot(Path.Combine(folder, "rotated-device.png")); rotation.SelectedIndex = 0;
                    }
                    if (step == 8 && hardware)
                    {
                        workspaceTabs.SelectedIndex = 2;
                        Snapshot(Path.Combine(folder, "results-device.png"));
                        workspaceTabs.SelectedIndex = 0;
                        Size = new Size(1100, 760); Snapshot(Path.Combine(folder, "compact-device.png"));
                    }
                    if (step == 9)
                    {
                        if (hardware) Disconnect();
                        File.WriteAllText(Path.Combine(folder, hardware ? "device-result.txt" : "offline-result.txt"), "Hardware=" + hardware + "\r\nFrames=" + frameCount + "\r\nParameterReplies=" + parameterReplies + "\r\nWarnings=" + sequenceWarnings + "\r\nRX=" + session.RxBytes + "\r\nTX=" + session.TxBytes + "\r\nPortClosed=" + !session.IsOpen + "\r\nCapture=" + captureFolder + "\r\nMode=" + mode.Text + "\r\nCOM=" + ports.Text + "\r\nAcquireMode=" + acquireMode.Text + "\r\nRotation=" + rotation.Text + "\r\nEncoding=" + encoding.Text + "\r\n", Encoding.UTF8);
                        test.Stop(); test.Dispose(); Close();
                    }
                }
                catch (Exception exc) { File.WriteAllText(Path.Combine(folder, "ui-error.txt"), exc.ToString()); test.Stop(); test.Dispose(); Close(); }
            };
            test.Start();
        }

        /// <summary>
        /// Forces layout and a repaint, then renders the whole window at its current size into a
        /// PNG.
        /// </summary>
        private void Snapshot(string path)
        {
            PerformLayout(); Update();
            using (Bitmap image = new Bitmap(Width, Height))
            {
                DrawToBitmap(image, new Rectangle(Point.Empty, Size)); image.Save(path, ImageFormat.Png);
            }
        }
    }
}
