/*
 * Provides the calibration dialog and the help dialog of the weather-board setup tool. CalibForm
 * shows a 16-row grid in which row i stands for holding register 34 + 2i (zero correction) and 35
 * + 2i (full-scale correction). On opening, it fills the fixed columns and reads all 32 registers
 * through the owning MainForm's CalibRead. Each write goes through owner.CalibWriteReg one
 * register at a time. An edited value stays in a "new value" column until its write succeeds, then
 * moves into the matching "current" column and the edit cell is cleared. HelpForm only shows a
 * fixed read-only text with a close button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace WelvoNex
{
    // 调试标定页（03 区 34~65，零点/满度修正）
    internal class CalibForm : Form
    {
        /// <summary>
        /// First register of the block; channel i uses BASE_ADDR + 2i for zero and the next
        /// register for full scale, so channel 15 ends at 34 + 30 + 1 = 65.
        /// </summary>
        private const int BASE_ADDR = 34;
        /// <summary>
        /// Number of grid rows and register pairs; ReadAll asks for 32 registers, which is 2 ×
        /// CH_COUNT written out as a literal.
        /// </summary>
        private const int CH_COUNT = 16;
        /// <summary>
        /// Row labels indexed by channel number; it needs at least CH_COUNT entries because
        /// LoadInitial indexes it from 0 to CH_COUNT - 1 and the write methods reuse these names in
        /// status text.
        /// </summary>
        private static readonly string[] Names = new string[]
        {
            "ai0 / ch0 模拟通道1", "ai1 / ch1 模拟通道2", "ai2 / ch2 模拟通道3",
            "ai3 / ch3 模拟通道4", "ai4 / ch4 模拟通道5", "ai5 / ch5 模拟通道6",
            "4线pt100 / ch6", "电源电压 / ch7", "温度 / ch8", "湿度 / ch9",
            "照度高 / ch10", "照度低 / ch11", "气压 / ch12", "co2 / ch13",
            "雨量 / ch14", "心跳 / ch15"
        };
        /// <summary>
        /// Colours shared by the header, the primary buttons, error text, the background and the
        /// selected row.
        /// </summary>
        private static readonly Color C_BRAND = Color.FromArgb(16, 102, 58);
        private static readonly Color C_GREEN = Color.FromArgb(62, 132, 66);
        private static readonly Color C_RED = Color.FromArgb(198, 40, 40);
        private static readonly Color C_BG = Color.FromArgb(243, 247, 241);
        private static readonly Color C_SEL = Color.FromArgb(222, 238, 216);

        /// <summary>
        /// Supplies the window icon and performs every register read and write; this form keeps no
        /// connection of its own, so the owner must already be connected.
        /// </summary>
        private readonly MainForm owner;
        private DataGridView gridC;
        private Label statusLbl;

        /// <summary>
        /// Builds the controls before LoadInitial runs, because LoadInitial adds rows to gridC and
        /// ReadAll writes to statusLbl, and both are created in BuildUi.
        /// </summary>
        public CalibForm(MainForm owner)
        {
            this.owner = owner;
            Text = "调试标定 — 3号区零点/满度修正（地址 34~65）";
            ClientSize = new Size(820, 640);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = C_BG;
            Font = new Font("Microsoft YaHei", 9F);
            Icon = owner.Icon;
            BuildUi();
            LoadInitial();
        }

        private void BuildUi()
        {
            Panel top = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = C_BRAND };
            Label tip = new Label
            {
                Text = "3号区 零点/满度修正：零点=有符号整数（如 -536）；满度=寄存器整数（0.7539 填 7539）。修改“新值”后点写入。",
                ForeColor = Color.White, BackColor = C_BRAND, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0),
                Font = new Font("Microsoft YaHei", 9F)
            };
            top.Controls.Add(tip);
            Controls.Add(top);
            Panel status = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = C_BG };
            statusLbl = new Label
            {
                Text = "打开窗口自动读取；先连接设备再打开本页。", ForeColor = Color.FromArgb(51, 102, 51),
                BackColor = C_BG, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0)
            };
            status.Controls.Add(statusLbl);
            Controls.Add(status);
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 42, BackColor = C_BG };
            // Buttons are placed at fixed x positions inside the 42-pixel bottom panel; each
            // handler calls one of the read or write methods below.
            bottom.Controls.Add(MakeBtn("读取全部", 12, 250, false,
                (s, e) => { ReadAll(); }));
            bottom.Controls.Add(MakeBtn("写入选中行", 274, 130, true,
                (s, e) => { WriteSelected(); }));
            bottom.Controls.Add(MakeBtn("全部写入", 416, 130, true,
                (s, e) => { WriteAll(); }));
            Button swBtn = new Button
            {
                Text = "打开标定开关", Left = 558, Top = 8, Width = 150, Height = 27,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(230, 140, 40),
                ForeColor = Color.White, Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold)
            };
            swBtn.FlatAppearance.BorderSize = 1;
            // Uses its own orange style; clicking it only writes the switch register and touches
            // no correction register.
            swBtn.Click += delegate { OpenCalibSwitch(); };
            bottom.Controls.Add(swBtn);
            Controls.Add(bottom);
            // Only the two "new value" columns stay editable; editing starts on a keystroke or F2,
            // so a single click just selects the row that WriteSelected acts on.
            gridC = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Font = new Font("Microsoft YaHei", 9F), EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2
            };
            gridC.DefaultCellStyle.SelectionBackColor = C_SEL;
            gridC.DefaultCellStyle.SelectionForeColor = Color.Black;
            // Column order fixes the cell indexes used elsewhere: 2 = zv, 3 = znew, 5 = fv, 6 =
            // fnew. ReadAll and both write methods address cells by these positions, so inserting
            // or reordering columns here breaks them.
            gridC.Columns.Add("ch", "通道");
            gridC.Columns.Add("za", "零点修正地址");
            gridC.Columns.Add("zv", "零点修正(当前)");
            gridC.Columns.Add("znew", "零点(新值)");
            gridC.Columns.Add("fa", "满度修正地址");
            gridC.Columns.Add("fv", "满度修正(当前)");
            gridC.Columns.Add("fnew", "满度(新值)");
            gridC.Columns["ch"].Width = 150;
            gridC.Columns["za"].Width = 100;
            gridC.Columns["zv"].Width = 110;
            gridC.Columns["znew"].Width = 90;
            gridC.Columns["fa"].Width = 100;
            gridC.Columns["fv"].Width = 110;
            gridC.Columns["fnew"].Width = 90;
            gridC.Columns["ch"].ReadOnly = true;
            gridC.Columns["za"].ReadOnly = true;
            gridC.Columns["zv"].ReadOnly = true;
            gridC.Columns["fa"].ReadOnly = true;
            gridC.Columns["fv"].ReadOnly = true;
            gridC.DefaultCellStyle.BackColor = Color.White;
            gridC.Columns["ch"].DefaultCellStyle.Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold);
            gridC.Columns["ch"].DefaultCellStyle.ForeColor = Color.FromArgb(51, 102, 51);
            // Shows "-" in an empty zero-current cell. Header cells (RowIndex -1) are skipped.
            // Only the zv column is handled here; fv gets "-" from the values set in LoadInitial
            // and ReadAll.
            gridC.CellFormatting += delegate(object s, DataGridViewCellFormattingEventArgs e)
            {
                if (e.RowIndex < 0) { return; }
                if (gridC.Columns[e.ColumnIndex].Name == "zv" && e.Value == null) { e.Value = "-"; }
            };
            Controls.Add(gridC);
            // BringToFront puts the grid at the front of the z-order, which makes it the last
            // control docked, so its Fill takes only the area left between the header and the
            // bottom panels.
            gridC.BringToFront();
        }

        /// <summary>
        /// Primary buttons get a green fill with white bold text, others a white fill with regular
        /// dark text; all sit at Top 8 with height 27.
        /// </summary>
        private Button MakeBtn(string text, int x, int w, bool primary, EventHandler click)
        {
            Button b = new Button
            {
                Text = text, Left = x, Top = 8, Width = w, Height = 27, FlatStyle = FlatStyle.Flat,
                BackColor = primary ? C_GREEN : Color.White,
                ForeColor = primary ? Color.White : Color.FromArgb(40, 40, 40),
                Font = new Font("Microsoft YaHei", 9F, primary ? FontStyle.Bold : FontStyle.Regular)
            };
            b.FlatAppearance.BorderSize = 1;
            b.Click += click;
            return b;
        }

        /// <summary>
        /// Adds one row per channel with its two register addresses (row 3 gets 40 and 41), "-" in
        /// the current cells and empty new-value cells, then reads the device once. Row index
        /// equals channel index, and the write methods rely on that.
        /// </summary>
        private void LoadInitial()
        {
            for (int i = 0; i < CH_COUNT; i++)
            {
                int za = BASE_ADDR + i * 2;
                int fa = za + 1;
                gridC.Rows.Add(Names[i], za.ToString(), "-", "", fa.ToString(), "-", "");
            }
            ReadAll();
        }

        private void ReadAll()
        {
            statusLbl.ForeColor = Color.FromArgb(102, 102, 102);
            statusLbl.Text = "读取中…";
            // Lets the "reading" text paint before CalibRead blocks the UI thread.
            Application.DoEvents();
            string err;
            List<int> vals = owner.CalibRead(BASE_ADDR, 32, out err);
            // On a null result the grid keeps its previous values and only the status line
            // changes.
            if (vals == null) { statusLbl.ForeColor = C_RED; statusLbl.Text = "读取失败：" + err; return; }
            for (int i = 0; i < CH_COUNT; i++)
            {
                // Values come back in address order, so channel i's zero is at index 2i and its
                // full scale at 2i + 1; if fewer than 32 values return, the missing cells show
                // "-".
                int a = i * 2, b = i * 2 + 1;
                string zv = "-", fv = "-";
                // Zero is cast to short so it shows signed, e.g. a register holding 65000 shows as
                // -536; full scale is shown unsigned.
                if (a < vals.Count) { zv = ((short)vals[a]).ToString(); }
                if (b < vals.Count) { fv = vals[b].ToString(); }
                gridC.Rows[i].Cells[2].Value = zv;
                gridC.Rows[i].Cells[5].Value = fv;
            }
            statusLbl.ForeColor = Color.FromArgb(51, 102, 51);
            // The count is capped at 32, and the end address 65 is a fixed literal rather than
            // derived from BASE_ADDR.
            statusLbl.Text = "读取成功：" + Math.Min(vals.Count, 32) + " 个寄存器（地址 " + BASE_ADDR + "~" + 65 + "）";
        }

        /// <summary>
        /// Writes 0x0328 to register 0, which the success message reports as 808, and shows the
        /// outcome; no read follows.
        /// </summary>
        private void OpenCalibSwitch()
        {
            string err;
            if (!owner.CalibWriteReg(0, 0x0328, out err))
            { statusLbl.ForeColor = C_RED; statusLbl.Text = "打开标定开关失败：" + err; }
            else { statusLbl.ForeColor = Color.FromArgb(51, 102, 51); statusLbl.Text = "标定开关已打开（03 区地址 0 写入 808）"; }
        }

        /// <summary>
        /// Handles the current row only: zero first, then full scale, and a blank cell skips that
        /// half. Any parse or write failure returns at once, so if the zero write succeeds and the
        /// full-scale write fails, the zero stays written and its edit cell is already cleared.
        /// </summary>
        private void WriteSelected()
        {
            if (gridC.CurrentRow == null) { statusLbl.Text = "请先选中一行"; return; }
            DataGridViewRow row = gridC.CurrentRow;
            int i = row.Index;
            int za = BASE_ADDR + i * 2;
            int fa = za + 1;
            bool any = false;
            // A cell that was never edited has a null Value, which becomes an empty string and
            // counts as nothing to write.
            string zText = (row.Cells[3].Value ?? "").ToString().Trim();
            if (zText.Length > 0)
            {
                short z; string err;
                // Accepts -32768..32767; the cast to ushort keeps the bit pattern, e.g. -536 is
                // sent as 65000.
                if (!short.TryParse(zText, out z)) { statusLbl.ForeColor = C_RED; statusLbl.Text = "零点新值无效（有符号 16 位整数，如 -536）"; return; }
                if (!owner.CalibWriteReg(za, (ushort)z, out err)) { statusLbl.ForeColor = C_RED; statusLbl.Text = "零点写入失败：" + err; return; }
                row.Cells[2].Value = z.ToString(); row.Cells[3].Value = ""; any = true;
            }
            string fText = (row.Cells[6].Value ?? "").ToString().Trim();
            if (fText.Length > 0)
            {
                int f; string err;
                // Full scale is entered ×10000 as a plain integer, e.g. 0.7539 becomes 7539, and
                // must fit 0..65535; it is passed on as an int.
                if (!int.TryParse(fText, out f) || f < 0 || f > 65535) { statusLbl.ForeColor = C_RED; statusLbl.Text = "满度新值无效（0~65535，如 7539 表示 0.7539）"; return; }
                if (!owner.CalibWriteReg(fa, f, out err)) { statusLbl.ForeColor = C_RED; statusLbl.Text = "满度写入失败：" + err; return; }
                row.Cells[5].Value = f.ToString(); row.Cells[6].Value = ""; any = true;
            }
            // If neither cell had text, nothing was sent and the status turns grey.
            statusLbl.ForeColor = any ? Color.FromArgb(51, 102, 51) : Color.FromArgb(120, 120, 120);
            statusLbl.Text = any ? "写入成功（" + Names[i] + "）" : "该行没有填写新值";
        }
        /// <summary>
        /// Walks all 16 rows in order and, unlike WriteSelected, keeps going after a failure.
        /// okCount counts registers written, not rows, and failMsg keeps only the last failure, so
        /// earlier failures are not reported.
        /// </summary>
        private void WriteAll()
        {
            int okCount = 0; string failMsg = null;
            for (int i = 0; i < CH_COUNT; i++)
            {
                DataGridViewRow row = gridC.Rows[i];
                int za = BASE_ADDR + i * 2, fa = za + 1;
                string zText = (row.Cells[3].Value ?? "").ToString().Trim();
                string fText = (row.Cells[6].Value ?? "").ToString().Trim();
                if (zText.Length > 0)
                {
                    short z; string err;
                    // continue skips the rest of this row, so a bad or failed zero value also
                    // leaves that row's full-scale value unsent and still in its edit cell.
                    if (!short.TryParse(zText, out z)) { failMsg = Names[i] + " 零点新值无效"; continue; }
                    if (!owner.CalibWriteReg(za, (ushort)z, out err)) { failMsg = Names[i] + " 零点：" + err; continue; }
                    row.Cells[2].Value = z.ToString(); row.Cells[3].Value = ""; okCount++;
                }
                if (fText.Length > 0)
                {
                    int f; string err;
                    if (!int.TryParse(fText, out f) || f < 0 || f > 65535) { failMsg = Names[i] + " 满度新值无效"; continue; }
                    if (!owner.CalibWriteReg(fa, f, out err)) { failMsg = Names[i] + " 满度：" + err; continue; }
                    row.Cells[5].Value = f.ToString(); row.Cells[6].Value = ""; okCount++;
                }
            }
            // With no failure, the message gives the total count, e.g. two rows with both values
            // filled report 4 registers.
            if (failMsg == null)
            { statusLbl.ForeColor = Color.FromArgb(51, 102, 51); statusLbl.Text = "全部写入完成，共写 " + okCount + " 个寄存器"; }
            else
            { statusLbl.ForeColor = C_RED; statusLbl.Text = "部分失败：" + failMsg + "（已成功 " + okCount + " 个）"; }
        }
    }

    // 使用说明窗口（可滚动富文本）
    internal class HelpForm : Form
    {
        /// <summary>
        /// Same colours as CalibForm, repeated here for the header, close button and background.
        /// </summary>
        private static readonly Color C_BRAND = Color.FromArgb(16, 102, 58);
        private static readonly Color C_GREEN = Color.FromArgb(62, 132, 66);
        private static readonly Color C_BG = Color.FromArgb(243, 247, 241);

        /// <summary>
        /// Plain text with \n line breaks; its tables are lined up with spaces, and the text box
        /// has WordWrap off, so lines are never broken.
        /// </summary>
        private const string Content =
            "北京昆仑志成 · 专用气象板调试工具 V1.0\n" +
            "══════════════════════════════════════════════════\n" +
            "\n" +
            "【软件定位】\n" +
            "本工具为昆仑志成气象主板专用：04 区输入寄存器固定 20 个（地址 0~19），\n" +
            "03 区保持寄存器固定 17 项（0~16），01 继电器 4 路按钮输出，02 状态单独成表。\n" +
            "\n" +
            "【软件功能】\n" +
            "  · 读取：01 读线圈 / 02 读离散输入 / 03 读保持寄存器 / 04 读输入寄存器\n" +
            "  · 写入：05 写单个线圈 / 06 写单个寄存器 / 15 写多个线圈 / 16 写多个寄存器\n" +
            "  · 周期轮询：按设定间隔自动连续读取，实时刷新\n" +
            "  · 显示格式：DEC / HEX / SIGNED / FLOAT / DWORD\n" +
            "  · 通信日志：TX/RX 十六进制帧、CRC 校验、设备异常码解析\n" +
            "  · 独立页面：量程设定、配置字、调试标定、使用说明\n" +
            "\n" +
            "【快速上手】\n" +
            "  1. USB 转 RS485 串口线连接气象主板，在“串口设置”中选择端口\n" +
            "     （常见 9600，8 数据位，无校验，1 停止位）\n" +
            "  2. 点【连接设备】，状态变为“● 已连接”\n" +
            "  3. 读取设置：从站地址 1、功能码 04 读输入寄存器、起始地址 0、\n" +
            "     数量 20（本软件已固定为只读，不可改动）\n" +
            "  4. 点【读取一次】查看数据，或【开始轮询】持续刷新（间隔默认 1000ms）\n" +
            "  5. 顶栏可勾选“同时读03保持寄存器”“同时读01/02状态”，三组数据同屏对比\n" +
            "  6. 写操作：选写功能码、填地址和值，点【写入】（多值用英文逗号分隔）\n" +
            "\n" +
            "【04 区通道表（20 项，地址 0~19）】\n" +
            "   0  Iin_CH0           5  Iin_CH5           10 照度高\n" +
            "   1  Iin_CH1           6  4线PT100          11 照度低\n" +
            "   2  Iin_CH2           7  电源电压           12 大气压力\n" +
            "   3  Iin_CH3           8  温度               13 co2\n" +
            "   4  Iin_CH4           9  湿度               14 翻斗雨量\n" +
            "                                            15 风速\n" +
            "                                            16 风速2分钟平均\n" +
            "                                            17 风速10分钟平均\n" +
            "                                            18 温度2分钟平均\n" +
            "                                            19 温度10分钟平均\n" +
            "\n" +
            "  ※ 原来 20~23 的“空”位已去掉；心跳包在地址 24，超出本表 0~19 范围，\n" +
            "    如需心跳包请单独读取地址 24。\n" +
            "  ※ 表尾另有一行浅绿色的“照度(LUX)”，是软件自动合成的派生行：\n" +
            "    照度 = 照度高(地址10) × 65536 + 照度低(地址11)，不占 20 个通道名额。\n" +
            "\n" +
            "【03 区保持寄存器（17 项，地址 0~16）】\n" +
            "   0  参数锁          1  usb端口地址1      2  usb端口波特率1\n" +
            "   3  usb端口校验核1   4  串口2地址         5  串口2波特率\n" +
            "   6  串口2校验核      7  串口3地址         8  串口3波特率\n" +
            "   9  串口3校验核     10  串口4地址        11  串口4波特率\n" +
            "  12  串口4校验核     13  照度系数         14  配置字\n" +
            "  15  硬件版本号      16  软件版本号\n" +
            "\n" +
            "【01 继电器输出（4 路按钮）】\n" +
            "  右侧“01 继电器输出(4路)”面板，4 个按钮对应线圈地址 0 / 1 / 2 / 3，\n" +
            "  用功能码 05 写单个线圈：点击取反，吸合显示“开 ON”（深绿），\n" +
            "  释放显示“关 OFF”（灰）。勾选“同时读01/02状态”时，读回的线圈值\n" +
            "  会同步刷新按钮状态；未连接时点按钮会提示“请先连接设备后再操作”。\n" +
            "\n" +
            "【02 状态表（离散输入）】\n" +
            "  功能码 02 读到的离散输入逐位显示在最右侧“02 状态”表（地址 | 状态）。\n" +
            "\n" +
            "【量程设定页】\n" +
            "  主界面顶栏【量程设定】进入，分上下两块：\n" +
            "  · CH0~CH5 模拟量：原始零点 / 原始满度 → 工程零点 / 工程满度\n" +
            "      原始侧填设备给的原始范围（0~20000，或 4000~20000 对应 4~20mA）；\n" +
            "      工程侧填这一段对应的量程值。\n" +
            "      例：原始 4000~20000、工程 0~100 → 原始 12000 显示 50；\n" +
            "          原始与工程都填 0~20000 即为 1:1 原样显示。\n" +
            "      公式：值 = 工程零 + (原始 - 原始零) × (工程满 - 工程零) / (原始满 - 原始零)\n" +
            "  · 其余 14 通道：填倍数，出厂默认：\n" +
            "      4线PT100 ×0.1 ℃      电源电压 ×0.01 V     温度 ×0.1 ℃\n" +
            "      湿度 ×0.1 %RH         照度高/低 ×1 LUX     大气压力 ×0.1 hPa\n" +
            "      co2 ×0.1 ppm          翻斗雨量 ×0.1 mm      风速/两个平均 ×0.1 m/s\n" +
            "      温度2分钟/10分钟平均 ×0.1 ℃\n" +
            "  · “单位”列可自行改名（如把 ℃ 换成 ℉ 只改文字，不改换算）\n" +
            "  · 负数通道：设备寄存器是 16 位，原始值 > 32767 时按有符号解释参与换算（照度低除外）\n" +
            "    （例：65383 即 -153，乘以 0.1 得到 -15.3℃），负温度、负气压都能正确显示\n" +
            "  · 【保存并应用】写入程序目录 RangeConfig.ini，主界面立即按新值刷新；\n" +
            "    配置随 exe 一起放在程序目录，复制到别的电脑时一并复制即可。\n" +
            "  · 有改动没保存就点【关闭】，会弹窗提示确认，避免白改。\n" +
            "\n" +
            "【主表四列的读法】\n" +
            "    通道名称 | 地址 | 数值(工程) | 原始\n" +
            "  · “数值(工程)”列永远按量程设定换算后的工程量显示 ——\n" +
            "    切换 DEC / HEX / SIGNED / FLOAT / DWORD 都不会丢换算；\n" +
            "  · “原始”列始终是寄存器原值（HEX 格式时显示 4 位十六进制，\n" +
            "    FLOAT / DWORD 显示两个寄存器的十六进制）。\n" +
            "\n" +
            "【调试标定页】\n" +
            "  主界面左下角【调试标定】进入，03 区 34~65 共 16 通道零点/满度修正：\n" +
            "   34 通道1零点   35 通道1满度    36 通道2零点   37 通道2满度\n" +
            "   38 通道3零点   39 通道3满度    40 通道4零点   41 通道4满度\n" +
            "   42 通道5零点   43 通道5满度    44 通道6零点   45 通道6满度\n" +
            "   46 通道7零点   47 通道7满度    48 通道8零点   49 通道8满度\n" +
            "   50 通道9零点（温度）  51 满度\n" +
            "   52 通道10零点（湿度） 53 满度\n" +
            "   54 通道11零点  55 满度\n" +
            "   56 通道12零点（照度） 57 满度\n" +
            "   58 通道13零点（气压） 59 满度\n" +
            "   60 通道14零点（co2）  61 满度\n" +
            "   62 通道15零点（雨量） 63 满度\n" +
            "  · 零点修正填有符号整数（如 -536）；满度修正按 ×10000 整数填（0.7539 → 7539）\n" +
            "  · 改值后点【写入选中行】或【全部写入】\n" +
            "  · 改标定值前先点【打开标定开关】（03 区地址 0 写 808）\n" +
            "\n" +
            "【配置字页】\n" +
            "  主界面顶栏【配置字】进入，按 bit 勾选自动算出配置字，写入 03 区地址 14：\n" +
            "    bit0(0x01/1)   温湿度\n" +
            "    bit1(0x02/2)   照度（照度高、照度低）\n" +
            "    bit2(0x04/4)   大气压力\n" +
            "    bit3(0x08/8)   CO₂\n" +
            "    bit4(0x10/16)  翻斗雨量\n" +
            "    bit5(0x20/32)  预留位，置 1 无效果\n" +
            "    bit6(0x40/64)  预留位，置 1 无效果\n" +
            "    bit7(0x80/128) 打包组：CH0~CH5 模拟量 + 4线PT100 + 电源电压\n" +
            "  规则：bit = 1 → 屏蔽；bit = 0 → 启用。常用值：\n" +
            "    0（全部开启）、10（屏蔽照度+CO₂）、106、149\n" +
            "  写入前软件自动先向 03 区地址 0 写 808 解锁，再写地址 14。\n" +
            "\n" +
            "【显示格式说明】\n" +
            "  · FLOAT：相邻两个寄存器按 IEEE754 大端合并为一个 32 位浮点数\n" +
            "  · DWORD：相邻两个寄存器合并为一个 32 位无符号整数\n" +
            "  · SIGNED：按 16 位有符号整数显示（可显示负值）\n" +
            "\n" +
            "【故障提示】\n" +
            "  · 打不开串口：端口被其他软件占用，或未安装 USB 转串口驱动\n" +
            "  · 设备无响应：波特率 / 校验 / 从站地址不匹配\n" +
            "  · CRC 校验失败：设备主动上报帧混入，软件已自动跳帧重同步，重试即可\n" +
            "  · 图标未更新：Windows 图标缓存，按 F5 刷新桌面或重启资源管理器\n" +
            "\n" +
            "【文件说明】\n" +
            "  · 复制到其他电脑只需本 exe 一个文件即可运行\n" +
            "    （Win10/11 自带 .NET Framework 4.x，无需安装运行库）\n" +
            "  · 量程设定保存在同目录 RangeConfig.ini；换电脑若没带此文件，\n" +
            "    则按出厂默认倍数显示，重新在量程设定页保存一次即可\n";

        /// <summary>
        /// appIcon may be null, in which case the form keeps its default icon.
        /// </summary>
        public HelpForm(Icon appIcon)
        {
            Text = "使用说明 — 北京昆仑志成 专用气象板调试工具 V1.0";
            ClientSize = new Size(700, 700);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = C_BG;
            Font = new Font("Microsoft YaHei", 9F);
            if (appIcon != null) { Icon = appIcon; }

            // Read-only with URL detection off, so the text shows exactly as written and cannot be
            // edited.
            RichTextBox rtb = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                Font = new Font("Microsoft YaHei", 9.5F),
                ScrollBars = RichTextBoxScrollBars.Vertical,
                DetectUrls = false,
                WordWrap = false,
                Padding = new Padding(10, 10, 10, 10)
            };
            rtb.Text = Content;
            // The fill box is added first, so it stays at the front of the z-order and is docked
            // last, filling only the space left by the title bar and bottom panel.
            Controls.Add(rtb);

            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = C_BG };
            Button closeBtn = new Button
            {
                Text = "关闭", Left = 590, Top = 8, Width = 90, Height = 27,
                FlatStyle = FlatStyle.Flat, BackColor = C_GREEN, ForeColor = Color.White,
                Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold)
            };
            closeBtn.FlatAppearance.BorderSize = 1;
            // Closing only hides and ends this dialog; it holds no state that needs saving.
            closeBtn.Click += delegate { this.Close(); };
            bottom.Controls.Add(closeBtn);
            Controls.Add(bottom);

            Panel titleBar = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = C_BRAND };
            Label lblTitle = new Label
            {
                Text = "使用说明", ForeColor = Color.White, BackColor = C_BRAND,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0), Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold)
            };
            titleBar.Controls.Add(lblTitle);
            Controls.Add(titleBar);
        }
    }
}
