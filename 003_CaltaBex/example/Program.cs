/*
 * Shows a form with a region list in a ComboBox_I and a label that follows the selection, showing
 * the chosen code and name or a text saying nothing is chosen.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace ComboBoxExample
{
    /// <summary>
    /// Форма со справочником регионов в ComboBox_I (наименование — код) и надписью с выбранными кодом и наименованием
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            DataTable regions = new DataTable();
            regions.Columns.Add("ID");
            regions.Columns.Add("NAME");
            regions.Rows.Add("77", "Москва");
            regions.Rows.Add("78", "Санкт-Петербург");
            regions.Rows.Add("54", "Новосибирская область");
            regions.Rows.Add("66", "Свердловская область");

            Form frm = new Form { Text = "Пример ComboBox_I", Width = 420, Height = 160 };
            Label lblChosen = new Label { Left = 10, Top = 50, Width = 380, Text = "Регион не выбран" };
            // TextValue shows each line as name, divider, code, and AddEmtyItems puts a blank line
            // first.
            CaltaBex.ComboBox_I cmbRegion = new CaltaBex.ComboBox_I
            {
                Left = 10,
                Top = 15,
                Width = 380,
                WorkType = (int)CaltaBex.ComboBox_I.WorkTypes.TextValue,
                AddEmtyItems = " ",
                ColorSelected = Color.Honeydew
            };
            // The table's ID and NAME columns supply the codes and names.
            cmbRegion.loadList(regions);
            // The blank line's code is a single space, so the code is trimmed before deciding that
            // nothing is chosen.
            cmbRegion.SelectedIndexChanged += (s, e) => lblChosen.Text = cmbRegion.getSelectedID().Trim() == ""
                ? "Регион не выбран"
                : "Код: " + cmbRegion.getSelectedID() + ", наименование: " + cmbRegion.getSelectedName();
            frm.Controls.Add(cmbRegion);
            frm.Controls.Add(lblChosen);
            Application.Run(frm);
        }
    }
}
