/*
 * Shows the certificate dialog modally and drives it from its Shown event. The handler records the
 * listed names, selects the second line and presses the accept button, then the test checks that
 * ShowDialog returned OK and IndexCert is 1.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using garmenia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SigningTests
{
    public class FrmSelectCertTests
    {
        [Fact]
        public void ConfirmedLineGivesOkAndItsIndex()
        {
            FrmSelectCert frm = new FrmSelectCert();
            frm.Initial(new List<string> { "Иванов Иван", "Петров Пётр", "Сидорова Анна" });
            string[] listed = null;
            // ShowDialog blocks, so the interaction has to run inside this handler.
            frm.Shown += (s, e) =>
            {
                ListBox lb = frm.Controls.OfType<ListBox>().Single();
                listed = lb.Items.Cast<string>().ToArray();
                lb.SelectedIndex = 1;
                ((Button)frm.AcceptButton).PerformClick();
            };
            Assert.Equal(DialogResult.OK, frm.ShowDialog());
            Assert.Equal(new[] { "Иванов Иван", "Петров Пётр", "Сидорова Анна" }, listed);
            Assert.Equal(1, frm.IndexCert);
        }
    }
}
