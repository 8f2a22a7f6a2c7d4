/*
 * Lets the user edit per-channel scaling in two grids, check the entries and save them through the
 * static RangeConfig store, then tell the owning main window to redraw its values. Rows 0–5 in the
 * first grid hold the analog channels' raw zero/full and engineering zero/full. Rows 6–19 hold one
 * multiplier per channel in the second grid. FillRows copies RangeConfig into the grids, and
 * SaveAndApply copies the grids back into RangeConfig and calls RangeConfig.Save. The dirty and
 * applying flags are shared by the cell-change handlers, the reset button and the closing prompt.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace WelvoNex
{
    // ---------------------------------------------------------------
    // 量程设定窗
    // ---------------------------------------------------------------
    class RangeForm : Form
    {
        private static readonly Color C_BRAND  = Color.FromArgb(16, 102, 58);
        private static readonly Color C_GREEN  = Color.FromArgb(62, 132, 66);
        private static readonly Color C_BG     = Color.FromArgb(243, 247, 241);
        private static readonly Color C_CHIP   = Color.FromArgb(234, 242, 232);

        private DataGridView gridAI, gridAD;
        private Label statusLbl;
        /// <summary>
        /// Set by any user cell edit and by the reset button. Cleared only by FillRows and by a
        /// successful save. FormClosing reads it to decide whether to ask before closing.
        /// </summary>
        private bool dirty = false;
        /// <summary>
        /// While true, the CellValueChanged handlers ignore changes, so rows the code fills in
        /// itself do not count as user edits.
        /// </summary>
        private bool applying = false;   // 程序回填时抑制 dirty

        public RangeForm(Icon appIcon)
        {
            Text = "量程设定 — CH0~CH5 零点/满度 · 其余通道倍数";
            ClientSize = new Size(820, 782);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = C_BG;
            Font = new Font("Microsoft YaHei", 9f);
            if (appIcon != null) Icon = appIcon;

            // 顶部标题
            Panel hdr = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = C_BRAND };
            Label hdrL = new Label { Text = "量程设定", ForeColor = Color.White, BackColor = C_BRAND,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0),
                Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold) };
            hdr.Controls.Add(hdrL);

            // 中间说明
            Label info = new Label { Dock = DockStyle.Top, Height = 102, BackColor = C_CHIP, ForeColor = C_BRAND,
                Padding = new Padding(10, 6, 10, 4), Font = new Font("Microsoft YaHei", 9f),
                Text = "CH0~CH5 模拟量：原始侧填零点/满度（0~20000，或 4000~20000 对应 4~20mA），工程侧填该段对应的量程值。\r\n" +
                       "    例：原始 4000~20000、工程 0~100 → 原始 12000 显示 50；原始与工程都填一样即为 1:1 原样。\r\n" +
                       "其余通道：填倍数，如温度 ×0.1、电源电压 ×0.01、大气压力 ×0.1。\r\n" +
                       "原始值 >32767 视为负数参与换算（照度低除外；如 65383 即 -153 → -15.3℃），负数通道也能正确显示。\r\n" +
                       "「数值」列始终显示工程值，切 HEX / SIGNED / FLOAT 都不会丢；「原始」列始终是寄存器原值。" };

            // AI 表
            Panel gpAi = new Panel { Dock = DockStyle.Top, Height = 196, BackColor = C_BG };
            Label aiTitle = new Label { Dock = DockStyle.Top, Height = 26, Text = "  CH0~CH5 模拟量 —— 原始零点/满度 → 工程零点/满度",
                TextAlign = ContentAlignment.MiddleLeft, ForeColor = C_BRAND, BackColor = C_CHIP, Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold) };
            // Column keys rz, rf, ez and ef are looked up by name in SaveAndApply and Bad, so
            // renaming a key here breaks validation and focusing.
            gridAI = MakeGrid();
            gridAI.Columns.Add("name", "通道");
            gridAI.Columns.Add("rz", "原始零点"); gridAI.Columns.Add("rf", "原始满度");
            gridAI.Columns.Add("ez", "工程零点"); gridAI.Columns.Add("ef", "工程满度(量程)");
            gridAI.Columns.Add("unit", "单位");
            gridAI.Columns["name"].Width = 170; gridAI.Columns["rz"].Width = 118; gridAI.Columns["rf"].Width = 118;
            gridAI.Columns["ez"].Width = 118; gridAI.Columns["ef"].Width = 126; gridAI.Columns["unit"].Width = 96;
            gridAI.Columns["name"].ReadOnly = true;
            gridAI.CellValueChanged += delegate { if (!applying) dirty = true; };
            // The grid is added before its title, so the Top-docked title is laid out first and
            // the Fill grid takes the space below it.
            gpAi.Controls.Add(gridAI);
            gpAi.Controls.Add(aiTitle);

            // AD 表
            Panel gpAd = new Panel { Dock = DockStyle.Fill, BackColor = C_BG };
            Label adTitle = new Label { Dock = DockStyle.Top, Height = 26, Text = "  其余通道 —— 倍数换算",
                TextAlign = ContentAlignment.MiddleLeft, ForeColor = C_BRAND, BackColor = C_CHIP, Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold) };
            // Holds 14 rows, one each for channels 6 to 19. Grid row j is channel j + 6.
            gridAD = MakeGrid();
            gridAD.Columns.Add("name", "通道");
            gridAD.Columns.Add("fac", "倍数"); gridAD.Columns.Add("unit", "单位"); gridAD.Columns.Add("desc", "说明");
            gridAD.Columns["name"].Width = 170; gridAD.Columns["fac"].Width = 118;
            gridAD.Columns["unit"].Width = 96; gridAD.Columns["desc"].Width = 362;
            gridAD.Columns["name"].ReadOnly = true; gridAD.Columns["desc"].ReadOnly = true;
            gridAD.CellValueChanged += delegate { if (!applying) dirty = true; };
            gpAd.Controls.Add(gridAD);
            gpAd.Controls.Add(adTitle);

            // 底部按钮
            Panel bot = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = C_BG };
            statusLbl = new Label { Left = 10, Top = 14, Width = 420, Height = 22, Text = "配置存于程序目录 RangeConfig.ini（随 exe 一起复制即可）", ForeColor = Color.FromArgb(51, 51, 51), BackColor = C_BG };
            Button save = MakeBtn("保存并应用", 486, 9, 110, C_GREEN, Color.White);
            save.Click += delegate { SaveAndApply(); };
            Button rst = MakeBtn("恢复默认", 604, 9, 100, Color.FromArgb(230, 230, 230), C_BRAND);
            // FillRows clears dirty, so dirty has to be set again after it. Defaults are only
            // written to the file by a later save; until then Load puts the saved values back
            // into RangeConfig, so the main window keeps using them.
            rst.Click += delegate { RangeConfig.Reset(); FillRows(); RangeConfig.Load(); dirty = true; statusLbl.ForeColor = C_BRAND; statusLbl.Text = "已恢复默认，点「保存并应用」生效"; };
            Button cls = MakeBtn("关闭", 712, 9, 90, Color.FromArgb(230, 230, 230), C_BRAND);
            cls.Click += delegate { Close(); };
            bot.Controls.Add(statusLbl); bot.Controls.Add(save); bot.Controls.Add(rst); bot.Controls.Add(cls);

            // Controls are docked in reverse order of adding. The bottom bar, header, info text
            // and analog panel are placed first, and the Fill panel added here gets whatever
            // height is left.
            Controls.Add(gpAd);
            Controls.Add(gpAi);
            Controls.Add(info);
            Controls.Add(hdr);
            Controls.Add(bot);

            // Must run after both grids have their columns. It also leaves dirty false, so the
            // dialog opens with no pending changes.
            FillRows();

            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // Answering No cancels the close. Answering Yes closes without writing anything to
                // the file, and puts the saved values back in place of any rows that a failed
                // save had already copied into RangeConfig.
                if (dirty)
                {
                    DialogResult ans = MessageBox.Show("量程设定有改动尚未保存，关闭后改动不生效。\r\n仍要关闭吗？",
                        "未保存", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (ans != DialogResult.Yes) e.Cancel = true;
                    else { RangeConfig.Reset(); RangeConfig.Load(); }
                }
            };
        }

        /// <summary>
        /// Both grids share these settings. Users cannot add or remove rows, so the row counts
        /// FillRows creates (6 and 14) stay fixed for SaveAndApply.
        /// </summary>
        private DataGridView MakeGrid()
        {
            DataGridView g = new DataGridView();
            g.Dock = DockStyle.Fill;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.RowHeadersVisible = false;
            g.BackgroundColor = Color.White;
            g.BorderStyle = BorderStyle.None;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            g.SelectionMode = DataGridViewSelectionMode.CellSelect;   // 关键：单元格选择，可逐格单独填
            g.Font = new Font("Microsoft YaHei", 9f);
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 238, 216);
            g.DefaultCellStyle.SelectionForeColor = Color.Black;
            g.EditMode = DataGridViewEditMode.EditOnEnter;   // 进入当前单元格即可编辑
            return g;
        }

        /// <summary>
        /// Buttons use absolute coordinates inside the 48-pixel bottom bar, with a fixed height of
        /// 28.
        /// </summary>
        private Button MakeBtn(string text, int x, int y, int w, Color back, Color fore)
        {
            Button b = new Button();
            b.Text = text; b.Left = x; b.Top = y; b.Width = w; b.Height = 28;
            b.FlatStyle = FlatStyle.Flat; b.BackColor = back; b.ForeColor = fore;
            b.Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
            b.FlatAppearance.BorderSize = 1;
            return b;
        }

        /// <summary>
        /// Rebuilds both grids from RangeConfig. Names and Units are indexed by channel 0–19, while
        /// Desc starts at channel 6, hence i - 6. "0.####" shows up to four decimals, so 4000
        /// becomes "4000" and 0.1 stays "0.1". Factors get eight decimals so small multipliers such
        /// as 0.01 are not rounded away.
        /// </summary>
        private void FillRows()
        {
            applying = true;
            gridAI.Rows.Clear();
            for (int i = 0; i < 6; i++)
            {
                gridAI.Rows.Add(RangeConfig.Names[i],
                    RangeConfig.RawZero[i].ToString("0.####"), RangeConfig.RawFull[i].ToString("0.####"),
                    RangeConfig.EngZero[i].ToString("0.####"), RangeConfig.EngFull[i].ToString("0.####"),
                    RangeConfig.Units[i]);
            }
            gridAD.Rows.Clear();
            for (int i = 6; i < RangeConfig.COUNT; i++)
            {
                gridAD.Rows.Add(RangeConfig.Names[i],
                    RangeConfig.Factor[i].ToString("0.########"),
                    RangeConfig.Units[i],
                    RangeConfig.Desc[i - 6]);
            }
            applying = false;
            dirty = false;
        }

        /// <summary>
        /// Checks rows in order and writes each valid row into RangeConfig straight away. At the
        /// first bad cell it shows a red message, moves the current cell there and returns without
        /// calling Save. Every early return clears applying, either here or inside Bad.
        /// </summary>
        private void SaveAndApply()
        {
            applying = true;
            for (int i = 0; i < 6; i++)
            {
                double rz, rf, ez, ef;
                if (!Num(gridAI.Rows[i].Cells["rz"].Value, out rz)) { Bad(i, "原始零点"); return; }
                if (!Num(gridAI.Rows[i].Cells["rf"].Value, out rf)) { Bad(i, "原始满度"); return; }
                if (!Num(gridAI.Rows[i].Cells["ez"].Value, out ez)) { Bad(i, "工程零点"); return; }
                if (!Num(gridAI.Rows[i].Cells["ef"].Value, out ef)) { Bad(i, "工程满度"); return; }
                // Raw zero and raw full must differ, since they define the raw span. With the info
                // text's example of 4000–20000 mapped to 0–100, raw 12000 gives (12000 − 4000) /
                // 16000 × 100 = 50. Values closer than 1e-9 count as equal.
                if (Math.Abs(rf - rz) < 0.000000001)
                {
                    statusLbl.ForeColor = Color.FromArgb(198, 40, 40);
                    statusLbl.Text = RangeConfig.Names[i] + " 原始零点与原始满度不能相同";
                    gridAI.CurrentCell = gridAI.Rows[i].Cells["rf"];
                    applying = false; return;
                }
                RangeConfig.RawZero[i] = rz; RangeConfig.RawFull[i] = rf;
                RangeConfig.EngZero[i] = ez; RangeConfig.EngFull[i] = ef;
                RangeConfig.Units[i] = Str(gridAI.Rows[i].Cells["unit"].Value);
            }
            for (int i = 6; i < RangeConfig.COUNT; i++)
            {
                // Maps the channel number to its grid row: channel 6 is row 0. The message below
                // numbers rows by i + 1, so channel 6 is reported as row 7.
                int j = i - 6;
                double fv;
                // The multiplier must parse and must not be zero. Negative multipliers are
                // accepted.
                if (!Num(gridAD.Rows[j].Cells["fac"].Value, out fv) || fv == 0)
                {
                    statusLbl.ForeColor = Color.FromArgb(198, 40, 40);
                    statusLbl.Text = "第 " + (i + 1) + " 行「" + RangeConfig.Names[i] + "」倍数无效（须为非 0 数字）";
                    gridAD.CurrentCell = gridAD.Rows[j].Cells["fac"];
                    applying = false; return;
                }
                RangeConfig.Factor[i] = fv;
                RangeConfig.Units[i] = Str(gridAD.Rows[j].Cells["unit"].Value);
            }
            applying = false;
            string err;
            // If saving fails, dirty stays true, so closing still warns. The in-memory RangeConfig
            // already holds the new values, though, until the dialog is closed unsaved.
            if (!RangeConfig.Save(out err))
            {
                statusLbl.ForeColor = Color.FromArgb(198, 40, 40);
                statusLbl.Text = "保存失败：" + err;
            }
            else
            {
                dirty = false;
                statusLbl.ForeColor = C_GREEN;
                statusLbl.Text = "已保存并应用，主界面「数值」列按新设定显示";
                // Only an owner of type MainForm is refreshed. If the dialog is shown without an
                // owner, saving just writes the file.
                if (Owner != null && Owner is MainForm) ((MainForm)Owner).RefreshMainValues();
            }
        }

        /// <summary>
        /// Maps the column caption back to its cell key. Any caption other than the first three
        /// falls through to ef, so the captions passed in must match these strings exactly.
        /// </summary>
        private void Bad(int row, string col)
        {
            statusLbl.ForeColor = Color.FromArgb(198, 40, 40);
            statusLbl.Text = "第 " + (row + 1) + " 行「" + RangeConfig.Names[row] + "」" + col + " 不是有效数字";
            string c = col == "原始零点" ? "rz" : col == "原始满度" ? "rf" : col == "工程零点" ? "ez" : "ef";
            gridAI.CurrentCell = gridAI.Rows[row].Cells[c];
            applying = false;
        }

        /// <summary>
        /// Blank or whitespace-only cells fail TryParse and are reported as invalid. Parsing uses
        /// the current culture, so the decimal separator follows the system's number settings.
        /// </summary>
        private static bool Num(object v, out double d)
        {
            string s = Convert.ToString(v);
            if (s == null) { d = 0; return false; }
            return double.TryParse(s.Trim(), out d);
        }

        /// <summary>
        /// Unit text is trimmed, and a null value becomes an empty string, so RangeConfig.Units
        /// never receives null from this dialog.
        /// </summary>
        private static string Str(object v)
        {
            string s = Convert.ToString(v);
            return s == null ? "" : s.Trim();
        }
    }
}
