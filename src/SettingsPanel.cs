/*
 * Lets the user pick device commands from a filterable catalog or type custom text or HEX, collect
 * them in an ordered queue, and then send that queue one step per timer tick. The panel keeps a
 * queue list and a matching status list, and redraws the queue grid from them after each change.
 * Sending starts in BeginSend, which checks the order rule, builds every step's bytes up front and
 * starts the timer. Each tick raises Transmit with one prepared step; Stop ends the run on
 * completion, failure, cancel or disconnect. While a run is active the editing controls are
 * disabled and every queue change is refused.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ImageToolStudio
{
    public sealed class SettingsPanel : UserControl
    {
        private readonly TextBox search = new TextBox();
        private readonly ComboBox category = Choice();
        private readonly ComboBox transport = Choice();
        private readonly ComboBox format = Choice();
        private readonly ComboBox textEncoding = Choice();
        private readonly ComboBox ending = Choice();
        private readonly TextBox customName = new TextBox();
        private readonly TextBox customData = new TextBox();
        private readonly TextBox details = new TextBox();
        private readonly DataGridView catalog = Grid();
        private readonly DataGridView queue = Grid();
        /// <summary>
        /// Queued steps in send order; states holds the status text for the step at the same index,
        /// so every add, remove, swap or clear must change both lists together.
        /// </summary>
        private readonly List<CommandStep> steps = new List<CommandStep>();
        private readonly List<string> states = new List<string>();
        private readonly Label count = new Label();
        private readonly Label progress = new Label();
        /// <summary>
        /// Gap between sends in milliseconds, limited to 50–10000 in steps of 50; the first tick of
        /// a run still waits at least 300 ms.
        /// </summary>
        private readonly NumericUpDown delay = new NumericUpDown
        {
            Minimum = 50, Maximum = 10000, Value = 200, Increment = 50, Width = 75
        };
        /// <summary>
        /// Paces the batch: each Tick sends exactly one prepared step through SendNext.
        /// </summary>
        private readonly Timer sender = new Timer();
        /// <summary>
        /// Controls that BeginSend disables and Stop enables again, so the queue and the
        /// custom-entry inputs cannot change while a batch is sending.
        /// </summary>
        private readonly List<Control> editing = new List<Control>();

        private Button send, cancel;
        /// <summary>
        /// Bytes for every step, built once when sending starts and indexed like steps; Stop sets
        /// it back to null.
        /// </summary>
        private List<byte[]> prepared;
        /// <summary>
        /// Index of the next step to send in the current batch; it also serves as the count of
        /// steps already sent.
        /// </summary>
        private int next;
        private bool connected;

        public event Action<byte[], CommandStep> Transmit;
        public event Action BatchStarting, BatchFinished;
        public event Action<string> Message;
        public bool IsSending { get; private set; }
        public int StepCount { get { return steps.Count; } }
        /// <summary>
        /// Transport that AddSelected stamps on catalog steps: the second dropdown entry gives
        /// "ImageTool", anything else gives "Raw". Custom steps ignore this choice and are always
        /// Raw.
        /// </summary>
        public string Transport { get { return transport.SelectedIndex == 1 ? "ImageTool" : "Raw"; } }

        public bool Connected
        {
            get { return connected; }
            // On a disconnect during a batch, the batch stops and unsent steps stay queued with
            // their pending status; the button states are refreshed on every set.
            set { connected = value; if (!value && IsSending) Stop(Ui.T("连接已断开，未发送项已保留。"), false); UpdateButtons(); }
        }

        /// <summary>
        /// Build runs before Filter, so the catalog grid already has its columns when the first
        /// rows are added. The timer's tick is wired last.
        /// </summary>
        public SettingsPanel()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            Padding = new Padding(8);
            Build();
            Filter();
            sender.Tick += delegate { SendNext(); };
        }

        /// <summary>
        /// Shared dropdown style; DropDownList lets the user pick only listed items, so
        /// SelectedIndex checks elsewhere always match a known entry.
        /// </summary>
        private static ComboBox Choice()
        {
            return new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 120,
                Margin = new Padding(4)
            };
        }

        /// <summary>
        /// Read-only, single-row-select grid used for both the catalog and the queue, so CurrentRow
        /// always names the one step an action applies to.
        /// </summary>
        private static DataGridView Grid()
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                RowTemplate = { Height = 27 }
            };
        }

        private static Label Caption(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(4, 8, 4, 2) };
        }

        private static FlowLayoutPanel Bar()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = false,
                AutoScroll = false,
                Padding = new Padding(0, 3, 0, 0)
            };
        }

        /// <summary>
        /// Creates a flat button sized to its label (measured text width plus 24 px) that runs its
        /// action through Safe. When edit is true, the button joins the list that is disabled
        /// during sending.
        /// </summary>
        private Button Button(string label, Action action, bool edit)
        {
            Button b = new Button
            {
                Text = label,
                AccessibleName = label,
                Width = TextRenderer.MeasureText(label, Font).Width + 24,
                Height = 28,
                Margin = new Padding(3, 1, 3, 1),
                FlatStyle = FlatStyle.Flat
            };
            b.Click += delegate { Safe(action); };
            if (edit) editing.Add(b);
            return b;
        }

        /// <summary>
        /// Error boundary for UI actions: an exception from an action, such as the 2000-step limit
        /// or the order rule in BeginSend, is written to the progress label and shown in a message
        /// box instead of escaping the event handler.
        /// </summary>
        private void Safe(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                progress.Text = ex.Message;
                Ui.ShowMessage(this, ex.Message, Ui.T("设置指令"), MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Builds the four-row layout: transport bar, catalog and queue side by side, custom entry
        /// beside the details box, and the send bar with the progress label. The last step is
        /// UpdateButtons, so the initial enabled states match an empty, disconnected panel.
        /// </summary>
        private void Build()
        {
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 190));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            Controls.Add(layout);
            // Shrinks the custom/details row when the panel is short. It clamps height minus 310
            // to the range 120–190: a height of 450 gives 140, 400 gives 120 and 600 gives 190.
            // The height is only assigned when it changes, which avoids a needless relayout.
            layout.SizeChanged += delegate
            {
                float desired = Math.Max(120,
                    Math.Min(190, layout.ClientSize.Height - 310));
                if (layout.RowStyles[2].Height != desired)
                    layout.RowStyles[2].Height = desired;
            };

            FlowLayoutPanel sendingBar = Bar();
            sendingBar.Controls.Add(Caption(Ui.T("发送方式")));
            transport.Items.AddRange(new object[] { Ui.T("直接发送文本 / HEX"), Ui.T("ImageTool 外层封包") });
            transport.Width = 175;
            transport.SelectedIndex = 0;
            transport.AccessibleName = Ui.T("添加指令时的发送方式");
            sendingBar.Controls.Add(transport);
            // Hint text: choosing a command only adds it to the list; nothing is sent until the
            // send button is clicked.
            sendingBar.Controls.Add(Caption(Ui.T("选择功能只加入列表，点击“一键下发”才发送。")));
            layout.Controls.Add(sendingBar, 0, 0);
            editing.Add(transport);

            TableLayoutPanel center = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };
            center.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            center.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
            layout.Controls.Add(center, 0, 1);

            TableLayoutPanel catalogPane = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(0, 0, 8, 0)
            };
            catalogPane.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            catalogPane.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            catalogPane.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
            center.Controls.Add(catalogPane, 0, 0);

            FlowLayoutPanel filter = Bar();
            filter.Controls.Add(Caption(Ui.T("搜索")));
            search.Width = 180;
            search.AccessibleName = Ui.T("搜索设置名称或指令");
            category.Items.AddRange(new object[] { Ui.T("全部"), Ui.T("功能"), Ui.T("接口"), Ui.T("码制"), Ui.T("提示音"), Ui.T("控制"), Ui.T("数据码") });
            category.SelectedIndex = 0;
            category.Width = 100;
            category.AccessibleName = Ui.T("指令分类");
            filter.Controls.AddRange(new Control[] { search, category });
            catalogPane.Controls.Add(filter, 0, 0);
            search.TextChanged += delegate { Filter(); };
            category.SelectedIndexChanged += delegate { Filter(); };

            catalog.Columns.Add("name", Ui.T("功能名称"));
            catalog.Columns[0].FillWeight = 60;
            catalog.Columns.Add("code", Ui.T("文本指令"));
            catalog.Columns[1].FillWeight = 28;
            catalog.Columns.Add("group", Ui.T("类别"));
            catalog.Columns[2].FillWeight = 12;
            catalog.AccessibleName = Ui.T("功能指令库");
            if (Ui.IsEnglish) catalog.Columns[2].MinimumWidth = 78;
            // A double-click on a data row, or Enter in the grid, adds the current catalog entry.
            // Clicks on the header row (RowIndex -1) are ignored, and SuppressKeyPress keeps Enter
            // from also moving the grid to the next row.
            catalog.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            { if (e.RowIndex >= 0) Safe(AddSelected); };
            catalog.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Safe(AddSelected); }
            };
            catalog.SelectionChanged += delegate { ShowCatalogDetails(); };
            catalogPane.Controls.Add(catalog, 0, 1);

            FlowLayoutPanel addBar = Bar();
            addBar.Controls.Add(Button(Ui.T("添加所选功能 →"), AddSelected, true));
            count.AutoSize = true;
            count.Margin = new Padding(10, 8, 2, 0);
            addBar.Controls.Add(count);
            catalogPane.Controls.Add(addBar, 0, 2);

            TableLayoutPanel queuePane = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3
            };
            queuePane.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            queuePane.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            queuePane.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
            center.Controls.Add(queuePane, 1, 0);

            FlowLayoutPanel queueActions = Bar();
            queueActions.Controls.Add(Caption(Ui.T("待下发设置")));
            queueActions.Controls.Add(Button(Ui.T("导入方案"), Import, true));
            queueActions.Controls.Add(Button(Ui.T("保存方案"), Export, true));
            queueActions.Controls.Add(Button(Ui.T("生成组合码"), GenerateCode, true));
            queuePane.Controls.Add(queueActions, 0, 0);

            queue.Columns.Add("order", Ui.T("序号"));
            queue.Columns[0].FillWeight = 10;
            queue.Columns.Add("name", Ui.T("设置项"));
            queue.Columns[1].FillWeight = 38;
            queue.Columns.Add("data", Ui.T("文本 / HEX"));
            queue.Columns[2].FillWeight = 32;
            queue.Columns.Add("state", Ui.T("状态"));
            queue.Columns[3].FillWeight = 20;
            queue.AccessibleName = Ui.T("待下发设置列表");
            queue.SelectionChanged += delegate { ShowQueueDetails(); };
            queuePane.Controls.Add(queue, 0, 1);

            FlowLayoutPanel queueOps = Bar();
            queueOps.Controls.Add(Button(Ui.T("上移"), delegate { MoveStep(-1); }, true));
            queueOps.Controls.Add(Button(Ui.T("下移"), delegate { MoveStep(1); }, true));
            queueOps.Controls.Add(Button(Ui.T("删除"), Remove, true));
            // Clear empties both lists together, and index -1 leaves no row selected.
            queueOps.Controls.Add(Button(Ui.T("清空"), delegate { steps.Clear(); states.Clear(); RefreshQueue(-1); }, true));
            queuePane.Controls.Add(queueOps, 0, 2);

            TableLayoutPanel lower = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0, 5, 0, 0)
            };
            lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
            lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            layout.Controls.Add(lower, 0, 2);

            TableLayoutPanel custom = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(0, 0, 8, 0)
            };
            custom.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            custom.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            lower.Controls.Add(custom, 0, 0);

            FlowLayoutPanel customTop = Bar();
            customTop.Controls.Add(Caption(Ui.T("自定义")));
            customName.Width = 90;
            customName.Text = Ui.T("手动指令");
            customName.AccessibleName = Ui.T("自定义指令名称");
            format.Items.AddRange(new object[] { Ui.T("文本"), "HEX" });
            format.SelectedIndex = 0;
            format.Width = 62;
            format.AccessibleName = Ui.T("自定义指令格式");
            textEncoding.Items.AddRange(new object[] { "ASCII", "UTF-8", "GB18030" });
            textEncoding.SelectedIndex = 0;
            textEncoding.Width = 85;
            textEncoding.AccessibleName = Ui.T("自定义文本编码");
            // Index 0 (no terminator) is stored as "None"; the other entries store their label
            // text CR, LF or CRLF.
            ending.Items.AddRange(new object[] { Ui.T("无结束符"), "CR", "LF", "CRLF" });
            ending.SelectedIndex = 0;
            ending.Width = 95;
            ending.AccessibleName = Ui.T("指令结束符");
            customTop.Controls.AddRange(new Control[] { customName, format, textEncoding, ending });
            custom.Controls.Add(customTop, 0, 0);

            TableLayoutPanel customBody = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };
            customBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            customBody.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            customData.Multiline = true;
            customData.Dock = DockStyle.Fill;
            customData.ScrollBars = ScrollBars.Both;
            customData.WordWrap = false;
            customData.Font = new Font("Consolas", 11);
            customData.AccessibleName = Ui.T("自定义指令内容");
            customBody.Controls.Add(customData, 0, 0);
            customBody.Controls.Add(Button(Ui.T("加入列表"), AddCustom, true), 1, 0);
            custom.Controls.Add(customBody, 0, 1);
            // delay is listed here so the interval cannot change during a run; SendNext reads it
            // again after every send.
            editing.AddRange(new Control[] { customName, format, textEncoding, ending, customData, delay });

            details.Multiline = true;
            details.ReadOnly = true;
            details.Dock = DockStyle.Fill;
            details.ScrollBars = ScrollBars.Both;
            details.WordWrap = true;
            details.BackColor = Color.FromArgb(246, 248, 248);
            details.AccessibleName = Ui.T("指令说明与实际发送HEX");
            lower.Controls.Add(details, 1, 0);
            details.Font = new Font("Consolas", 10);

            TableLayoutPanel bottom = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 1,
                ColumnCount = 2
            };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.Controls.Add(bottom, 0, 3);

            FlowLayoutPanel sendBar = Bar();
            sendBar.Controls.Add(Caption(Ui.T("间隔 ms")));
            delay.Margin = new Padding(4, 6, 4, 3);
            delay.AccessibleName = Ui.T("逐条发送间隔毫秒");
            sendBar.Controls.Add(delay);
            send = Button(Ui.T("一键下发"), BeginSend, false);
            send.BackColor = Color.FromArgb(0, 112, 89);
            send.ForeColor = Color.White;
            // Stopping only halts further sends. Steps already sent are not undone, and the unsent
            // ones stay in the list.
            cancel = Button(Ui.T("停止下发"), delegate
            {
                Stop(Ui.T("已停止；已发送项不会撤销，未发送项仍在列表。"), false);
            }, false);
            sendBar.Controls.AddRange(new Control[] { send, cancel });
            sendBar.AutoSize = true;
            bottom.Controls.Add(sendBar, 0, 0);

            progress.Text = Ui.T("尚未下发");
            progress.Dock = DockStyle.Fill;
            progress.TextAlign = ContentAlignment.MiddleLeft;
            progress.AutoEllipsis = true;
            progress.AccessibleName = Ui.T("指令下发进度");
            bottom.Controls.Add(progress, 1, 0);
            UpdateButtons();
        }

        /// <summary>
        /// Rebuilds the catalog rows from DeviceCommands.All. An entry matches when the category is
        /// "all" (index 0) or equals its CategoryName, and when the trimmed search term is empty or
        /// appears, ignoring case, in the name, the text code or SourceHex. It returns early if the
        /// columns don't exist yet, because adding rows by values needs them.
        /// </summary>
        private void Filter()
        {
            if (catalog.Columns.Count == 0) return;
            string term = search.Text.Trim();
            catalog.Rows.Clear();
            foreach (DeviceCommand item in DeviceCommands.All.Where(delegate(DeviceCommand c)
            {
                return (category.SelectedIndex == 0 || c.CategoryName == category.Text) &&
                    (term.Length == 0 || c.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        c.Code.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        c.SourceHex.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
            }))
            {
                // Entries with a note get " *" after the name, and the note itself goes in the
                // tooltip. Each row's Tag holds the DeviceCommand that AddSelected and the details
                // view read back.
                int row = catalog.Rows.Add(
                    item.Name + (string.IsNullOrEmpty(item.Note) ? "" : " *"), item.Code, item.CategoryName);
                catalog.Rows[row].Tag = item;
                catalog.Rows[row].Cells[0].ToolTipText = item.Note;
            }
            count.Text = catalog.Rows.Count + Ui.T(" 条可选");
        }

        private void AddSelected()
        {
            // Does nothing during a batch or when no catalog row is current, so a double-click or
            // Enter can never queue an empty step.
            if (IsSending || catalog.CurrentRow == null) return;
            AddStep(CommandStep.From((DeviceCommand)catalog.CurrentRow.Tag, Transport));
        }

        private void AddCustom()
        {
            if (IsSending) return;
            // Name is trimmed, but Data keeps the text exactly as typed, so the way the step's
            // Build handles spacing in the content applies unchanged.
            CommandStep step = new CommandStep
            {
                Name = customName.Text.Trim(),
                Data = customData.Text,
                Format = format.SelectedIndex == 1 ? "HEX" : "Text",
                EncodingName = textEncoding.Text,
                Ending = ending.SelectedIndex == 0 ? "None" : ending.Text,
                Transport = "Raw"
            };
            step.Build();
            AddStep(step);
        }

        /// <summary>
        /// Public entry for queueing one step; it refuses during sending and past 2000 steps by
        /// throwing. Build runs before the step is stored, so any exception it raises leaves both
        /// lists unchanged. The new row is selected and scrolled into view.
        /// </summary>
        public void AddStep(CommandStep step)
        {
            if (IsSending) throw new InvalidOperationException(Ui.T("下发期间不能修改列表。"));
            if (steps.Count >= 2000) throw new InvalidOperationException(Ui.T("每个方案最多 2000 条指令。"));
            step.Build();
            steps.Add(step);
            states.Add(Ui.T("待发送"));
            RefreshQueue(steps.Count - 1);
            progress.Text = Ui.T("已准备 ") + steps.Count + Ui.T(" 项，尚未下发");
        }

        /// <summary>
        /// Redraws the whole queue grid from steps and states, with a 1-based order number. It then
        /// selects and scrolls to index when that index is in range; -1 or an out-of-range index
        /// leaves the grid's default selection. Details are cleared once the queue is empty.
        /// </summary>
        private void RefreshQueue(int index)
        {
            queue.Rows.Clear();
            for (int i = 0; i < steps.Count; i++)
                queue.Rows.Add(i + 1, steps[i].Name, steps[i].Data, states[i]);
            if (index >= 0 && index < queue.Rows.Count)
            {
                queue.CurrentCell = queue.Rows[index].Cells[0];
                queue.FirstDisplayedScrollingRowIndex = index;
            }
            ShowQueueDetails();
            UpdateButtons();
            if (steps.Count == 0) details.Clear();
        }

        /// <summary>
        /// Swaps the current step with its neighbour above (-1) or below (+1), along with its
        /// status, and the selection follows the moved step. For example, index 2 with -1 swaps
        /// positions 2 and 1 and selects 1. A move past either end does nothing.
        /// </summary>
        private void MoveStep(int direction)
        {
            if (IsSending || queue.CurrentRow == null) return;
            int index = queue.CurrentRow.Index;
            int other = index + direction;
            if (other < 0 || other >= steps.Count) return;
            CommandStep item = steps[index];
            steps[index] = steps[other];
            steps[other] = item;
            string state = states[index];
            states[index] = states[other];
            states[other] = state;
            RefreshQueue(other);
        }

        /// <summary>
        /// After removal, the selection falls on the step that moved into the gap, or on the new
        /// last step. Removing index 2 of 3 selects 1; removing the only step passes -1, so nothing
        /// is selected.
        /// </summary>
        private void Remove()
        {
            if (IsSending || queue.CurrentRow == null) return;
            int index = queue.CurrentRow.Index;
            steps.RemoveAt(index);
            states.RemoveAt(index);
            RefreshQueue(Math.Min(index, steps.Count - 1));
        }

        /// <summary>
        /// The HEX line here is the ASCII encoding of the catalog code text only. The bytes
        /// actually sent, shown by ShowQueueDetails, come from the step's Build and reflect its
        /// transport and ending. A positive SourceRow prints that row number; negative and zero
        /// values pick two other fixed source labels.
        /// </summary>
        private void ShowCatalogDetails()
        {
            if (catalog.CurrentRow == null) return;
            DeviceCommand c = (DeviceCommand)catalog.CurrentRow.Tag;
            if (c == null) return;
            details.Text = c.Name + "  [" + c.CategoryName + Ui.T("]\r\n文本：") + c.Code +
                Ui.T("\r\nHEX：") + Protocol.Hex(Encoding.ASCII.GetBytes(c.Code)) +
                (c.SourceRow > 0 ? Ui.T("\r\n来源：指令集2508，行 ") + c.SourceRow : c.SourceRow < 0 ? Ui.T("\r\n来源：鑫龙条码组合工具") : Ui.T("\r\n来源：原厂 ScanKit 的功能指令")) +
                (string.IsNullOrEmpty(c.Note) ? "" : "\r\n" + c.Note);
        }

        /// <summary>
        /// The index guard covers a grid row that is briefly out of step with the list during a
        /// redraw. The details show the transport, format, encoding, ending and the exact bytes
        /// Build produces. A Disruptive step gets a warning that it may restart the device, reset
        /// settings or change the connection.
        /// </summary>
        private void ShowQueueDetails()
        {
            if (queue.CurrentRow == null || queue.CurrentRow.Index >= steps.Count) return;
            CommandStep s = steps[queue.CurrentRow.Index];
            byte[] bytes = s.Build();
            details.Text = s.Name + "\r\n" +
                (s.Transport == "Raw" ? Ui.T("直接发送") : Ui.T("ImageTool 外层封包")) + " / " +
                s.Format + " / " + s.EncodingName + Ui.T(" / 结束符 ") + s.Ending +
                Ui.T("\r\n实际发送 ") + bytes.Length + Ui.T(" 字节：\r\n") + Protocol.Hex(bytes) +
                (s.Disruptive ? Ui.T("\r\n此项可能重启设备、重置设置或改变通信连接。") : "");
        }

        /// <summary>
        /// Steps is a new list, so later queue edits don't change a plan already taken; the step
        /// objects themselves are shared, not copied.
        /// </summary>
        public CommandPlan GetPlan()
        {
            return new CommandPlan
            {
                DelayMilliseconds = (int)delay.Value,
                Steps = steps.ToList()
            };
        }

        /// <summary>
        /// Replaces the whole queue from a plan. Validate runs before any list is touched, every
        /// imported step starts as pending, and the last step is selected.
        /// </summary>
        public void SetPlan(CommandPlan plan)
        {
            if (IsSending) throw new InvalidOperationException(Ui.T("下发期间不能导入方案。"));
            plan.Validate();
            steps.Clear();
            steps.AddRange(plan.Steps);
            states.Clear();
            states.AddRange(steps.Select(delegate(CommandStep s) { return Ui.T("待发送"); }));
            // NumericUpDown throws when given a value outside 50–10000.
            delay.Value = plan.DelayMilliseconds;
            RefreshQueue(steps.Count - 1);
            progress.Text = Ui.T("已导入 ") + steps.Count + Ui.T(" 项，尚未下发");
        }

        private void Import()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = Ui.T("设置方案 XML|*.xml") })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    SetPlan(CommandPlan.Load(dialog.FileName));
        }

        private void Export()
        {
            using (SaveFileDialog dialog = new SaveFileDialog
            { Filter = Ui.T("设置方案 XML|*.xml"), FileName = "device-settings.xml" })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    GetPlan().Save(dialog.FileName);
        }

        /// <summary>
        /// Builds one combined content string from the queued steps and shows it as a 580-px Data
        /// Matrix image with the text underneath. The bitmap is disposed when the modal dialog
        /// closes, so the copy and PNG buttons use it only while the dialog is open. These buttons
        /// are created with edit=false, so they are not added to the panel's editing list.
        /// </summary>
        private void GenerateCode()
        {
            string content = DeviceCommands.Combination(steps);
            using (Form dialog = new Form
            {
                Text = Ui.T("组合设置码"),
                Size = new Size(660, 740),
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false
            })
            using (Bitmap code = CodeImages.DataMatrix(content, 580))
            {
                TableLayoutPanel layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 3
                };
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 75));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
                layout.Controls.Add(new PictureBox
                {
                    Dock = DockStyle.Fill,
                    Image = code,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    AccessibleName = Ui.T("组合设置 Data Matrix")
                }, 0, 0);
                layout.Controls.Add(new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    Text = content,
                    ScrollBars = ScrollBars.Vertical,
                    AccessibleName = Ui.T("组合设置码文本")
                }, 0, 1);
                FlowLayoutPanel bar = Bar();
                bar.Controls.Add(Button(Ui.T("复制内容"), delegate
                { Clipboard.SetText(content); }, false));
                bar.Controls.Add(Button(Ui.T("保存 PNG"), delegate
                {
                    using (SaveFileDialog save = new SaveFileDialog
                    { Filter = "PNG|*.png", FileName = "combined-settings.png" })
                        if (save.ShowDialog(dialog) == DialogResult.OK)
                            code.Save(save.FileName, System.Drawing.Imaging.ImageFormat.Png);
                }, false));
                layout.Controls.Add(bar, 0, 2);
                dialog.Controls.Add(layout);
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Starts a batch. It needs a connection, an idle panel and at least one step. Any step
        /// except the last whose catalog command changes the connection or is DCREBOOT throws
        /// (reported through Safe), because later steps could then never be sent.
        /// </summary>
        private void BeginSend()
        {
            if (!Connected || IsSending || steps.Count == 0) return;
            for (int i = 0; i < steps.Count - 1; i++)
            {
                DeviceCommand command = DeviceCommands.Find(steps[i].Code);
                if (command != null && (command.ChangesConnection ||
                    command.Code == "DCREBOOT"))
                    throw new InvalidOperationException(Ui.T("请将改变通信连接或重启设备的指令放在列表最后，以免后续指令无法发送。"));
            }
            // Every step's bytes are built before anything is sent, so a build error aborts the
            // whole batch with nothing transmitted, and the bytes stay fixed for the run.
            prepared = steps.Select(delegate(CommandStep s) { return s.Build(); }).ToList();
            // If any step is Disruptive, the user must confirm with OK; cancelling returns before
            // BatchStarting, so no batch starts.
            bool critical = steps.Any(delegate(CommandStep s) { return s.Disruptive; });
            if (critical && Ui.ShowMessage(this,
                Ui.T("方案包含改变通信、恢复设置或重启的指令。请核对顺序和实际发送 HEX。继续下发？"), Ui.T("下发设备设置"),
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                return;
            if (BatchStarting != null) BatchStarting();
            // All statuses reset to pending, so a repeated run doesn't show the previous run's
            // sent or failed marks.
            for (int i = 0; i < states.Count; i++) states[i] = Ui.T("待发送");
            next = 0;
            IsSending = true;
            UpdateButtons();
            // The first tick waits at least 300 ms; SendNext then switches to the configured gap.
            // With a delay of 200, sends happen at about 300, 500, 700 ms and so on.
            sender.Interval = Math.Max(300, (int)delay.Value);
            sender.Start();
        }

        /// <summary>
        /// Sends one step per tick, in list order. It stops on a lost connection, and it raises an
        /// error if no Transmit handler is attached. Marking a step as sent only means it was
        /// handed to Transmit; whether the device applied it shows in the replies.
        /// </summary>
        private void SendNext()
        {
            if (!IsSending) return;
            if (!Connected)
            {
                Stop(Ui.T("连接已断开；剩余指令未发送。"), false);
                return;
            }
            try
            {
                if (Transmit == null) throw new InvalidOperationException(Ui.T("没有可用的设备连接。"));
                Transmit(prepared[next], steps[next]);
                states[next] = Ui.T("已发送");
                queue.Rows[next].Cells[3].Value = states[next];
                sender.Interval = (int)delay.Value;
                next++;
                progress.Text = Ui.T("已发送 ") + next + " / " + steps.Count + Ui.T("（设备生效结果见回复）");
                // After the last prepared step, the batch ends as complete; the message says the
                // result on the device was not checked automatically.
                if (next >= prepared.Count)
                    Stop(Ui.T("已发送 ") + next + " / " + steps.Count + Ui.T("，未自动验证设备生效。"), true);
            }
            catch (Exception ex)
            {
                // The failed step is marked and the batch stops; steps after it keep their pending
                // status.
                states[next] = Ui.T("发送失败");
                queue.Rows[next].Cells[3].Value = states[next];
                Stop(Ui.T("第 ") + (next + 1) + Ui.T(" 项发送失败：") + ex.Message, false);
            }
        }

        /// <summary>
        /// Public so the owner can end a batch. active is read before IsSending is cleared, so
        /// BatchFinished fires only when a batch was actually running, while Message fires on every
        /// call. Stopping the timer first prevents another tick after this point.
        /// </summary>
        public void Stop(string message, bool complete)
        {
            bool active = IsSending;
            sender.Stop();
            IsSending = false;
            prepared = null;
            progress.Text = message;
            UpdateButtons();
            if (Message != null) Message(message);
            if (active && BatchFinished != null) BatchFinished();
        }

        private void UpdateButtons()
        {
            // Returns until the send and stop buttons exist. Send needs a connection, a non-empty
            // queue and an idle panel; stop is enabled only while sending.
            if (send == null) return;
            send.Enabled = Connected && steps.Count > 0 && !IsSending;
            cancel.Enabled = IsSending;
            foreach (Control control in editing) control.Enabled = !IsSending;
        }

        /// <summary>
        /// The timer is a field, not in Controls, so it is not disposed along with the child
        /// controls and has to be disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) sender.Dispose();
            base.Dispose(disposing);
        }
    }
}
