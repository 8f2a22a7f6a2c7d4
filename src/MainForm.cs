/*
 * Runs a Modbus RTU master over one serial port and shows its results in a Windows Forms window.
 * The UI thread only checks input and puts CommCmd objects on cmdQueue under queueLock. One
 * background thread, started by Connect, drains that queue, runs the periodic poll, and does every
 * read or write while holding spLock, so request and reply frames from different callers never
 * interleave. Results go into shared fields (currentValues, auxValues, bits02, relayOn) and reach
 * the grids, relay buttons and log through BeginInvoke. The internal CalibRead, CalibWriteReg and
 * WriteCoil methods serve other forms synchronously under the same lock. ModbusCore builds and
 * parses frames, and RangeConfig scales channel values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace WelvoNex
{
    /// <summary>Modbus RTU 串口通讯调试工具主窗体。</summary>
    internal class MainForm : Form
    {
        const string BRAND = "北京昆仑志成";
        const string APP_TITLE = "专用气象板调试工具";
        const string VERSION = "V1.0";

        /// <summary>
        /// ReceiveFrame sorts replies by these codes: 1–4 carry a byte count, while 5, 6, 15 and 16
        /// come back as fixed eight-byte echoes.
        /// </summary>
        const int FC_READ_COILS = 1;
        const int FC_READ_DISCRETE = 2;
        const int FC_READ_HOLDING = 3;
        const int FC_READ_INPUT = 4;
        const int FC_WRITE_COIL = 5;
        const int FC_WRITE_REG = 6;
        const int FC_WRITE_MULTI_COILS = 15;
        const int FC_WRITE_MULTI_REGS = 16;

        /// <summary>
        /// AppendLog uses this palette by role: C_BRAND for TX lines, C_GREEN for RX lines, C_RED
        /// for errors and C_TEAL for successes. The same colours style the header and buttons.
        /// </summary>
        static readonly Color C_BRAND = Color.FromArgb(16, 102, 58);
        static readonly Color C_GREEN = Color.FromArgb(62, 132, 66);
        static readonly Color C_RED = Color.FromArgb(198, 40, 40);
        static readonly Color C_TEAL = Color.FromArgb(0, 110, 60);

        // ---------- 控件 ----------
        ComboBox cmbPort, cmbBaud, cmbData, cmbParity, cmbStop, cmbFc, cmbFmt, cmbWfc;
        /// <summary>
        /// TryReadParams, WriteValues, CalibRead, CalibWriteReg and WriteCoil read these text boxes
        /// when they run, so edits take effect on the next command.
        /// </summary>
        TextBox entSlave, entAddr, entQty, entInterval, entWAddr, entWVal;
        Button btnConnect, btnRead, btnPoll, btnWrite;
        Label statusLbl;
        DataGridView grid;
        Button btnRelay1, btnRelay2, btnRelay3, btnRelay4;
        DataGridView grid02;
        RichTextBox logBox;

        // ---------- 串口 / 线程 ----------
        SerialPort sp;
        /// <summary>
        /// running is set by Connect and cleared by Disconnect or form closing. It is volatile
        /// because the UI thread writes it and CommLoop tests it on every pass.
        /// </summary>
        Thread commThread;
        volatile bool running = false;
        /// <summary>
        /// Only HandleCmd on the comm thread sets pollOn, and Disconnect clears it. TogglePoll
        /// reads it to choose whether the click sends a start or a stop command.
        /// </summary>
        volatile bool pollOn = false;
        /// <summary>
        /// Every transaction on sp takes this lock. That covers the comm thread's DoRead,
        /// DoReadAux, ReadBitBlock and DoWrite, and the synchronous callers CalibRead,
        /// CalibWriteReg and WriteCoil.
        /// </summary>
        readonly object spLock = new object();
        /// <summary>
        /// The UI thread is the producer through Enqueue and CommLoop is the only consumer. Both
        /// sides touch the queue only inside queueLock.
        /// </summary>
        readonly Queue<CommCmd> cmdQueue = new Queue<CommCmd>();
        readonly object queueLock = new object();

        /// <summary>
        /// This holds the last successful main read. DoRead swaps in the list returned by
        /// ParseResponse instead of editing it in place. currentIsCoil selects the bit-style
        /// rendering in UpdateGrid, and currentStart offsets the address column.
        /// </summary>
        List<int> currentValues = new List<int>();
        bool currentIsCoil = false;
        int currentStart = 0;

        // 寄存器地址-通道名称映射
        static readonly string[] ChanNames = {
            "Iin_CH0", "Iin_CH1", "Iin_CH2", "Iin_CH3", "Iin_CH4", "Iin_CH5",
            "4线PT100", "电源电压", "温度", "湿度", "照度高", "照度低",
            "大气压力", "co2", "翻斗雨量", "风速", "风速2分钟平均",
            "风速10分钟平均", "温度2分钟平均", "温度10分钟平均"
        };

        /// <summary>
        /// An address outside the 20-entry table, negative or 20 and above, yields an empty name,
        /// so such rows show a blank channel cell.
        /// </summary>
        static string ChanName(int addr) => (addr >= 0 && addr < ChanNames.Length) ? ChanNames[addr] : "";

        // ---------- 03 功能码：读取 17 个寄存器（地址 0~16）----------
        const int AUX_START = 0;
        /// <summary>
        /// AuxChanNames has exactly 17 entries, one for each register at addresses AUX_START to
        /// AUX_START+16 read by DoReadAux.
        /// </summary>
        const int AUX_QTY = 17;
        static readonly string[] AuxChanNames = {
            "参数锁", "usb端口地址1", "usb端口波特率1", "usb端口校验核1",
            "串口2地址", "串口2波特率", "串口2校验核",
            "串口3地址", "串口3波特率", "串口3校验核",
            "串口4地址", "串口4波特率", "串口4校验核",
            "照度系数", "配置字", "硬件版本号", "软件版本号"
        };
        /// <summary>
        /// As with ChanName, an address outside the table gives an empty name.
        /// </summary>
        static string AuxName(int addr) => (addr >= 0 && addr < AuxChanNames.Length) ? AuxChanNames[addr] : "";

        // 右侧 03 读取块
        DataGridView gridAux;
        /// <summary>
        /// DoReadAux writes these on the comm thread and UpdateGridAux reads them on the UI thread.
        /// auxOn follows the 03 checkbox, which starts unchecked, and is tested before each
        /// auxiliary read.
        /// </summary>
        List<int> auxValues = new List<int>();
        int auxStart = 0;
        bool auxOn = false;

        // ---------- 01 / 02 读取 ----------
        const int BIT_QTY = 4;
        /// <summary>
        /// bits02 is one list that ReadBitBlock clears and refills. relayOn mirrors coils 0–3 and
        /// is changed both by the read-back in DoReadBits and by a successful ToggleRelay. bitsOn
        /// starts true to match the checkbox, which starts checked.
        /// </summary>
        List<int> bits02 = new List<int>();
        bool[] relayOn = new bool[BIT_QTY];
        bool bitsOn = true;

        /// <summary>
        /// BuildUi must run before RefreshPorts because it creates cmbPort. RangeConfig.Load runs
        /// before any read can reach UpdateGrid, which formats values through RangeConfig.
        /// </summary>
        public MainForm()
        {
            // The 96 DPI baseline lets WinForms rescale the fixed pixel layout on high-DPI
            // screens.
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            BuildUi();
            RangeConfig.Load();
            RefreshPorts();
            FormClosing += (s, e) =>
            {
                // Clearing running makes CommLoop exit at its next check. The port is then closed
                // so the process can release it.
                running = false;
                if (sp != null && sp.IsOpen) sp.Close();
            };
        }

        /// <summary>
        /// Lets other forms redraw the main grid from the stored values without a new read.
        /// </summary>
        internal void RefreshMainValues() => UpdateGrid();

        // ==================== 界面构建 ====================
        void BuildUi()
        {
            Text = BRAND + " · " + APP_TITLE + " " + VERSION;
            ClientSize = new Size(1193, 770);
            // 自适应屏幕分辨率：若工作区小于预设尺寸则缩小
            var wa = Screen.PrimaryScreen.WorkingArea;
            float dpi = CreateGraphics().DpiX / 96f;
            int useW = Math.Min(1193, (int)(wa.Width / dpi));
            int useH = Math.Min(770, (int)(wa.Height / dpi));
            ClientSize = new Size(useW, useH);
            // The minimum is capped by the chosen size so MinimumSize never exceeds the starting
            // client size on small screens.
            MinimumSize = new Size(Math.Min(900, useW), Math.Min(560, useH));
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            // ---------- 顶部标题栏（绿底白字）----------
            var header = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = C_BRAND };
            var lbBrand = new Label { Text = BRAND, ForeColor = Color.White, BackColor = C_BRAND,
                Font = new Font("Microsoft YaHei", 13, FontStyle.Bold), AutoSize = true, Location = new Point(16, 10) };
            var lbSub = new Label { Text = APP_TITLE + "  " + VERSION, ForeColor = Color.FromArgb(200, 228, 192), BackColor = C_BRAND,
                Font = new Font("Microsoft YaHei", 10), AutoSize = true, Location = new Point(16 + lbBrand.PreferredWidth + 8, 13) };
            statusLbl = new Label { Text = "● 未连接", ForeColor = Color.FromArgb(255, 179, 179), BackColor = C_BRAND,
                Font = new Font("Microsoft YaHei", 10, FontStyle.Bold),
                AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            header.Controls.Add(lbBrand); header.Controls.Add(lbSub); header.Controls.Add(statusLbl);
            // statusLbl is anchored right but placed by hand on every header resize, which keeps
            // it 16 px from the right edge.
            header.Resize += (s, e) => statusLbl.Location = new Point(header.Width - statusLbl.Width - 16, 12);
            Controls.Add(header);

            // ---------- 左侧面板 ----------
            var left = new Panel { Dock = DockStyle.Left, Width = 305, BackColor = Color.FromArgb(243, 247, 241) };
            BuildLeftPanel(left);
            Controls.Add(left);

            // ---------- 底部日志 ----------
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 110, BackColor = Color.White };
            logBox = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.FromArgb(251, 252, 253),
                BorderStyle = BorderStyle.None, Font = new Font("Consolas", 9), DetectUrls = false };
            bottom.Controls.Add(logBox);
            Controls.Add(bottom);

            // ---------- 右侧面板 ----------
            var right = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            BuildRightPanel(right);
            Controls.Add(right);

            // 停靠顺序：右侧(Fill) → 左侧 → 底部 → 标题栏
            Controls.SetChildIndex(right, 0);
            Controls.SetChildIndex(left, 1);
            Controls.SetChildIndex(bottom, 2);
            Controls.SetChildIndex(header, 3);
        }

        /// <summary>
        /// Lays out three group boxes at absolute positions on the left panel. Connect,
        /// TryReadParams and WriteValues later read the fields assigned here.
        /// </summary>
        void BuildLeftPanel(Panel left)
        {
            // 串口设置
            var grpSerial = new GroupBox { Text = " 串口设置 ", Left = 10, Top = 6, Width = 285, Height = 190,
                BackColor = left.BackColor };
            AddLabel(grpSerial, "端口", 12, 22);
            cmbPort = AddCombo(grpSerial, 80, 22, 112);
            var btnRefresh = AddButton(grpSerial, "刷新", 200, 22, 60, 24);
            btnRefresh.Click += (s, e) => RefreshPorts();

            AddLabel(grpSerial, "波特率", 12, 50);
            cmbBaud = AddCombo(grpSerial, 80, 50, 158);
            // AddCombo leaves the combo editable, so another baud rate can be typed. Connect
            // parses whatever text is present with int.TryParse.
            cmbBaud.Items.AddRange(new object[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" });
            cmbBaud.SelectedItem = "9600";

            AddLabel(grpSerial, "数据位", 12, 78);
            cmbData = AddCombo(grpSerial, 80, 78, 158);
            cmbData.Items.AddRange(new object[] { "8", "7", "6", "5" });
            cmbData.SelectedItem = "8";

            AddLabel(grpSerial, "校验位", 12, 106);
            cmbParity = AddCombo(grpSerial, 80, 106, 158);
            // Connect matches parity by the characters 偶 and 奇. Any other text means no parity.
            cmbParity.Items.AddRange(new object[] { "无(N)", "偶(E)", "奇(O)" });
            cmbParity.SelectedItem = "无(N)";

            AddLabel(grpSerial, "停止位", 12, 134);
            cmbStop = AddCombo(grpSerial, 80, 134, 158);
            cmbStop.Items.AddRange(new object[] { "1", "1.5", "2" });
            cmbStop.SelectedItem = "1";

            btnConnect = new Button { Text = "连接设备", Left = 12, Top = 164, Width = 260, Height = 26,
                BackColor = C_BRAND, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9, FontStyle.Bold) };
            btnConnect.FlatAppearance.BorderSize = 0;
            btnConnect.Click += (s, e) => ToggleConnect();
            grpSerial.Controls.Add(btnConnect);

            left.Controls.Add(grpSerial);

            // 读取设置
            var grpRead = new GroupBox { Text = " 读取设置 ", Left = 10, Top = 204, Width = 285, Height = 190,
                BackColor = left.BackColor };
            AddLabel(grpRead, "从站地址", 12, 18);
            entSlave = AddText(grpRead, 80, 18); entSlave.Text = "1";

            AddLabel(grpRead, "功能码", 12, 46);
            cmbFc = AddCombo(grpRead, 80, 46, 158);
            cmbFc.Items.AddRange(new object[] { "04 读输入寄存器", "03 读保持寄存器", "01 读线圈", "02 读离散输入" });
            // Each entry begins with its numeric code followed by a space. FcFromText takes that
            // leading number as the function code.
            cmbFc.SelectedItem = "04 读输入寄存器";

            AddLabel(grpRead, "起始地址", 12, 74);
            entAddr = AddText(grpRead, 80, 74); entAddr.Text = "0";

            AddLabel(grpRead, "数量", 12, 102);
            // The count is fixed at 20 and read-only, which matches the 20 entries of ChanNames.
            entQty = AddText(grpRead, 80, 102); entQty.Text = "20";
            entQty.ReadOnly = true; entQty.BackColor = Color.FromArgb(238, 242, 235);

            AddLabel(grpRead, "间隔ms", 12, 130);
            // TryReadParams rejects values under 100. It checks this even for a single read, where
            // the interval is not used.
            entInterval = AddText(grpRead, 80, 130); entInterval.Text = "1000";

            btnRead = AddButton(grpRead, "读取一次", 12, 164, 125, 26);
            btnRead.Click += (s, e) => ReadOnce();
            btnPoll = AddButton(grpRead, "开始轮询", 147, 164, 125, 26);
            btnPoll.Click += (s, e) => TogglePoll();

            left.Controls.Add(grpRead);

            // 写操作
            var grpWrite = new GroupBox { Text = " 写操作 ", Left = 10, Top = 402, Width = 285, Height = 158,
                BackColor = left.BackColor };
            AddLabel(grpWrite, "功能码", 12, 16);
            cmbWfc = AddCombo(grpWrite, 80, 16, 158);
            cmbWfc.Items.AddRange(new object[] { "06 写单个寄存器", "16 写多个寄存器", "05 写单个线圈", "15 写多个线圈" });
            cmbWfc.SelectedItem = "06 写单个寄存器";

            AddLabel(grpWrite, "地址", 12, 44);
            entWAddr = AddText(grpWrite, 80, 44); entWAddr.Text = "0";

            AddLabel(grpWrite, "值", 12, 72);
            entWVal = AddText(grpWrite, 80, 72); entWVal.Text = "0";

            var hint = new Label { Text = "多个值用英文逗号分隔（16/15功能码）", Left = 12, Top = 100, AutoSize = true,
                ForeColor = Color.FromArgb(102, 102, 102), BackColor = grpWrite.BackColor, Font = new Font("Microsoft YaHei", 8) };
            grpWrite.Controls.Add(hint);

            btnWrite = new Button { Text = "写入", Left = 12, Top = 128, Width = 260, Height = 26,
                BackColor = C_GREEN, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9, FontStyle.Bold) };
            btnWrite.FlatAppearance.BorderSize = 0;
            btnWrite.Click += (s, e) => WriteValues();
            grpWrite.Controls.Add(btnWrite);

            left.Controls.Add(grpWrite);

            // 调试标定
            var btnCalib = AddButton(left, "调试标定", 12, 568, 126, 26);
            btnCalib.Font = new Font("Microsoft YaHei", 9, FontStyle.Bold);
            btnCalib.Click += (s, e) =>
            {
                if (!CheckConnected()) return;
                new CalibForm(this).ShowDialog(this);
            };

            // 关于
            var btnAbout = AddButton(left, "关于本软件", 146, 568, 126, 26);
            btnAbout.Click += (s, e) =>
                MessageBox.Show(this,
                    "北京昆仑志成 专用气象板调试工具 V1.0\n\n" +
                    "本工具用于 Modbus RTU 串口从站设备（如气象主板）的调试：\n" +
                    "· 读取：功能码 01/02/03/04\n" +
                    "· 写入：功能码 05/06/15/16\n" +
                    "· 周期轮询、多种数据显示格式\n" +
                    "· 通信帧日志与异常码解析\n\n" +
                    "© 北京昆仑志成 出品",
                    "关于本软件", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void BuildRightPanel(Panel right)
        {
            // ---------- 数据显示 工具栏 ----------
            var toolbar = new Panel { Dock = DockStyle.Top, Height = 36,
                BackColor = Color.FromArgb(234, 242, 232) };

            var lbFmt = new Label { Text = "数据显示", ForeColor = C_BRAND, BackColor = toolbar.BackColor,
                Font = new Font("Microsoft YaHei", 9, FontStyle.Bold), AutoSize = true, Location = new Point(10, 8) };
            var lbFmtLabel = new Label { Text = "格式：", BackColor = toolbar.BackColor, AutoSize = true, Location = new Point(140, 8) };
            cmbFmt = new ComboBox { Left = 188, Top = 5, Width = 90, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbFmt.Items.AddRange(new object[] { "DEC", "HEX", "SIGNED", "FLOAT", "DWORD" });
            cmbFmt.SelectedItem = "DEC";
            // Changing the format redraws both grids from the stored values. No new read is sent.
            cmbFmt.SelectedIndexChanged += (s, e) => { UpdateGrid(); UpdateGridAux(); };

            var chkRead3 = new CheckBox { Text = "同时读03保持寄存器", Left = 300, Top = 8, AutoSize = true,
                BackColor = toolbar.BackColor, ForeColor = C_BRAND, Font = new Font("Microsoft YaHei", 9) };
            // Unchecking clears the 03 grid at once. The comm thread picks up the new auxOn value
            // on its next read.
            chkRead3.CheckedChanged += (s, e) =>
            {
                auxOn = chkRead3.Checked;
                if (!auxOn && gridAux != null) gridAux.Rows.Clear();
            };
            var chkBits = new CheckBox { Text = "同时读01/02状态", Left = 436, Top = 8, AutoSize = true,
                BackColor = toolbar.BackColor, ForeColor = C_BRAND, Font = new Font("Microsoft YaHei", 9),
                Checked = true };
            // Unchecking clears the 02 grid. The relay buttons keep their last read-back state.
            chkBits.CheckedChanged += (s, e) =>
            {
                bitsOn = chkBits.Checked;
                if (!bitsOn) { if (grid02 != null) grid02.Rows.Clear(); }
            };

            toolbar.Controls.Add(lbFmt); toolbar.Controls.Add(lbFmtLabel); toolbar.Controls.Add(cmbFmt);
            toolbar.Controls.Add(chkRead3); toolbar.Controls.Add(chkBits);

            // 工具栏按钮：量程设定 / 配置字
            var btnRange = AddButton(toolbar, "量程设定", 580, 5, 88, 26);
            btnRange.Font = new Font("Microsoft YaHei", 9, FontStyle.Bold);
            btnRange.ForeColor = C_BRAND;
            // UpdateGrid runs after the range dialog closes, so the engineering column reflects
            // any change through RangeConfig.Format.
            btnRange.Click += (s, e) => { new RangeForm(Icon).ShowDialog(this); UpdateGrid(); };

            var btnConfig = AddButton(toolbar, "配置字", 672, 5, 88, 26);
            btnConfig.Font = new Font("Microsoft YaHei", 9, FontStyle.Bold);
            btnConfig.ForeColor = C_BRAND;
            btnConfig.Click += (s, e) => new ConfigForm(this).ShowDialog(this);

            var btnHelp = AddButton(toolbar, "使用说明", 764, 5, 88, 26);
            btnHelp.Font = new Font("Microsoft YaHei", 9, FontStyle.Bold);
            btnHelp.ForeColor = C_BRAND;
            btnHelp.Click += (s, e) => new HelpForm(Icon).ShowDialog(this);

            right.Controls.Add(toolbar);

            // 数据表格
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                ReadOnly = true, RowHeadersVisible = false,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Font = new Font("Microsoft YaHei", 9)
            };
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 238, 216);
            grid.DefaultCellStyle.SelectionForeColor = Color.Black;
            grid.Columns.Add("addr", "地址");
            grid.Columns.Add("channel", "通道名称");
            grid.Columns.Add("value", "数值(工程)");
            grid.Columns.Add("raw", "原始");
            grid.Columns["addr"].Width = 60;
            grid.Columns["channel"].Width = 144;
            grid.Columns["value"].Width = 80;
            grid.Columns["raw"].Width = 46;

            // 数据表格（03 功能码，17 个寄存器）
            gridAux = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                ReadOnly = true, RowHeadersVisible = false,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Font = new Font("Microsoft YaHei", 9)
            };
            gridAux.DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 238, 216);
            gridAux.DefaultCellStyle.SelectionForeColor = Color.Black;
            gridAux.Columns.Add("addr", "地址");
            gridAux.Columns.Add("channel", "通道名称");
            gridAux.Columns.Add("value", "数值(03)");
            gridAux.Columns["addr"].Width = 50;
            gridAux.Columns["channel"].Width = 114;
            gridAux.Columns["value"].Width = 64;

            // 01 继电器开关 | 02 状态
            var left01 = new Panel { Dock = DockStyle.Left, Width = 118, BackColor = Color.White };
            var lbRelay = new Label { Text = "01 继电器输出(4路)", Dock = DockStyle.Top, Height = 22,
                TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei", 9, FontStyle.Bold),
                ForeColor = C_BRAND, BackColor = Color.White };
            // The tops go up in 34 px steps below the 22 px heading. The text is replaced by
            // RefreshRelayButtons once the state is known.
            btnRelay1 = MakeRelayButton("继电器1：关", 26);
            btnRelay2 = MakeRelayButton("继电器2：关", 60);
            btnRelay3 = MakeRelayButton("继电器3：关", 94);
            btnRelay4 = MakeRelayButton("继电器4：关", 128);
            // Each button toggles the coil whose address equals its zero-based index.
            btnRelay1.Click += (s, e) => ToggleRelay(0);
            btnRelay2.Click += (s, e) => ToggleRelay(1);
            btnRelay3.Click += (s, e) => ToggleRelay(2);
            btnRelay4.Click += (s, e) => ToggleRelay(3);
            left01.Controls.Add(btnRelay1);
            left01.Controls.Add(btnRelay2);
            left01.Controls.Add(btnRelay3);
            left01.Controls.Add(btnRelay4);
            // The heading is added last so that, as the lowest-index Top-docked child, it docks
            // after the absolutely placed buttons. The buttons keep their fixed positions.
            left01.Controls.Add(lbRelay);

            var right02 = new Panel { Dock = DockStyle.Left, Width = 100, BackColor = Color.White };
            var lbG2 = new Label { Text = "02 状态", Dock = DockStyle.Top, Height = 22,
                TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei", 9, FontStyle.Bold),
                ForeColor = C_BRAND, BackColor = Color.White };
            grid02 = MakeBitGrid();
            right02.Controls.Add(grid02);
            right02.Controls.Add(lbG2);
            // grid02 gets index 0 so it fills the space left after the heading docks at the top.
            right02.Controls.SetChildIndex(grid02, 0);
            right02.Controls.SetChildIndex(lbG2, 1);

            right.Controls.Add(left01);
            right.Controls.Add(right02);

            // 右侧整体容器：04 | 分隔条 | 03
            var splitBoth = new SplitContainer
            {
                Dock = DockStyle.Left,
                Orientation = Orientation.Vertical,
                Size = new Size(594, 600)
            };
            // Panel1, holding the 04 grid, starts 336 px wide. The minimum sizes keep both grids
            // usable when the splitter is dragged.
            splitBoth.SplitterDistance = 336;  // 04 区域宽度
            splitBoth.Panel1MinSize = 300;     // 04 至少300px
            splitBoth.Panel2MinSize = 230;     // 03 至少230px
            splitBoth.Panel1.Controls.Add(grid);
            splitBoth.Panel2.Controls.Add(gridAux);
            right.Controls.Add(splitBoth);
            // 停靠顺序：02 → 01 → 04/03 容器 → 工具栏
            right.Controls.SetChildIndex(right02, 0);
            right.Controls.SetChildIndex(left01, 1);
            right.Controls.SetChildIndex(splitBoth, 2);
            right.Controls.SetChildIndex(toolbar, 3);
        }

        static void AddLabel(Control parent, string text, int x, int y)
        {
            parent.Controls.Add(new Label
            {
                Text = text, Left = x, Top = y, AutoSize = false, Size = new Size(64, 24),
                TextAlign = ContentAlignment.MiddleLeft, BackColor = parent.BackColor,
                Font = new Font("Microsoft YaHei", 9)
            });
        }

        /// <summary>
        /// No DropDownStyle is set, so these combos stay editable, unlike cmbFmt.
        /// </summary>
        static ComboBox AddCombo(Control parent, int x, int y, int w)
        {
            var cb = new ComboBox { Left = x, Top = y, Width = w };
            parent.Controls.Add(cb);
            return cb;
        }

        static TextBox AddText(Control parent, int x, int y)
        {
            var tb = new TextBox { Left = x, Top = y, Width = 158 };
            parent.Controls.Add(tb);
            return tb;
        }

        static Button AddButton(Control parent, string text, int x, int y, int w, int h)
        {
            var btn = new Button { Text = text, Left = x, Top = y, Width = w, Height = h, FlatStyle = FlatStyle.Flat };
            btn.FlatAppearance.BorderSize = 1;
            parent.Controls.Add(btn);
            return btn;
        }

        /// <summary>
        /// The gray colour marks an unknown state until the first coil read-back or toggle.
        /// </summary>
        Button MakeRelayButton(string text, int top)
        {
            var b = new Button
            {
                Text = text, Left = 6, Top = top, Width = 104, Height = 30,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(200, 200, 200),
                ForeColor = Color.White, Font = new Font("Microsoft YaHei", 9, FontStyle.Bold)
            };
            b.FlatAppearance.BorderSize = 1;
            return b;
        }

        /// <summary>
        /// Draws the four relay buttons from relayOn. Both DoReadBits and ToggleRelay call it after
        /// changing the cache; a call from the comm thread is posted to the UI thread.
        /// </summary>
        void RefreshRelayButtons()
        {
            if (InvokeRequired) { BeginInvoke((MethodInvoker)RefreshRelayButtons); return; }
            ApplyRelayButton(btnRelay1, "继电器1", relayOn[0]);
            ApplyRelayButton(btnRelay2, "继电器2", relayOn[1]);
            ApplyRelayButton(btnRelay3, "继电器3", relayOn[2]);
            ApplyRelayButton(btnRelay4, "继电器4", relayOn[3]);
        }

        static void ApplyRelayButton(Button b, string name, bool on)
        {
            // Returns early if called before the buttons exist.
            if (b == null) return;
            b.Text = name + (on ? "：开 ON" : "：关 OFF");
            b.BackColor = on ? C_BRAND : Color.FromArgb(190, 190, 190);
            b.ForeColor = Color.White;
        }

        /// <summary>点击继电器按钮写入线圈 0~3。</summary>
        void ToggleRelay(int idx)
        {
            if (sp == null || !sp.IsOpen)
            {
                MessageBox.Show(this, "请先连接设备后再操作继电器输出", "未连接",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            bool on = !relayOn[idx];
            string err;
            if (!WriteCoil(idx, on, out err))
            {
                AppendLog("继电器" + (idx + 1) + "写入失败：" + err, C_RED);
                MessageBox.Show(this, "继电器" + (idx + 1) + "写入失败：" + err,
                    "写入失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            relayOn[idx] = on;
            RefreshRelayButtons();
            AppendLog("继电器" + (idx + 1) + " → " + (on ? "ON（线圈 1）" : "OFF（线圈 0）") +
                "，01 区地址 " + idx, C_TEAL);
        }

        /// <summary>02 离散输入位只读表。</summary>
        static DataGridView MakeBitGrid()
        {
            var g = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                ReadOnly = true, RowHeadersVisible = false,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Font = new Font("Microsoft YaHei", 9),
                ScrollBars = ScrollBars.None
            };
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 238, 216);
            g.DefaultCellStyle.SelectionForeColor = Color.Black;
            g.Columns.Add("addr", "地址");
            g.Columns.Add("state", "状态");
            g.Columns["addr"].Width = 42;
            g.Columns["state"].Width = 52;
            return g;
        }

        // ==================== 串口操作 ====================
        void RefreshPorts()
        {
            string[] ports = SerialPort.GetPortNames();
            cmbPort.Items.Clear();
            if (ports.Length == 0)
            {
                cmbPort.Items.Add("（未检测到串口）");
                cmbPort.SelectedIndex = 0;
            }
            else
            {
                foreach (var p in ports) cmbPort.Items.Add(p);
                cmbPort.SelectedIndex = 0;
            }
        }

        void ToggleConnect()
        {
            // An open port means this click disconnects. Otherwise it tries to connect.
            if (sp != null && sp.IsOpen) Disconnect(); else Connect();
        }

        void Connect()
        {
            if (cmbPort.SelectedItem == null || cmbPort.Text.Contains("串口"))
            {
                MessageBox.Show(this, "请先选择有效的串口端口", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Only the text before the first space is used as the port name.
            string port = cmbPort.Text.Split(' ')[0].Trim();
            int baud, data;
            if (!int.TryParse(cmbBaud.Text, out baud) || !int.TryParse(cmbData.Text, out data))
            {
                MessageBox.Show(this, "串口参数无效", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Default combo text maps to no parity and one stop bit. Anything unrecognised also
            // falls back to those defaults.
            Parity par = cmbParity.Text.Contains("偶") ? Parity.Even : (cmbParity.Text.Contains("奇") ? Parity.Odd : Parity.None);
            StopBits stop = cmbStop.Text == "1.5" ? StopBits.OnePointFive : (cmbStop.Text == "2" ? StopBits.Two : StopBits.One);

            try
            {
                // With 1000 ms timeouts, a silent slave costs about one second per transaction
                // before ReceiveFrame reports a timeout.
                sp = new SerialPort(port, baud, par, data, stop)
                {
                    ReadTimeout = 1000,
                    WriteTimeout = 1000
                };
                sp.Open();
                // Bytes left over from before the open are dropped so the first reply is not mixed
                // with stale data.
                sp.DiscardInBuffer(); sp.DiscardOutBuffer();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "无法打开串口 " + port + "：\n" + ex.Message, "连接失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Resetting sp to null keeps CheckConnected reporting the device as not connected
                // after a failed open.
                sp = null;
                return;
            }

            // 启动通讯线程
            running = true;
            commThread = new Thread(CommLoop) { IsBackground = true };
            commThread.Start();
            SetConnectedUi(true);
            AppendLog("已连接 " + port + " @ " + baud + "bps " + data + "数据位 " +
                (par == Parity.None ? "无校验" : par == Parity.Even ? "偶校验" : "奇校验") + " " + stop + "停止位",
                C_TEAL);
        }

        /// <summary>
        /// The loop is stopped first, with up to 2 s for the thread to finish its current pass,
        /// before the port is closed. pollOn is reset here because no thread is left to process a
        /// stop command.
        /// </summary>
        void Disconnect()
        {
            running = false;
            if (commThread != null) { commThread.Join(2000); commThread = null; }
            if (sp != null && sp.IsOpen) sp.Close();
            pollOn = false;
            SetConnectedUi(false);
            AppendLog("已断开连接", Color.FromArgb(51, 51, 51));
        }

        void SetConnectedUi(bool on)
        {
            // Callers on any thread are routed to the UI thread. Resetting the poll button text
            // matches the poll state, which is dropped along with the thread.
            if (InvokeRequired) { BeginInvoke((MethodInvoker)(() => SetConnectedUi(on))); return; }
            btnConnect.Text = on ? "断开连接" : "连接设备";
            btnConnect.BackColor = on ? C_RED : C_BRAND;
            statusLbl.Text = on ? "● 已连接" : "● 未连接";
            statusLbl.ForeColor = on ? Color.FromArgb(172, 232, 164) : Color.FromArgb(255, 179, 179);
            btnPoll.Text = "开始轮询";
            btnPoll.Enabled = on;
        }

        // ==================== 通讯线程 ====================
        void CommLoop()
        {
            CommCmd poll = null;
            DateTime next = DateTime.MinValue;

            while (running)
            {
                // 处理队列命令
                while (true)
                {
                    CommCmd cmd;
                    lock (queueLock)
                    {
                        // The lock is held only for the dequeue, so the UI can keep queueing while
                        // a command runs.
                        if (cmdQueue.Count == 0) break;
                        cmd = cmdQueue.Dequeue();
                    }
                    HandleCmd(cmd, ref poll, ref next);
                    // Stops at once if a disconnect cleared running while a command was running.
                    if (!running) return;
                }

                // 轮询读取
                if (poll != null && DateTime.Now >= next)
                {
                    try
                    {
                        // One poll runs the main read, then the optional 03 block, then the
                        // optional bit reads. Each step takes spLock separately, so a synchronous
                        // caller can slip in between them.
                        DoRead(poll);
                        if (auxOn) DoReadAux(poll);
                        if (bitsOn) DoReadBits(poll);
                    }
                    catch (Exception ex)
                    {
                        AppendLog("轮询读取异常：" + ex.Message, C_RED);
                        // Any exception ends polling and resets the button. continue skips
                        // scheduling, since poll is now null.
                        poll = null;
                        SetPollBtn(false);
                        continue;
                    }
                    // The due time counts from the end of the reads, so the period is the interval
                    // plus the transaction time. Example: with a 1000 ms interval and 300 ms of
                    // reads, a poll starts about every 1300 ms.
                    next = DateTime.Now.AddMilliseconds(poll.Interval);
                }
                // With no poll the loop sleeps 50 ms. Otherwise it sleeps the time left, clamped
                // to 10–150 ms, so queued commands are noticed within 150 ms. Example: 900 ms
                // remaining gives a 150 ms sleep and another pass.
                int wait = (poll == null) ? 50 : (int)(next - DateTime.Now).TotalMilliseconds;
                if (wait < 10) wait = 10;
                Thread.Sleep(Math.Min(wait, 150));
            }
        }

        /// <summary>
        /// Type codes: 0 is a single read, 1 a write, 2 starts polling and 3 stops it. Any other
        /// value is ignored.
        /// </summary>
        void HandleCmd(CommCmd cmd, ref CommCmd poll, ref DateTime next)
        {
            switch (cmd.Type)
            {
                case 0:  // 单次读取
                    // A single read runs the same sequence as a poll. An exception is only logged
                    // and does not stop the loop.
                    try { DoRead(cmd); if (auxOn) DoReadAux(cmd); if (bitsOn) DoReadBits(cmd); }
                    catch (Exception ex) { AppendLog("读取异常：" + ex.Message, C_RED); }
                    break;
                case 1:  // 写入
                    try { DoWrite(cmd); }
                    catch (Exception ex) { AppendLog("写入异常：" + ex.Message, C_RED); }
                    break;
                case 2:  // 开始轮询
                    poll = cmd;
                    pollOn = true;
                    // Setting the due time to now makes the first poll run later in this same
                    // pass.
                    next = DateTime.Now;
                    SetPollBtn(true);
                    AppendLog("开始轮询：从站" + cmd.Slave + " " + ModbusCore.FcLabel(cmd.Fc) +
                        " 起始" + cmd.Start + " 数量" + cmd.Qty + " 间隔" + cmd.Interval + "ms", Color.FromArgb(51, 51, 51));
                    break;
                case 3:  // 停止轮询
                    poll = null;
                    pollOn = false;
                    SetPollBtn(false);
                    AppendLog("已停止轮询", Color.FromArgb(51, 51, 51));
                    break;
            }
        }

        /// <summary>
        /// Clears input, sends the request, receives and parses the reply, then stores the values
        /// and redraws the grid. On any failure the log gets the reason and the previous values
        /// stay on screen. Exceptions from sp reach the caller's catch.
        /// </summary>
        void DoRead(CommCmd cmd)
        {
            lock (spLock)
            {
                sp.DiscardInBuffer();
                byte[] tx = ModbusCore.BuildRead(cmd.Slave, cmd.Fc, cmd.Start, cmd.Qty);
                sp.Write(tx, 0, tx.Length);
                AppendLog("TX " + ModbusCore.Hex(tx), C_BRAND);

                byte[] raw; string err;
                if (!ReceiveFrame(cmd.Slave, out raw, out err))
                {
                    AppendLog("RX 无数据：" + err, C_RED);
                    return;
                }
                AppendLog("RX " + ModbusCore.Hex(raw), C_GREEN);

                List<int> values; string perr;
                if (!ModbusCore.ParseResponse(raw, cmd.Fc, out values, out perr))
                {
                    AppendLog("解析失败：" + perr, C_RED);
                    return;
                }
                // The values, the coil flag and the start address are stored together inside the
                // lock, so UpdateGrid sees one read's data.
                currentValues = values;
                currentIsCoil = (cmd.Fc == FC_READ_COILS || cmd.Fc == FC_READ_DISCRETE);
                currentStart = cmd.Start;
                UpdateGrid();
                AppendLog("读取成功：" + values.Count + " 项（" + ModbusCore.FcLabel(cmd.Fc) + "）", C_TEAL);
            }
        }

        /// <summary>读取 03 功能码 17 个寄存器（地址 0~16）并显示。</summary>
        void DoReadAux(CommCmd cmd)
        {
            lock (spLock)
            {
                sp.DiscardInBuffer();
                // The aux read always uses function 03 at addresses 0–16, whatever the main
                // command's code and start. Only the slave is taken from cmd.
                byte[] tx = ModbusCore.BuildRead(cmd.Slave, FC_READ_HOLDING, AUX_START, AUX_QTY);
                sp.Write(tx, 0, tx.Length);
                AppendLog("TX " + ModbusCore.Hex(tx), C_BRAND);

                byte[] raw; string err;
                if (!ReceiveFrame(cmd.Slave, out raw, out err))
                {
                    AppendLog("RX 无数据(03)：" + err, C_RED);
                    return;
                }
                AppendLog("RX " + ModbusCore.Hex(raw), C_GREEN);

                List<int> values; string perr;
                if (!ModbusCore.ParseResponse(raw, FC_READ_HOLDING, out values, out perr))
                {
                    AppendLog("解析失败(03)：" + perr, C_RED);
                    return;
                }
                auxValues = values;
                auxStart = AUX_START;
                UpdateGridAux();
                AppendLog("读取成功(03)：" + values.Count + " 项", C_TEAL);
            }
        }

        /// <summary>读 01(4 离散输出) + 02(4 离散输入)；与 03 使用同一套接收逻辑。</summary>
        void DoReadBits(CommCmd cmd)
        {
            List<int> v01 = new List<int>();
            ReadBitBlock(cmd.Slave, FC_READ_COILS, v01, null, "01");
            if (v01.Count > 0)
            {
                for (int i = 0; i < BIT_QTY; i++) relayOn[i] = i < v01.Count && v01[i] != 0;
                RefreshRelayButtons();
            }
            ReadBitBlock(cmd.Slave, FC_READ_DISCRETE, bits02, grid02, "02");
        }

        /// <summary>读 01 或 02 起始 4 位；解析结果写入 target、显示到 g。</summary>
        void ReadBitBlock(int slave, int fc, List<int> target, DataGridView g, string tag)
        {
            lock (spLock)
            {
                sp.DiscardInBuffer();
                byte[] tx = ModbusCore.BuildRead(slave, fc, 0, BIT_QTY);
                sp.Write(tx, 0, tx.Length);
                AppendLog("TX " + ModbusCore.Hex(tx), C_BRAND);

                byte[] raw; string err;
                if (!ReceiveFrame(slave, out raw, out err))
                {
                    AppendLog("RX 无数据(" + tag + ")：" + err, C_RED);
                    return;
                }
                AppendLog("RX " + ModbusCore.Hex(raw), C_GREEN);

                List<int> values; string perr;
                if (!ModbusCore.ParseResponse(raw, fc, out values, out perr))
                {
                    AppendLog("解析失败(" + tag + ")：" + perr, C_RED);
                    return;
                }

                target.Clear();
                target.AddRange(values);
                // The grid is drawn later on the UI thread, so it gets this read's own list, not
                // target, which the next read clears.
                if (g != null) UpdateBitGrid(g, values);
                AppendLog("读取成功(" + tag + ")：" + values.Count + " 项", C_TEAL);
            }
        }

        /// <summary>
        /// Rebuilds one row per bit, using the list index as the address.
        /// </summary>
        void UpdateBitGrid(DataGridView g, List<int> values)
        {
            if (g.InvokeRequired) { g.BeginInvoke((MethodInvoker)(() => UpdateBitGrid(g, values))); return; }
            g.Rows.Clear();
            for (int i = 0; i < values.Count; i++)
                g.Rows.Add(i.ToString(), values[i].ToString());
        }

        /// <summary>
        /// Builds the request for the chosen write code, using vals[0] for the single-value codes.
        /// An unknown code returns before anything is sent.
        /// </summary>
        void DoWrite(CommCmd cmd)
        {
            int[] vals = cmd.WValues;
            byte[] tx;

            lock (spLock)
            {
                sp.DiscardInBuffer();
                switch (cmd.WFc)
                {
                    case FC_WRITE_REG:
                        tx = ModbusCore.BuildWriteReg(cmd.Slave, cmd.WAddr, vals[0]);
                        break;
                    case FC_WRITE_COIL:
                        tx = ModbusCore.BuildWriteCoil(cmd.Slave, cmd.WAddr, vals[0] != 0);
                        break;
                    case FC_WRITE_MULTI_REGS:
                        tx = ModbusCore.BuildWriteMultiRegs(cmd.Slave, cmd.WAddr, vals);
                        break;
                    case FC_WRITE_MULTI_COILS:
                        tx = ModbusCore.BuildWriteMultiCoils(cmd.Slave, cmd.WAddr, vals);
                        break;
                    default:
                        return;
                }
                sp.Write(tx, 0, tx.Length);
                AppendLog("TX " + ModbusCore.Hex(tx), C_BRAND);

                byte[] raw; string err;
                if (!ReceiveFrame(cmd.Slave, out raw, out err))
                {
                    AppendLog("RX 无数据：" + err, C_RED);
                    return;
                }
                AppendLog("RX " + ModbusCore.Hex(raw), C_GREEN);

                List<int> values; string perr;
                if (!ModbusCore.ParseResponse(raw, cmd.WFc, out values, out perr))
                {
                    AppendLog("写入失败：" + perr, C_RED);
                    return;
                }
                // Single writes count as one item, and multi writes as the number of values sent.
                int cnt = (cmd.WFc == FC_WRITE_REG || cmd.WFc == FC_WRITE_COIL) ? 1 : vals.Length;
                AppendLog("写入成功：" + cnt + " 项（" + ModbusCore.FcLabel(cmd.WFc) + "，地址 " + cmd.WAddr + "）", C_TEAL);
            }
        }

        /// <summary>调试标定用：同步读取保持寄存器（功能码 03）。失败返回 null 并置 err。</summary>
        internal List<int> CalibRead(int start, int qty, out string err)
        {
            err = null;
            int slave = 1;
            // A failed TryParse sets slave to 0, so the range check below falls back to 1. The
            // same fallback applies to any value outside 1–247.
            int.TryParse(entSlave.Text, out slave);
            if (slave < 1 || slave > 247) slave = 1;
            lock (spLock)
            {
                try
                {
                    sp.DiscardInBuffer();
                    byte[] tx = ModbusCore.BuildRead(slave, FC_READ_HOLDING, start, qty);
                    sp.Write(tx, 0, tx.Length);
                    AppendLog("TX " + ModbusCore.Hex(tx), C_BRAND);
                    byte[] raw; string e2;
                    if (!ReceiveFrame(slave, out raw, out e2)) { err = e2; return null; }
                    AppendLog("RX " + ModbusCore.Hex(raw), C_GREEN);
                    List<int> vals; string perr;
                    if (!ModbusCore.ParseResponse(raw, FC_READ_HOLDING, out vals, out perr)) { err = perr; return null; }
                    return vals;
                }
                catch (Exception ex) { err = "串口错误：" + ex.Message; return null; }
            }
        }

        /// <summary>调试标定用：写单个寄存器（功能码 06）。成功返回 true。</summary>
        internal bool CalibWriteReg(int addr, int value, out string err)
        {
            err = null;
            int slave = 1;
            int.TryParse(entSlave.Text, out slave);
            if (slave < 1 || slave > 247) slave = 1;
            lock (spLock)
            {
                try
                {
                    sp.DiscardInBuffer();
                    byte[] tx = ModbusCore.BuildWriteReg(slave, addr, value);
                    sp.Write(tx, 0, tx.Length);
                    AppendLog("TX " + ModbusCore.Hex(tx), C_BRAND);
                    byte[] raw; string e2;
                    if (!ReceiveFrame(slave, out raw, out e2)) { err = e2; return false; }
                    AppendLog("RX " + ModbusCore.Hex(raw), C_GREEN);
                    List<int> vals; string perr;
                    if (!ModbusCore.ParseResponse(raw, FC_WRITE_REG, out vals, out perr)) { err = perr; return false; }
                    return true;
                }
                catch (Exception ex) { err = "串口错误：" + ex.Message; return false; }
            }
        }

        /// <summary>写单个线圈（功能码 05）。成功返回 true。</summary>
        internal bool WriteCoil(int addr, bool on, out string err)
        {
            err = null;
            int slave = 1;
            int.TryParse(entSlave.Text, out slave);
            if (slave < 1 || slave > 247) slave = 1;
            lock (spLock)
            {
                try
                {
                    sp.DiscardInBuffer();
                    byte[] tx = ModbusCore.BuildWriteCoil(slave, addr, on);
                    sp.Write(tx, 0, tx.Length);
                    AppendLog("TX " + ModbusCore.Hex(tx), C_BRAND);
                    byte[] raw; string e2;
                    if (!ReceiveFrame(slave, out raw, out e2)) { err = e2; return false; }
                    AppendLog("RX " + ModbusCore.Hex(raw), C_GREEN);
                    List<int> vals; string perr;
                    if (!ModbusCore.ParseResponse(raw, FC_WRITE_COIL, out vals, out perr)) { err = perr; return false; }
                    return true;
                }
                catch (Exception ex) { err = "串口错误：" + ex.Message; return false; }
            }
        }

        /// <summary>流式接收一帧（自动判断长度）。成功返回 true。</summary>
        bool ReceiveFrame(int slave, out byte[] raw, out string err)
        {
            raw = null;
            err = null;
            try
            {
                while (true)
                {
                    int b = sp.ReadByte();
                    // ReadByte returns -1 only at end of stream. A timeout throws TimeoutException
                    // instead, which the catch below converts to an error message.
                    if (b < 0) { err = "接收超时（无响应）"; return false; }
                    // Bytes other than the slave address are dropped as noise, which lets the scan
                    // resynchronise.
                    if (b != slave) continue;

                    int fc = sp.ReadByte();
                    if (fc < 0) { err = "接收超时（帧头不完整）"; return false; }

                    bool exception = fc >= 0x80;
                    bool shortResp = fc == FC_WRITE_COIL || fc == FC_WRITE_REG || fc == FC_WRITE_MULTI_REGS || fc == FC_WRITE_MULTI_COILS;
                    bool fixedResp = fc >= FC_READ_COILS && fc <= FC_READ_INPUT;

                    // An unrecognised code after a matching address byte is dropped, and scanning
                    // resumes with the next byte.
                    if (!exception && !shortResp && !fixedResp) continue;

                    // An exception reply is five bytes: address, code with the high bit set,
                    // exception code and two check bytes.
                    if (exception)
                    {
                        raw = new byte[5]; raw[0] = (byte)b; raw[1] = (byte)fc;
                        for (int i = 2; i < 5; i++)
                        {
                            int v = sp.ReadByte();
                            if (v < 0) { err = "接收超时（异常帧不完整）"; return false; }
                            raw[i] = (byte)v;
                        }
                    }
                    else if (shortResp)
                    {
                        raw = new byte[8]; raw[0] = (byte)b; raw[1] = (byte)fc;
                        for (int i = 2; i < 8; i++)
                        {
                            int v = sp.ReadByte();
                            if (v < 0) { err = "接收超时（响应帧不完整）"; return false; }
                            raw[i] = (byte)v;
                        }
                    }
                    else
                    {
                        int byteCount = sp.ReadByte();
                        if (byteCount < 0) { err = "接收超时（无字节计数）"; return false; }
                        // The length is the byte count plus address, code, count and two check
                        // bytes. Example: an 03 read of 17 registers has a count of 34, so the
                        // frame is 39 bytes.
                        raw = new byte[byteCount + 5];
                        raw[0] = (byte)b; raw[1] = (byte)fc; raw[2] = (byte)byteCount;
                        for (int i = 3; i < byteCount + 5; i++)
                        {
                            int v = sp.ReadByte();
                            if (v < 0) { err = "接收超时（数据帧不完整）"; return false; }
                            raw[i] = (byte)v;
                        }
                    }
                    return true;
                }
            }
            catch (TimeoutException) { err = "接收超时"; return false; }
            catch (Exception ex) { err = "串口错误：" + ex.Message; return false; }
        }

        // ==================== 界面刷新 ====================
        void UpdateGrid()
        {
            if (grid.InvokeRequired) { grid.BeginInvoke((MethodInvoker)UpdateGrid); return; }
            grid.Rows.Clear();
            if (currentValues.Count == 0) return;
            string fmt = cmbFmt.SelectedItem == null ? "DEC" : cmbFmt.SelectedItem.ToString();

            if (currentIsCoil)
            {
                for (int i = 0; i < currentValues.Count; i++)
                    grid.Rows.Add((currentStart + i).ToString(), "", currentValues[i].ToString(), currentValues[i].ToString());
                return;
            }

            if (fmt == "FLOAT")
            {
                // Each row joins the two registers big-endian (first register high) into one
                // IEEE754 float. BitConverter.ToSingle reads little-endian, so the bytes go in
                // from the lowest.
                for (int i = 0; i + 1 < currentValues.Count; i += 2)
                {
                    int addr = currentStart + i;
                    float f = BitConverter.ToSingle(new byte[] {
                        (byte)currentValues[i + 1], (byte)(currentValues[i + 1] >> 8),
                        (byte)currentValues[i], (byte)(currentValues[i] >> 8) }, 0);
                    grid.Rows.Add(addr + "~" + (addr + 1), ChanName(addr), f.ToString("G6"), currentValues[i].ToString("X4") + " " + currentValues[i + 1].ToString("X4"));
                }
            }
            else if (fmt == "DWORD")
            {
                for (int i = 0; i + 1 < currentValues.Count; i += 2)
                {
                    int addr = currentStart + i;
                    // The first register forms the upper 16 bits. Example: 0x0001 and 0x0002 give
                    // 65538.
                    uint d = ((uint)currentValues[i] << 16) | (uint)currentValues[i + 1];
                    grid.Rows.Add(addr + "~" + (addr + 1), ChanName(addr), d.ToString(), currentValues[i].ToString("X4") + " " + currentValues[i + 1].ToString("X4"));
                }
            }
            else
            {
                for (int i = 0; i < currentValues.Count; i++)
                {
                    int v = currentValues[i];
                    int addr = currentStart + i;
                    string disp;
                    if (fmt == "HEX") disp = v.ToString("X4");
                    else if (fmt == "SIGNED") disp = ((short)v).ToString();
                    else disp = v.ToString();
                    // 按通道量程换算工程值显示（量程由“量程设定”配置）
                    string engValue = RangeConfig.Format(addr, v);
                    grid.Rows.Add(addr.ToString(), ChanName(addr), engValue, disp);
                }
            }
            // 照度组合显示
            if (currentStart == 0 && currentValues.Count >= 12)
            {
                long lux = currentValues[10] * 65536L + currentValues[11];
                int row = grid.Rows.Add("10+11", "照度(LUX)", lux.ToString(), "");
                grid.Rows[row].DefaultCellStyle.BackColor = Color.FromArgb(234, 242, 232);
                grid.Rows[row].DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 238, 216);
            }
        }

        /// <summary>刷新右侧 03 功能码数据表（17 个寄存器，与 04 区格式一致）。</summary>
        void UpdateGridAux()
        {
            if (gridAux.InvokeRequired) { gridAux.BeginInvoke((MethodInvoker)UpdateGridAux); return; }
            gridAux.Rows.Clear();
            if (auxValues.Count == 0) return;
            string fmt = cmbFmt.SelectedItem == null ? "DEC" : cmbFmt.SelectedItem.ToString();

            if (fmt == "FLOAT")
            {
                for (int i = 0; i + 1 < auxValues.Count; i += 2)
                {
                    float f = BitConverter.ToSingle(new byte[] {
                        (byte)auxValues[i + 1], (byte)(auxValues[i + 1] >> 8),
                        (byte)auxValues[i], (byte)(auxValues[i] >> 8) }, 0);
                    gridAux.Rows.Add((auxStart + i) + "~" + (auxStart + i + 1), AuxName(auxStart + i), f.ToString("G6"));
                }
            }
            else if (fmt == "DWORD")
            {
                for (int i = 0; i + 1 < auxValues.Count; i += 2)
                {
                    uint d = ((uint)auxValues[i] << 16) | (uint)auxValues[i + 1];
                    gridAux.Rows.Add((auxStart + i) + "~" + (auxStart + i + 1), AuxName(auxStart + i), d.ToString());
                }
            }
            else
            {
                for (int i = 0; i < auxValues.Count; i++)
                {
                    int v = auxValues[i];
                    string disp = fmt == "HEX" ? v.ToString("X4") : (fmt == "SIGNED" ? ((short)v).ToString() : v.ToString());
                    gridAux.Rows.Add((auxStart + i).ToString(), AuxName(auxStart + i), disp);
                }
            }
        }

        /// <summary>
        /// Any thread can log. Moving the selection to the end first makes the colour apply only to
        /// the appended line. Each line is stamped to the millisecond.
        /// </summary>
        void AppendLog(string text, Color color)
        {
            if (logBox.InvokeRequired) { logBox.BeginInvoke((MethodInvoker)(() => AppendLog(text, color))); return; }
            logBox.SelectionStart = logBox.TextLength;
            logBox.SelectionColor = color;
            logBox.AppendText("[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + text + "\n");
            logBox.ScrollToCaret();
        }

        void SetPollBtn(bool on)
        {
            // Called from the comm thread, so the change is posted to the UI thread.
            if (btnPoll.InvokeRequired) { BeginInvoke((MethodInvoker)(() => SetPollBtn(on))); return; }
            btnPoll.Text = on ? "停止轮询" : "开始轮询";
        }

        void Msg(string text)
        {
            MessageBox.Show(this, text, "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // ==================== 按钮动作 ====================
        void ReadOnce()
        {
            int slave, fc, start, qty, interval;
            if (!TryReadParams(out slave, out fc, out start, out qty, out interval)) return;
            if (!CheckConnected()) return;
            Enqueue(new CommCmd { Type = 0, Slave = slave, Fc = fc, Start = start, Qty = qty });
        }

        /// <summary>
        /// The button text changes only when the comm thread handles the queued start or stop,
        /// through SetPollBtn.
        /// </summary>
        void TogglePoll()
        {
            if (!CheckConnected()) return;
            if (pollOn)
            {
                Enqueue(new CommCmd { Type = 3 });
            }
            else
            {
                int slave, fc, start, qty, interval;
                if (!TryReadParams(out slave, out fc, out start, out qty, out interval)) return;
                Enqueue(new CommCmd { Type = 2, Slave = slave, Fc = fc, Start = start, Qty = qty, Interval = interval });
            }
        }

        /// <summary>
        /// Checks the slave, address and values for the selected write code, then queues a type-1
        /// command. Multi-value input is split on commas and empty entries are skipped. Example:
        /// "5,,6" for 16 gives [5,6], and "1, off, on" for 15 gives [1,0,1].
        /// </summary>
        void WriteValues()
        {
            int slave;
            if (!int.TryParse(entSlave.Text, out slave) || slave < 1 || slave > 247) { Msg("从站地址范围 1~247"); return; }
            int wAddr;
            if (!int.TryParse(entWAddr.Text, out wAddr) || wAddr < 0) { Msg("写地址无效"); return; }
            int wFc = FcFromText(cmbWfc.Text, FC_WRITE_REG);

            int[] vals;
            string sval = entWVal.Text.Trim();
            if (wFc == FC_WRITE_REG)
            {
                int v; if (!int.TryParse(sval, out v) || v < 0 || v > 65535) { Msg("寄存器值范围 0~65535"); return; }
                vals = new int[] { v };
            }
            else if (wFc == FC_WRITE_COIL)
            {
                // IsOn maps any unrecognised text to 0 (off), so a single-coil write never fails
                // validation.
                vals = new int[] { IsOn(sval) ? 1 : 0 };
            }
            else
            {
                var list = new List<int>();
                foreach (var p in sval.Split(','))
                {
                    string t = p.Trim();
                    if (t.Length == 0) continue;
                    if (wFc == FC_WRITE_MULTI_REGS)
                    {
                        int v; if (!int.TryParse(t, out v) || v < 0 || v > 65535) { Msg("寄存器值范围 0~65535"); return; }
                        list.Add(v);
                    }
                    else
                    {
                        list.Add(IsOn(t) ? 1 : 0);
                    }
                }
                if (list.Count == 0) { Msg("请输入要写入的值列表"); return; }
                // These caps keep a multi-write within the sizes a single request frame can carry.
                if (wFc == FC_WRITE_MULTI_REGS && list.Count > 123) { Msg("一次最多写 123 个寄存器"); return; }
                if (wFc == FC_WRITE_MULTI_COILS && list.Count > 1968) { Msg("一次最多写 1968 个线圈"); return; }
                vals = list.ToArray();
            }

            // The connection is checked last, after all input messages have had a chance to
            // appear.
            if (!CheckConnected()) return;
            Enqueue(new CommCmd { Type = 1, Slave = slave, WFc = wFc, WAddr = wAddr, WValues = vals });
        }

        bool CheckConnected()
        {
            if (sp == null || !sp.IsOpen) { Msg("请先连接设备"); return false; }
            return true;
        }

        void Enqueue(CommCmd cmd)
        {
            lock (queueLock) cmdQueue.Enqueue(cmd);
        }

        /// <summary>
        /// Validates every read parameter. An unparsable function-code text defaults to 03. Bit
        /// reads allow 1–2000 items and register reads 1–125.
        /// </summary>
        bool TryReadParams(out int slave, out int fc, out int start, out int qty, out int interval)
        {
            slave = fc = start = qty = interval = 0;
            if (!int.TryParse(entSlave.Text, out slave) || slave < 1 || slave > 247)
            {
                Msg("从站地址范围 1~247"); return false;
            }
            fc = FcFromText(cmbFc.Text, FC_READ_HOLDING);
            if (!int.TryParse(entAddr.Text, out start) || start < 0) { Msg("起始地址无效"); return false; }
            if (!int.TryParse(entQty.Text, out qty)) { Msg("数量无效"); return false; }
            if (fc == FC_READ_COILS || fc == FC_READ_DISCRETE)
            {
                if (qty < 1 || qty > 2000) { Msg("线圈数量范围 1~2000"); return false; }
            }
            else
            {
                if (qty < 1 || qty > 125) { Msg("寄存器数量范围 1~125"); return false; }
            }
            if (!int.TryParse(entInterval.Text, out interval) || interval < 100) { Msg("轮询间隔最小 100ms"); return false; }
            return true;
        }

        /// <summary>
        /// Takes the number before the first space. "04 读输入寄存器" gives 4. Text with no space, or
        /// starting with a space, gives def.
        /// </summary>
        static int FcFromText(string text, int def)
        {
            if (string.IsNullOrEmpty(text)) return def;
            int space = text.IndexOf(' ');
            if (space <= 0) return def;
            int v;
            return int.TryParse(text.Substring(0, space), out v) ? v : def;
        }

        /// <summary>
        /// Case-insensitive, so "ON", "True", "1" and "开" all count as on. Everything else is off.
        /// </summary>
        static bool IsOn(string s)
        {
            string t = s.Trim().ToLower();
            return t == "1" || t == "on" || t == "true" || t == "开";
        }

        // 通讯命令
        class CommCmd
        {
            public int Type; // 0=单次, 1=写, 2=轮询, 3=停止
            public int Slave, Fc, Start, Qty, Interval;
            public int WAddr, WFc;
            public int[] WValues;
        }
    }
}
