/*
 * Drives the main window against the Board program: port refresh and connect, reads, polling,
 * display formats, writes, relay buttons and device exceptions. Ui waits on log text, so each
 * check runs after the reply has been handled, and expected values come from the board's fixed
 * tables.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WelvoNex.Tests
{
    /// <summary>The main window's jobs, run against the board stand-in (stubs/board).</summary>
    public class MainFormJobTests
    {
        /// <summary>
        /// The box makes each read also fill gridAux with holding registers 0–16, hence its 17
        /// rows.
        /// </summary>
        static void Tick03(Ui ui) => ((CheckBox)Ui.Find(ui.Form, "同时读03保持寄存器")).Checked = true;

        [Fact]
        public void Refresh_Connect_Disconnect()
        {
            using (Ui ui = new Ui())
            {
                // Emptying the list first shows that the refresh click put the port back.
                ComboBox port = ui.Get<ComboBox>("cmbPort");
                port.Items.Clear();
                ((Button)Ui.Find(ui.Form, "刷新")).PerformClick();
                Assert.Contains("/dev/ttyUSB0", port.Items.Cast<string>());
                ui.Connect();
                Assert.Contains("已连接 /dev/ttyUSB0 @ 9600bps 8数据位 无校验", ui.Log);
                Button connect = ui.Get<Button>("btnConnect");
                Assert.Equal("断开连接", connect.Text);
                connect.PerformClick();
                Assert.Equal("● 未连接", ui.Get<Label>("statusLbl").Text);
                Assert.Contains("已断开连接", ui.Log);
            }
        }

        [Fact]
        public void ReadOnce_FillsGrids_RelaysAnd02Table()
        {
            using (Ui ui = new Ui().Connect())
            {
                Tick03(ui);
                ui.Read();
                // 0x14 = 20 input registers from address 0.
                Assert.Contains("TX 01 04 00 00 00 14", ui.Log);
                Assert.Equal(21, ui.Grid().Rows.Count);
                Assert.Equal("温度", ui.Cell("grid", "8", "channel"));
                // Raw 253 shows as 25.3, and 65383 is read signed, 65383 − 65536 = −153, so −15.3.
                Assert.Equal("25.3", ui.Cell("grid", "8", "value"));
                Assert.Equal("-15.3", ui.Cell("grid", "6", "value"));
                Assert.Equal("65383", ui.Cell("grid", "6", "raw"));
                Assert.Equal("40000", ui.Cell("grid", "11", "value"));
                // Registers 10 and 11 combine as 1 × 65536 + 40000 = 105536.
                Assert.Equal("105536", ui.Cell("grid", "10+11", "value"));
                Assert.Equal(17, ui.Grid("gridAux").Rows.Count);
                Assert.Equal("9600", ui.Cell("gridAux", "2", "value"));
                Assert.Equal(new[] { "1", "0", "1", "0" },
                    ui.Grid("grid02").Rows.Cast<DataGridViewRow>().Take(4).Select(r => (string)r.Cells["state"].Value));
                Assert.Matches("^继电器1：(开 ON|关 OFF)$", ui.Get<Button>("btnRelay1").Text);

                // With 03 as main code the main grid lists holding registers, so address 2 shows
                // 9600.
                ui.Read("03 读保持寄存器");
                Assert.Contains("读取成功：20 项（03 读保持寄存器）", ui.Log);
                Assert.Equal("9600", ui.Cell("grid", "2", "raw"));
            }
        }

        [Fact]
        public void Poll_RepeatsUntilStopped()
        {
            using (Ui ui = new Ui().Connect())
            {
                ui.Get<TextBox>("entInterval").Text = "200";
                Button poll = ui.Get<Button>("btnPoll");
                poll.PerformClick();
                Ui.Until(() => poll.Text == "停止轮询");
                int reads = Ui.Count(ui.Log, "读取成功：");
                // Three more successful reads at 200 ms fit well inside Until's 8-second limit.
                Ui.Until(() => Ui.Count(ui.Log, "读取成功：") >= reads + 3);
                poll.PerformClick();
                Ui.Until(() => poll.Text == "开始轮询");
                Assert.Contains("已停止轮询", ui.Log);
            }
        }

        [Fact]
        public void Formats_RedrawStoredValues()
        {
            using (Ui ui = new Ui().Connect())
            {
                Tick03(ui);
                // Writes 16712 = 0x4148 and 0 to holding 14 and 15 for the float and DWORD checks.
                ui.Write("16 写多个寄存器", "14", "16712,0");
                ui.Read();
                // Formats must redraw stored values; an unchanged TX count shows nothing was
                // resent.
                int sent = Ui.Count(ui.Log, "TX");
                ComboBox fmt = ui.Get<ComboBox>("cmbFmt");
                fmt.SelectedItem = "HEX";
                Assert.Equal("FF67", ui.Cell("grid", "6", "raw"));
                Assert.Equal("-15.3", ui.Cell("grid", "6", "value"));
                Assert.Equal("2580", ui.Cell("gridAux", "2", "value"));
                fmt.SelectedItem = "SIGNED";
                Assert.Equal("-153", ui.Cell("grid", "6", "raw"));
                fmt.SelectedItem = "FLOAT";
                // Words 0x4148 0x0000 form the float 0x41480000 = 12.5, or 1095237632 as DWORD;
                // registers 0 and 1 give 4000 × 65536 + 8000 = 262152000.
                Assert.Equal("12.5", ui.Cell("gridAux", "14~15", "value"));
                Assert.Equal("0FA0 1F40", ui.Cell("grid", "0~1", "raw"));
                fmt.SelectedItem = "DWORD";
                Assert.Equal("262152000", ui.Cell("grid", "0~1", "value"));
                Assert.Equal("1095237632", ui.Cell("gridAux", "14~15", "value"));
                Assert.Equal(sent, Ui.Count(ui.Log, "TX"));
            }
        }

        [Fact]
        public void Writes_ShowInNextRead()
        {
            using (Ui ui = new Ui().Connect())
            {
                Tick03(ui);
                ui.Write("06 写单个寄存器", "13", "77");
                Assert.Contains("写入成功：1 项（06 写单个寄存器，地址 13）", ui.Log);
                ui.Write("16 写多个寄存器", "15", "5,6");
                Assert.Contains("写入成功：2 项（16 写多个寄存器，地址 15）", ui.Log);
                // Coils 0–2 get 1, 0, 1 and coil 3 goes on, so after the read relays 1, 3 and 4
                // show on and relay 2 off.
                ui.Write("15 写多个线圈", "0", "1,0,1");
                Assert.Contains("写入成功：3 项（15 写多个线圈，地址 0）", ui.Log);
                ui.Write("05 写单个线圈", "3", "on");
                Assert.Contains("写入成功：1 项（05 写单个线圈，地址 3）", ui.Log);
                ui.Read();
                Assert.Equal(new[] { "77", "5", "6" }, new[] { "13", "15", "16" }.Select(a => ui.Cell("gridAux", a, "value")));
                Assert.Equal(new[] { "继电器1：开 ON", "继电器2：关 OFF", "继电器3：开 ON", "继电器4：开 ON" },
                    new[] { 1, 2, 3, 4 }.Select(n => ui.Get<Button>("btnRelay" + n).Text));
            }
        }

        [Fact]
        public void RelayButton_TogglesCoil()
        {
            using (Ui ui = new Ui().Connect())
            {
                ui.Read();
                Button relay = ui.Get<Button>("btnRelay2");
                // The expected caption follows the current one, since the coil may have changed
                // before this test; the second read shows the board kept the new state.
                string expected = relay.Text.EndsWith("开 ON") ? "继电器2：关 OFF" : "继电器2：开 ON";
                relay.PerformClick();
                Assert.Equal(expected, relay.Text);
                Assert.Contains("继电器2 → ", ui.Log);
                ui.Read();
                Assert.Equal(expected, relay.Text);
            }
        }

        [Fact]
        public void DeviceException_IsLogged_GridKeepsValues()
        {
            using (Ui ui = new Ui().Connect())
            {
                ui.Read();
                // Address 100 lies beyond the board's 66 holding registers, so the write gets
                // exception 02.
                ui.Write("06 写单个寄存器", "100", "1");
                Assert.Contains("写入失败：设备异常码 02：非法数据地址", ui.Log);
                // The board has only four discrete inputs, so the main 02 read is refused too, and
                // the grid keeps the 21 rows and values of the earlier 04 read.
                ui.Read("02 读离散输入");
                Assert.Contains("解析失败：设备异常码 02：非法数据地址", ui.Log);
                Assert.Equal(21, ui.Grid().Rows.Count);
                Assert.Equal("25.3", ui.Cell("grid", "8", "value"));
            }
        }
    }
}
