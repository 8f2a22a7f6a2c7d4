/*
 * Lets the user view and set the channel-mask register at address 14 as eight checkboxes, one per
 * bit, where a checked box sets that bit. The constructor builds the controls and then reads the
 * current value through the owner form, so the boxes start out matching the device. Every checkbox
 * change recomputes the value label through CalcValue, and SetValue pushes a value that was read
 * back into the boxes. A write always sends 808 to address 0 first and only then sends the mask to
 * address 14, stopping at the first failed write.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelvoNex
{
    /// <summary>
    /// 配置字对话框。
    /// 地址 14（十进制） = 配置字：bit=1 屏蔽对应物理量通道，bit=0 启用。
    /// 8 个位逐项勾选，自动计算十进制值并写入地址 14（先向地址 0 写 808 解锁）。
    /// </summary>
    internal class ConfigForm : Form
    {
        /// <summary>
        /// Register address used by both the read and the write; the unlock write in WriteCurrent
        /// targets address 0 instead.
        /// </summary>
        private const int CONFIG_ADDR = 14;

        private static readonly Color C_BRAND   = Color.FromArgb(16, 102, 58);
        private static readonly Color C_GREEN   = Color.FromArgb(62, 132, 66);
        private static readonly Color C_RED     = Color.FromArgb(198, 40, 40);
        private static readonly Color C_BG      = Color.FromArgb(243, 247, 241);

        private static readonly string[] ItemTexts = {
            "温湿度", "照度（照度高、照度低）", "大气压力", "CO₂（二氧化碳）",
            "翻斗雨量", "预留位（置 1 无效果）", "预留位（置 1 无效果）",
            "模拟量 CH0~CH5 + PT100 + 电源电压（打包组）" };
        /// <summary>
        /// Bit weights paired by index with ItemTexts and chks; entry i equals 1 shifted left by i,
        /// so the eight boxes cover values 0 to 255.
        /// </summary>
        private static readonly int[] Bits = { 1, 2, 4, 8, 16, 32, 64, 128 };

        private readonly MainForm owner;
        /// <summary>
        /// Filled by BuildUi; CalcValue, SetValue and the read in the constructor all depend on
        /// BuildUi having run first.
        /// </summary>
        private CheckBox[] chks = new CheckBox[8];
        private Label valLbl, statusLbl;

        public ConfigForm(MainForm owner)
        {
            this.owner = owner;
            Text = "配置字 — 通道屏蔽配置（03 区地址 14）";
            ClientSize = new Size(700, 580);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = C_BG;
            Font = new Font("Microsoft YaHei", 9f);
            Icon = owner.Icon;
            BuildUi();
            // Must follow BuildUi because it writes into statusLbl and the checkboxes that BuildUi
            // creates.
            ReadCurrent();
        }

        private void BuildUi()
        {
            Panel head = new Panel(){ Dock=DockStyle.Top, Height=42, BackColor=C_BRAND };
            Label title = new Label{ Text="配置字（03 区地址 14）  ——  勾选 = 屏蔽该通道，自动生成配置值",
                ForeColor=Color.White, BackColor=C_BRAND, Dock=DockStyle.Fill,
                TextAlign=ContentAlignment.MiddleLeft, Padding=new Padding(12,0,0,0),
                Font=new Font("Microsoft YaHei",10f,FontStyle.Bold) };
            head.Controls.Add(title);
            Controls.Add(head);

            Label rule = new Label{ Text="规则：bit=1 屏蔽，bit=0 启用。常用值参考：0=全部开启；10=屏蔽照度+CO₂；106=屏蔽照度+CO₂（bit5/6 预留）；149=屏蔽温湿度+气压+雨量+模拟量打包组。\r\n写入时自动先向 03 区地址 0 写 808 解锁，再写地址 14 配置值。",
                Left=20, Top=50, Width=660, Height=58, ForeColor=Color.FromArgb(80,90,80), Font=new Font("Microsoft YaHei",8.5f) };
            Controls.Add(rule);

            // Rows start at 114 and step by 36, so after the loop y is 114 + 8×36 = 402, and the
            // value label, status line and buttons are placed relative to it.
            int y = 114;
            for (int i = 0; i < 8; i++)
            {
                chks[i] = new CheckBox(){ Text="bit"+i+"（"+Bits[i]+"）   "+ItemTexts[i],
                    Left=24, Top=y, AutoSize=true, Font=new Font("Microsoft YaHei",9.5f), ForeColor=Color.FromArgb(40,40,40) };
                // Every toggle refreshes the value label, including the toggles that SetValue
                // makes.
                chks[i].CheckedChanged += delegate{ UpdateVal(); };
                Controls.Add(chks[i]);
                y += 36;
            }

            valLbl = new Label{ Text="配置值：0（0x00）", Left=24, Top=y+12, Width=650, Height=34,
                Font=new Font("Microsoft YaHei",12f,FontStyle.Bold), ForeColor=C_BRAND };
            Controls.Add(valLbl);

            statusLbl = new Label{ Text="", Left=24, Top=y+52, Width=650, Height=24,
                Font=new Font("Microsoft YaHei",9f), ForeColor=Color.FromArgb(51,102,51) };
            Controls.Add(statusLbl);

            Button rd = MakeBtn("读取当前配置", 24, y+92, 150);
            rd.Click += delegate{ ReadCurrent(); };
            Controls.Add(rd);

            Button wr = MakeBtn("写入配置值", 190, y+92, 150);
            wr.BackColor=C_GREEN; wr.ForeColor=Color.White;
            wr.Click += delegate{ WriteCurrent(); };
            Controls.Add(wr);

            Button close = MakeBtn("关闭", 566, y+92, 110);
            close.Click += delegate{ Close(); };
            Controls.Add(close);
        }

        private Button MakeBtn(string text, int x, int y, int w)
        {
            Button b = new Button(){ Text=text, Left=x, Top=y, Width=w, Height=30,
                FlatStyle=FlatStyle.Flat, BackColor=Color.White, ForeColor=Color.FromArgb(40,40,40),
                Font=new Font("Microsoft YaHei",9f,FontStyle.Bold) };
            b.FlatAppearance.BorderSize=1;
            return b;
        }

        private int CalcValue()
        {
            int v = 0;
            // Example: checking bit1 and bit3 gives 2 | 8 = 10, the value the rule text lists for
            // masking illuminance and CO₂.
            for (int i = 0; i < 8; i++) if (chks[i].Checked) v |= Bits[i];
            return v;
        }

        private void UpdateVal()
        {
            int v = CalcValue();
            // Any set bit counts as masking, including the reserved bits 5 and 6.
            string desc = (v == 0) ? "全部开启" : "屏蔽中";
            valLbl.Text = "配置值：" + v + "（0x" + v.ToString("X2") + "，" + desc + "）";
        }

        private void SetValue(int v)
        {
            // Only the low eight bits are mapped and higher bits are dropped, so reading 300
            // (0x12C) checks bits 2, 3 and 5 and the label then shows 44.
            for (int i = 0; i < 8; i++) chks[i].Checked = ((v & Bits[i]) != 0);
            UpdateVal();
        }

        private void ReadCurrent()
        {
            // DoEvents lets the "reading" text paint before the synchronous read call runs.
            statusLbl.ForeColor = Color.FromArgb(102,102,102); statusLbl.Text = "读取中…"; Application.DoEvents();
            string err;
            var data = owner.CalibRead(CONFIG_ADDR, 1, out err);
            // A null or empty result counts as a failure and leaves the checkboxes unchanged; err
            // from the owner is shown as it is.
            if (data == null || data.Count < 1)
            {
                statusLbl.ForeColor = C_RED; statusLbl.Text = "读取失败：" + err;
            }
            else
            {
                // SetValue toggles the boxes, and their CheckedChanged handlers also refresh
                // valLbl.
                SetValue(data[0]);
                statusLbl.ForeColor = Color.FromArgb(51,102,51);
                statusLbl.Text = "已读取当前配置字：" + data[0] + "（0x" + data[0].ToString("X2") + "）";
            }
        }

        private void WriteCurrent()
        {
            // The value comes from the checkboxes, not from the last read, so whatever the user
            // has edited is what gets written.
            int v = CalcValue();
            string err;
            // The unlock at address 0 must succeed first; if it fails, nothing is written to
            // address 14.
            if (!owner.CalibWriteReg(0, 808, out err))
            { statusLbl.ForeColor = C_RED; statusLbl.Text = "写地址 0（解锁 808）失败：" + err; return; }
            // When this write fails, the device has already received the unlock, and the message
            // reports that.
            if (!owner.CalibWriteReg(CONFIG_ADDR, v, out err))
            { statusLbl.ForeColor = C_RED; statusLbl.Text = "解锁成功，但写入配置值失败：" + err; return; }
            statusLbl.ForeColor = Color.FromArgb(51,102,51);
            statusLbl.Text = "写入成功：03 区地址 0 = 808（解锁），地址 14 = " + v + "（0x" + v.ToString("X2") + "）";
        }
    }
}
