using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelvoNex.Tests
{
    /// <summary>Drives a MainForm through its own controls against the board stand-in.</summary>
    internal sealed class Ui : IDisposable
    {
        public readonly MainForm Form = new MainForm();

        public Ui()
        {
            Control.CheckForIllegalCrossThreadCalls = true;
            Form.Show();
            Pump();
        }

        /// <summary>Picks /dev/ttyUSB0 and clicks 连接设备.</summary>
        public Ui Connect()
        {
            Get<ComboBox>("cmbPort").SelectedItem = "/dev/ttyUSB0";
            Get<Button>("btnConnect").PerformClick();
            Until(() => Get<Label>("statusLbl").Text == "● 已连接");
            return this;
        }

        /// <summary>The first control below root, at any depth, whose text is text.</summary>
        public static Control Find(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                Control hit = c.Text == text ? c : Find(c, text);
                if (hit != null) return hit;
            }
            return null;
        }

        public T Get<T>(string field) => Field<T>(Form, field);

        /// <summary>A private field of a form, such as a dialog's grid or status label.</summary>
        public static T Field<T>(object form, string field)
        {
            return (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        public string Log => Get<RichTextBox>("logBox").Text;

        public DataGridView Grid(string field = "grid") => Get<DataGridView>(field);

        /// <summary>Value of column col in the first row whose address cell is addr.</summary>
        public string Cell(string grid, string addr, string col)
        {
            foreach (DataGridViewRow r in Grid(grid).Rows)
                if ((string)r.Cells["addr"].Value == addr) return Convert.ToString(r.Cells[col].Value);
            return null;
        }

        /// <summary>Clicks 读取一次 with the given main function code; the 02 read ends each read.</summary>
        public void Read(string fc = "04 读输入寄存器")
        {
            Get<ComboBox>("cmbFc").SelectedItem = fc;
            int before = Count(Log, "(02)");
            Get<Button>("btnRead").PerformClick();
            Until(() => Count(Log, "(02)") > before);
        }

        public void Write(string fc, string addr, string value)
        {
            Get<ComboBox>("cmbWfc").SelectedItem = fc;
            Get<TextBox>("entWAddr").Text = addr;
            Get<TextBox>("entWVal").Text = value;
            int before = Count(Log, "写入");
            Get<Button>("btnWrite").PerformClick();
            Until(() => Count(Log, "写入") > before);
        }

        public static int Count(string text, string part)
        {
            int n = 0;
            for (int i = text.IndexOf(part); i >= 0; i = text.IndexOf(part, i + 1)) n++;
            return n;
        }

        public static void Pump()
        {
            for (int i = 0; i < 5; i++) { Application.DoEvents(); Thread.Sleep(5); }
        }

        public static void Until(Func<bool> done, int ms = 8000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done())
            {
                if (DateTime.Now > end) throw new TimeoutException("界面在 " + ms + "ms 内没有变化");
                Pump();
            }
        }

        public void Dispose()
        {
            Form.Close();
            Pump();
        }
    }
}
