/*
 * Opens each dialog over a main window from Ui, connected to the Board program where a device is
 * needed, edits grids and check boxes directly, clicks buttons by caption and reads private status
 * labels. Results are checked in the dialog and then as the board or the main window sees them
 * afterwards.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace WelvoNex.Tests
{
    /// <summary>The dialogs' jobs, opened as MainForm opens them, against the board stand-in.</summary>
    public class DialogTests
    {
        static void Click(Form dlg, string text) => ((Button)Ui.Find(dlg, text)).PerformClick();

        static string Status(Form dlg) => Ui.Field<Label>(dlg, "statusLbl").Text;

        /// <summary>Once a window titled title is open, runs act on it; for a modal box shown next.</summary>
        static void WhenOpen(string title, Action<Form> act)
        {
            // A Windows Forms timer ticks on the UI thread even inside a modal box's message loop,
            // so it must be started before the call that shows the box; it stops at the first
            // match, so act runs once.
            Timer t = new Timer { Interval = 100 };
            t.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                    if (f.Text == title) { t.Stop(); act(f); return; }
            };
            t.Start();
        }

        [Fact]
        public void RangeForm_ChecksSavesAppliesAndRestores()
        {
            using (Ui ui = new Ui().Connect())
            {
                RangeForm dlg = new RangeForm(ui.Form.Icon);
                try
                {
                    // The main grid must hold a read before the save, because the save redraws it
                    // without a new request.
                    ui.Read();
                    dlg.Show(ui.Form);
                    DataGridView ai = Ui.Field<DataGridView>(dlg, "gridAI");
                    DataGridView ad = Ui.Field<DataGridView>(dlg, "gridAD");
                    Assert.Equal(6, ai.Rows.Count);
                    Assert.Equal(14, ad.Rows.Count);

                    ai.Rows[0].Cells["rz"].Value = "abc";
                    Click(dlg, "保存并应用");
                    Assert.Equal("第 1 行「Iin_CH0」原始零点 不是有效数字", Status(dlg));
                    // A raw zero equal to the raw full scale, 20000 here, is refused.
                    ai.Rows[0].Cells["rz"].Value = "20000";
                    Click(dlg, "保存并应用");
                    Assert.Equal("Iin_CH0 原始零点与原始满度不能相同", Status(dlg));
                    ai.Rows[0].Cells["rz"].Value = "0";
                    ad.Rows[2].Cells["fac"].Value = "0";
                    Click(dlg, "保存并应用");
                    Assert.Contains("「温度」倍数无效", Status(dlg));
                    // None of the refused saves may write the settings file.
                    Assert.False(File.Exists(RangeConfig.IniPath));

                    // Raw zero 4000, raw full 20000 and engineering full 100 map channel 2's raw
                    // 12000 to (12000 − 4000) / 16000 × 100 = 50.
                    ad.Rows[2].Cells["fac"].Value = "0.1";
                    ai.Rows[2].Cells["rz"].Value = "4000";
                    ai.Rows[2].Cells["ef"].Value = "100";
                    Click(dlg, "保存并应用");
                    Assert.Equal("已保存并应用，主界面「数值」列按新设定显示", Status(dlg));
                    Assert.True(File.Exists(RangeConfig.IniPath));
                    Ui.Pump();
                    Assert.Equal("50", ui.Cell("grid", "2", "value"));

                    // A fresh main window must load raw zero 4000 back from the saved file.
                    RangeConfig.Reset();
                    using (new Ui()) Assert.Equal(4000, RangeConfig.RawZero[2]);

                    // Restoring defaults only refills the grid; the applied value stays 4000 until
                    // saved.
                    Click(dlg, "恢复默认");
                    Assert.Equal("0", ai.Rows[2].Cells["rz"].Value);
                    Assert.Equal("已恢复默认，点「保存并应用」生效", Status(dlg));
                    Assert.Equal(4000, RangeConfig.RawZero[2]);

                    // An invalid factor stays unsaved, so closing asks in a box titled 未保存;
                    // answering Yes must close the dialog without applying it.
                    ad.Rows[2].Cells["fac"].Value = "0";
                    Click(dlg, "保存并应用");
                    WhenOpen("未保存", f => f.DialogResult = DialogResult.Yes);
                    dlg.Close();
                    Assert.False(dlg.Visible);
                    Assert.Equal(4000, RangeConfig.RawZero[2]);
                }
                finally
                {
                    // Removes the saved file and settings so later tests start from defaults.
                    dlg.Dispose();
                    File.Delete(RangeConfig.IniPath);
                    RangeConfig.Reset();
                }
            }
        }

        [Fact]
        public void ConfigForm_ReadsTicksAndWrites()
        {
            using (Ui ui = new Ui().Connect())
            using (ConfigForm dlg = new ConfigForm(ui.Form))
            {
                dlg.Show(ui.Form);
                Assert.StartsWith("已读取当前配置字：", Status(dlg));
                CheckBox[] bits = Ui.Field<CheckBox[]>(dlg, "chks");
                // Bits 1 and 3 give 2 + 8 = 10, or 0x0A.
                for (int i = 0; i < 8; i++) bits[i].Checked = i == 1 || i == 3;
                Assert.Equal("配置值：10（0x0A，屏蔽中）", Ui.Field<Label>(dlg, "valLbl").Text);
                // Address 0 gets 808 along with 14 = 10, and the next 03 read confirms both in the
                // board's table.
                Click(dlg, "写入配置值");
                Assert.Equal("写入成功：03 区地址 0 = 808（解锁），地址 14 = 10（0x0A）", Status(dlg));
                ((CheckBox)Ui.Find(ui.Form, "同时读03保持寄存器")).Checked = true;
                ui.Read();
                Assert.Equal("808", ui.Cell("gridAux", "0", "value"));
                Assert.Equal("10", ui.Cell("gridAux", "14", "value"));
            }
            // Unconnected, the read made while the dialog is built fails.
            using (Ui ui = new Ui())
            using (ConfigForm dlg = new ConfigForm(ui.Form))
                Assert.StartsWith("读取失败：", Status(dlg));
        }

        [Fact]
        public void CalibForm_ReadsWritesAndRefusesBadValues()
        {
            using (Ui ui = new Ui().Connect())
            using (CalibForm dlg = new CalibForm(ui.Form))
            {
                dlg.Show(ui.Form);
                DataGridView g = Ui.Field<DataGridView>(dlg, "gridC");
                // Registers 34–65 pair up as zero and full values, one row each; 65000 at 34 is
                // read signed, 65000 − 65536 = −536.
                Assert.Equal("读取成功：32 个寄存器（地址 34~65）", Status(dlg));
                Assert.Equal("-536", g.Rows[0].Cells["zv"].Value);
                Assert.Equal("7539", g.Rows[0].Cells["fv"].Value);

                int sent = Ui.Count(ui.Log, "TX");
                g.CurrentCell = g.Rows[7].Cells["fnew"];
                g.Rows[7].Cells["fnew"].Value = "70000";
                Click(dlg, "写入选中行");
                Assert.Equal("满度新值无效（0~65535，如 7539 表示 0.7539）", Status(dlg));
                g.Rows[7].Cells["fnew"].Value = "";
                // A bad value makes write-all send nothing, as the unchanged TX count shows.
                g.Rows[8].Cells["znew"].Value = "abc";
                Click(dlg, "全部写入");
                Assert.Equal("部分失败：温度 / ch8 零点新值无效（已成功 0 个）", Status(dlg));
                Assert.Equal(sent, Ui.Count(ui.Log, "TX"));
                g.Rows[8].Cells["znew"].Value = "";

                g.CurrentCell = g.Rows[3].Cells["znew"];
                g.Rows[3].Cells["znew"].Value = "-100";
                g.Rows[3].Cells["fnew"].Value = "9000";
                Click(dlg, "写入选中行");
                Assert.Equal("写入成功（ai3 / ch3 模拟通道4）", Status(dlg));
                // A written row's new cells are cleared, so the next write-all sends just rows 5
                // and 6.
                Assert.Equal("", g.Rows[3].Cells["znew"].Value);
                g.Rows[5].Cells["znew"].Value = "25";
                g.Rows[6].Cells["fnew"].Value = "8000";
                Click(dlg, "全部写入");
                Assert.Equal("全部写入完成，共写 2 个寄存器", Status(dlg));
                Click(dlg, "打开标定开关");
                Assert.Equal("标定开关已打开（03 区地址 0 写入 808）", Status(dlg));

                // Blanking the shown cells makes the re-read prove it refills them; −100 returns
                // signed.
                g.Rows[3].Cells["zv"].Value = g.Rows[5].Cells["zv"].Value = g.Rows[6].Cells["fv"].Value = "-";
                Click(dlg, "读取全部");
                Assert.Equal(new object[] { "-100", "9000", "25", "8000" }, new[] {
                    g.Rows[3].Cells["zv"].Value, g.Rows[3].Cells["fv"].Value, g.Rows[5].Cells["zv"].Value, g.Rows[6].Cells["fv"].Value });
                Assert.Equal(808, ui.Form.CalibRead(0, 1, out string err)[0]);
            }
        }

        [Fact]
        public void Help_And_About()
        {
            using (Ui ui = new Ui())
            {
                using (HelpForm help = new HelpForm(ui.Form.Icon))
                {
                    help.Show(ui.Form);
                    Assert.Contains("【软件定位】", ((RichTextBox)help.Controls[0]).Text);
                    Click(help, "关闭");
                    Assert.False(help.Visible);
                }
                bool shown = false;
                // The about box is modal, so its handler is armed before the click and has run by
                // the time PerformClick returns.
                WhenOpen("关于本软件", f => { shown = true; f.Close(); });
                ((Button)Ui.Find(ui.Form, "关于本软件")).PerformClick();
                Assert.True(shown);
            }
        }
    }
}
