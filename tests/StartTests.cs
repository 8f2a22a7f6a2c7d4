/*
 * Checks that a new main window is visible and shows the expected title.
 */
using Xunit;

namespace WelvoNex.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindow_Opens()
        {
            using (Ui ui = new Ui())
            {
                Assert.True(ui.Form.Visible);
                Assert.Equal("北京昆仑志成 · 专用气象板调试工具 V1.0", ui.Form.Text);
            }
        }
    }
}
