using System.Windows.Forms;
using Xunit;

namespace WelvoNex.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindow_Opens()
        {
            MainForm f = new MainForm();
            f.Show();
            Application.DoEvents();
            Assert.True(f.Visible);
            Assert.Equal("北京昆仑志成 · 专用气象板调试工具 V1.0", f.Text);
            f.Close();
        }
    }
}
