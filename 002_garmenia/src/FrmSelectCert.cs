/*
 * A modal dialog listing certificate owner names. Initial fills the list, and the caller reads
 * IndexCert after ShowDialog returns OK. Double-click and the Select button both confirm the
 * highlighted line through Confirm, while Cancel closes the dialog and leaves IndexCert unchanged.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace garmenia
{
    /// <summary>
    /// Выбор сертификата из списка владельцев ключевых контейнеров
    /// </summary>
    public class FrmSelectCert : Form
    {
        private readonly ListBox _lbCert;

        /// <summary>
        /// Номер выбранной строки, -1 пока строка не выбрана
        /// </summary>
        public int IndexCert { get; private set; }

        public FrmSelectCert()
        {
            IndexCert = -1;
            Text = "Выбор сертификата";
            ClientSize = new Size(400, 250);
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;

            _lbCert = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            _lbCert.DoubleClick += (s, e) => Confirm();

            Button btnOk = new Button { Text = "Выбрать", Dock = DockStyle.Right, Width = 100 };
            btnOk.Click += (s, e) => Confirm();
            // DialogResult on the button closes the modal form with Cancel without going through
            // Confirm.
            Button btnCancel = new Button { Text = "Отмена", Dock = DockStyle.Right, Width = 100, DialogResult = DialogResult.Cancel };

            Panel pnlButtons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
            pnlButtons.Controls.Add(btnOk);
            pnlButtons.Controls.Add(btnCancel);

            Controls.Add(_lbCert);
            Controls.Add(pnlButtons);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Заполняет список именами владельцев сертификатов
        /// </summary>
        public void Initial(List<string> names)
        {
            // Clearing first makes a repeated call replace the list rather than add to it.
            _lbCert.Items.Clear();
            foreach (string name in names)
                _lbCert.Items.Add(name);
            // The first line is preselected so confirming works at once; an empty list leaves
            // nothing to confirm.
            if (_lbCert.Items.Count > 0)
                _lbCert.SelectedIndex = 0;
        }

        private void Confirm()
        {
            // With no line selected the click is ignored and the dialog stays open.
            if (_lbCert.SelectedIndex < 0)
                return;
            IndexCert = _lbCert.SelectedIndex;
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        }
    }
}
