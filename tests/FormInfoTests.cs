/*
 * Shows the About form and checks its caption, application name label and version label, found by
 * control name.
 */
using System.Windows.Forms;
using PDFSignCSFM;
using Xunit;

namespace PDFSign.Tests
{
    public class FormInfoTests
    {
        [Fact]
        public void Shown_TitleNameAndVersion()
        {
            using (var form = new FormInfo())
            {
                form.Show();
                // Runs queued window messages so that the form's load work has happened before its
                // texts are read.
                Application.DoEvents();

                Assert.Equal("About PDFSign-CS-FM", form.Text);
                Assert.Equal("PDFSign-CS-FM", form.Controls["labelAppName"].Text);
                Assert.StartsWith("v ", form.Controls["label_Version"].Text);
            }
        }
    }
}
