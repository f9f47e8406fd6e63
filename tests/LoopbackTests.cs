/*
 * Drives the main window end to end: a helper sets the product ID environment variable, shows a
 * MainForm, clicks its only button and returns the text box contents as non-empty lines. The two
 * facts check those lines for an attached device and for none.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PlogiSample.Tests
{
    /// <summary>
    /// Runs the loopback test as a user does: open the main window, click 折返しテスト and read
    /// the text box. The device is the stand-in in stubs/, picked by PLOGI_USB_PRODUCT_ID.
    /// </summary>
    public class LoopbackTests
    {
        private static string[] ClickLoopbackTest(string productId)
        {
            // The variable is set before the form is built, and passing null removes it.
            Environment.SetEnvironmentVariable("PLOGI_USB_PRODUCT_ID", productId);
            using (var form = new MainForm())
            {
                form.Show();
                // Single throws if the form has zero or several top-level buttons, which fails the
                // test.
                var button = form.Controls.OfType<Button>().Single();
                Assert.Equal("折返しテスト", button.Text);
                button.PerformClick();
                // Splitting on both CR and LF and dropping empty entries turns "a\r\nb" into two
                // lines, not three.
                return form.Controls.OfType<TextBox>().Single().Text
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        [Fact]
        public void AttachedDevice_CapturesTheGeneratorPatternOnChannel0()
        {
            var lines = ClickLoopbackTest("8");

            Assert.Equal("USBProductID=8", lines[0]);
            Assert.Contains("ダウンロードが終了しました。", lines);
            Assert.Contains("AnaModuleCnt=1", lines);
            // The comparison is ordered, and only lines starting with DataArray take part.
            Assert.Equal(new[]
            {
                "DataArray[0, 0, 0]=1", "DataArray[0, 0, 1]=0",
                "DataArray[0, 0, 1]=0", "DataArray[0, 0, 2]=1",
                "DataArray[0, 0, 2]=1", "DataArray[0, 0, 3]=0",
            }, lines.Where(line => line.StartsWith("DataArray")));
        }

        [Fact]
        public void NoDevice_ReportsTheUsbErrorAndStops()
        {
            var lines = ClickLoopbackTest(null);

            // With no device the box holds exactly one line, so nothing is written after the
            // error.
            Assert.Single(lines);
            Assert.StartsWith("USBErrorNo=", lines[0]);
        }
    }
}
