/*
 * Exercises ComboBox_I: loading a DataTable in each display mode, the codes and names of items
 * added directly, selection by code, type-ahead, keys and background colours. Typing tests use
 * ComboForm, which shows the combo on a real form and sends input through xdotool while pumping
 * the Windows Forms message loop, so the control receives keys as a user would produce them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Combo = CaltaBex.ComboBox_I;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComboBoxTests
{
    /// <summary>A ComboBox_I and the next control on a form shown under Xvfb; keys and the mouse come from xdotool.</summary>
    internal sealed class ComboForm : IDisposable
    {
        /// <summary>
        /// A unique title lets xdotool find this window by name, and the manual position puts it at
        /// a known place.
        /// </summary>
        public readonly Form Form = new Form { Text = "combo-" + Guid.NewGuid().ToString("N"), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0), Width = 400, Height = 300 };
        public readonly Combo Combo;
        public readonly TextBox Next = new TextBox { Top = 60 };

        public ComboForm(Combo combo, DataTable table)
        {
            Combo = combo;
            Combo.Width = 300;
            Combo.loadList(table);
            Form.Controls.Add(Combo);
            Form.Controls.Add(Next);
            Form.Show();
            // The pause lets the window appear before the combo takes focus.
            Pump(300);
            Combo.Focus();
        }

        /// <summary>
        /// Runs the message loop for ms milliseconds in 10 ms steps, so the form keeps handling
        /// events while the test waits.
        /// </summary>
        public static void Pump(int ms)
        {
            for (Stopwatch sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms; Thread.Sleep(10))
                Application.DoEvents();
        }

        public void Xdo(string command)
        {
            // xdotool waits for the window and focuses it before running the command. The loop
            // keeps pumping messages so the keys it sends are processed, and the final pause lets
            // the control finish reacting.
            Process p = Process.Start(new ProcessStartInfo("xdotool", "search --sync --name " + Form.Text + " windowfocus --sync " + command) { UseShellExecute = false });
            while (!p.HasExited)
                Pump(20);
            Pump(400);
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
        }
    }

    public class ComboBoxTests
    {
        /// <summary>
        /// With actual set, an ActualForInput column marks the 78 row with 0; in both forms the
        /// last row has a null code.
        /// </summary>
        private static DataTable Regions(bool actual = false)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("ID");
            dt.Columns.Add("NAME");
            if (actual) dt.Columns.Add("ActualForInput");
            dt.Rows.Add(actual ? new object[] { "77", "Moscow", "1" } : new object[] { "77", "Moscow" });
            dt.Rows.Add(actual ? new object[] { "78", "Saint Petersburg", "0" } : new object[] { "78", "Saint Petersburg" });
            dt.Rows.Add(actual ? new object[] { "54", "Novosibirsk", "1" } : new object[] { "54", "Novosibirsk" });
            dt.Rows.Add(actual ? new object[] { DBNull.Value, "Без кода", "1" } : new object[] { DBNull.Value, "Без кода" });
            return dt;
        }

        private static string[] Items(Combo c)
        {
            return c.Items.Cast<object>().Select(i => i.ToString()).ToArray();
        }

        [Fact]
        public void LoadListInEveryWorkType()
        {
            Combo textValue = new Combo { WorkType = (int)Combo.WorkTypes.TextValue, AddEmtyItems = " ", AddSpecItems = "Другое", AddSpecItemsValue = "0" };
            textValue.loadList(Regions());
            // Traced: the blank line comes first, then the special line with its code 0, then the
            // three rows; the row with a null code is left out.
            Assert.Equal(new[] { "  —  ", "Другое — 0", "Moscow — 77", "Saint Petersburg — 78", "Novosibirsk — 54" }, Items(textValue));

            Combo valueText = new Combo { WorkType = (int)Combo.WorkTypes.ValueText, Divider = " | " };
            // Here columns are passed by index, and the row with ActualForInput 0 is dropped as
            // well as the null-code row.
            valueText.loadList(Regions(true), 0, 1);
            Assert.Equal(new[] { "77 | Moscow", "54 | Novosibirsk" }, Items(valueText));

            Combo textOnly = new Combo();
            DataTable dt = new DataTable();
            dt.Columns.Add("NAME");
            dt.Columns.Add("ID");
            dt.Rows.Add("A", "1");
            dt.Rows.Add("", "2");
            dt.Rows.Add("B", "3");
            textOnly.loadList(dt, "ID", "NAME");
            // Without a WorkType only names are shown and the row with an empty name is skipped;
            // only the first two array entries are compared.
            Assert.Equal(new[] { "A", "B" }, Items(textOnly));
            Assert.Equal(new[] { "1", "3" }, textOnly.getIdArray().Take(2));
            Assert.Equal(new[] { "A", "B" }, textOnly.getTextArray().Take(2));
        }

        [Fact]
        public void ItemsAddedStraightToTheListGetCodesAndNames()
        {
            Combo combo = new Combo { WorkType = (int)Combo.WorkTypes.TextValue };
            combo.Items.Add("Moscow — 77");
            combo.Items.Add("без разделителя");
            combo.Text = "M";
            // Lines added straight to Items are split at the divider; a line without it gives a
            // null code and name.
            Assert.Equal(new[] { "77", null }, combo.getIdArray());
            Assert.Equal(new[] { "Moscow", null }, combo.getTextArray());
        }

        [Fact]
        public void SelectByIdAddElemAndRemoveAll()
        {
            Combo combo = new Combo { WorkType = (int)Combo.WorkTypes.TextValue, AddEmtyItems = " " };
            combo.loadList(Regions(true));
            Assert.True(combo.SelectById("54"));
            Assert.Equal("Novosibirsk — 54", combo.Text);
            Assert.True(combo.SelectById("78"));
            Assert.Equal(4, combo.Items.Count);
            Assert.Equal(3, combo.SelectedIndex);
            Assert.Equal("78", combo.getSelectedID());
            Assert.Equal("Saint Petersburg", combo.getSelectedName());
            // An empty or unknown code returns false.
            Assert.False(combo.SelectById(""));
            Assert.False(combo.SelectById("99"));

            combo.RemoveAllItems();
            Assert.Empty(combo.Items);
            // With no items the selected code is an empty string.
            Assert.Equal("", combo.getSelectedID());
            combo.AddElem("1", "Первый");
            combo.AddElem("2", "Второй с длинным наименованием");
            Assert.Equal(new[] { "  —  ", "Первый — 1", "Второй с длинным наименованием — 2" }, Items(combo));
            // AddElem lines follow the blank line, which AddEmtyItems puts back after
            // RemoveAllItems and whose code and name are a single space.
            Assert.Equal(new[] { " ", "1", "2" }, combo.getIdArray());
            Assert.Equal(new[] { " ", "Первый", "Второй с длинным наименованием" }, combo.getTextArray());

            combo.DropDownWidth = 1;
            // SetMaxWidth widens the drop-down to the measured width of the longest line.
            combo.SetMaxWidth();
            using (Graphics g = combo.CreateGraphics())
                Assert.Equal(g.MeasureString("Второй с длинным наименованием — 2", combo.Font).ToSize().Width, combo.DropDownWidth);
        }

        [Fact]
        public void TypeAheadSelectsCompletesAndRejects()
        {
            using (ComboForm f = new ComboForm(new Combo { WorkType = (int)Combo.WorkTypes.TextValue, AddEmtyItems = " ", Divider = " - " }, Regions()))
            {
                Combo c = f.Combo;
                List<string> seen = new List<string>();
                c.TextChanged += (s, e) => seen.Add(c.Text);
                // Typing Sa selects the matching line and completes the text; seen shows the text
                // passed through S after the first key.
                f.Xdo("type --delay 60 Sa");
                Assert.Equal("Saint Petersburg - 78", c.Text);
                Assert.Contains("S", seen);
                Assert.Equal("78", c.getSelectedID());
                // A key that matches no line is rejected and the text stays as it was.
                f.Xdo("type z");
                Assert.Equal("Saint Petersburg - 78", c.Text);
                Assert.Equal("Saint Petersburg", c.getSelectedName());

                // Backspace clears the whole text and the selection.
                f.Xdo("key BackSpace");
                Assert.Equal("", c.Text);
                Assert.Equal("", c.getSelectedID());
                f.Xdo("type --delay 60 Moscow");
                f.Xdo("key Right Right Right");
                // After Moscow and the cursor moves, typing 7 switches the mode to ValueText,
                // rebuilds the lines code first and selects 77.
                f.Xdo("type 7");
                Assert.Equal((int)Combo.WorkTypes.ValueText, c.WorkType);
                Assert.Equal(new[] { "  -  ", "77 - Moscow", "78 - Saint Petersburg", "54 - Novosibirsk" }, Items(c));
                Assert.Equal("77", c.getSelectedID());

                f.Xdo("key Delete");
                // With AllowNew, text that matches no line is kept and is taken as the selected
                // name.
                c.AllowNew = true;
                f.Xdo("type --delay 60 Zelenograd");
                Assert.Equal("Zelenograd", c.Text);
                Assert.Equal("Zelenograd", c.getSelectedName());
            }
        }

        [Fact]
        public void KeysAndColours()
        {
            // DefItem chooses the line shown first; one colour is for a chosen line, the other for
            // the blank one.
            Combo combo = new Combo { WorkType = (int)Combo.WorkTypes.TextValue, AddEmtyItems = " ", DefItem = "Moscow — 77", ColorSelected = Color.Honeydew, ColorUnselected = Color.MistyRose };
            using (ComboForm f = new ComboForm(combo, Regions()))
            {
                int before = 0, after = 0;
                bool? droppedAfterEnter = null;
                combo.onKeyDownBefore += (s, e) => before++;
                combo.onKeyDownAfter += (s, e) =>
                {
                    after++;
                    if (e.KeyCode == Keys.Enter) droppedAfterEnter = combo.DroppedDown;
                };
                // Down opens the list on the default line, and each key event fires once.
                f.Xdo("key Down");
                Assert.True(combo.DroppedDown);
                Assert.Equal("Moscow — 77", combo.Text);
                Assert.Equal(new[] { 1, 1 }, new[] { before, after });
                // Under Mono the Tab that Enter sends comes back to the control as a key and opens the list again.
                f.Xdo("key Return");
                // By the time onKeyDownAfter sees Enter, the list is closed.
                Assert.False(droppedAfterEnter);

                combo.SelectLine(2);
                Assert.Equal(Color.Honeydew, combo.BackColor);
                combo.SelectLine(0);
                Assert.Equal(Color.MistyRose, combo.BackColor);
            }
        }
    }
}
