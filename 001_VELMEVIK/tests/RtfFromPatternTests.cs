/*
 * Tests for RtfFromPattern, which fills an RTF template read in Windows-1251 from either a DataSet
 * or its XmlDocument form and writes the result in the same code page. The DataSet and XML engines
 * are checked against the same template and expected text, so both paths must give identical
 * output. Other tests cover error texts, the save dialog, opening the report, the registry lookup
 * of an application path and running an external program.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Xunit;
using static SharedTests.Dialogs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VELMEVIK.Tests
{
    public class RtfFromPatternTests : IDisposable
    {
        /// <summary>
        /// Templates and results are written and read in this code page so the Cyrillic text
        /// survives the round trip.
        /// </summary>
        private static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);
        private const string Template = "{\\rtf1 ~*Report:Title*~\\par Всего: ~*Item:@COUNT*~\\par\n~*begscan(Item)*~~*@ROWNUM*~. ~*Item:Name*~ — ~*Item:Qty*~\\par\n~*endscan(Item)*~}";
        private const string Expected = "{\\rtf1 Остатки\\par Всего: 2\\par\n1. Бумага — 12\\par\n2. Скрепки — 300\\par\n}";
        // A null field is left out of its record by GetXml: it must stay empty, not take a later record's value.
        private const string NullFieldTemplate = "{\\rtf1 ~*begscan(Line)*~~*Line:Goods*~=~*Line:Qty*~;~*endscan(Line)*~}";
        private const string NullFieldExpected = "{\\rtf1 a=1;b=;c=3;}";
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own folder, created in
        /// the constructor and deleted with its contents in Dispose.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "velmevik-" + Guid.NewGuid().ToString("N"));

        public RtfFromPatternTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Each call uses a new file name, so several templates in one test never overwrite one
        /// another.
        /// </summary>
        private string WriteTemplate(string text)
        {
            string file = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".rtf");
            File.WriteAllText(file, text, Cp1251);
            return file;
        }

        private static DataSet Goods()
        {
            DataSet ds = new DataSet();
            ds.Tables.Add("Report").Columns.Add("Title");
            ds.Tables["Report"].Rows.Add("Остатки");
            DataTable item = ds.Tables.Add("Item");
            item.Columns.Add("Name");
            item.Columns.Add("Qty");
            item.Rows.Add("Бумага", "12");
            item.Rows.Add("Скрепки", "300");
            return ds;
        }

        private static DataSet LinesWithNull()
        {
            DataSet ds = new DataSet();
            DataTable line = ds.Tables.Add("Line");
            line.Columns.Add("Goods");
            line.Columns.Add("Qty");
            line.Rows.Add("a", "1");
            line.Rows.Add("b", DBNull.Value);
            line.Rows.Add("c", "3");
            return ds;
        }

        /// <summary>
        /// Passes a DataSet through GetXml, so the XML engine sees the same data the DataSet engine
        /// gets.
        /// </summary>
        private static XmlDocument ToXml(DataSet ds)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(ds.GetXml());
            return xml;
        }

        private static XmlDocument GoodsXml()
        {
            return ToXml(Goods());
        }

        [Fact]
        public void DataSetEngineFillsTemplateInWindows1251()
        {
            string result = Path.Combine(_dir, "r.rtf");
            string err = null;
            // Success returns 1, and the second call overwrites the same result file.
            Assert.Equal(1, RtfFromPattern.GenerateRtfFile(WriteTemplate(Template), Goods(), result, ref err));
            Assert.Equal(Expected, File.ReadAllText(result, Cp1251));
            Assert.Equal(1, RtfFromPattern.GenerateRtfFile(WriteTemplate(NullFieldTemplate), LinesWithNull(), result, ref err));
            Assert.Equal(NullFieldExpected, File.ReadAllText(result, Cp1251));
        }

        [Fact]
        public void DataSetEngineErrors()
        {
            string err = null;
            // Failures return -1 and put the message in err: a missing template, then a begscan
            // with no endscan, and an endscan with no begscan.
            Assert.Equal(-1, RtfFromPattern.GenerateRtfFile(Path.Combine(_dir, "none.rtf"), Goods(), Path.Combine(_dir, "r.rtf"), ref err));
            Assert.StartsWith("Не найден файл шаблона: ", err);
            Assert.Equal(-1, RtfFromPattern.GenerateRtfFile(WriteTemplate("a ~*begscan(Item)*~ b"), Goods(), Path.Combine(_dir, "r.rtf"), ref err));
            Assert.StartsWith("Ошибка в шаблоне, найден begscan без endscan", err);
            Assert.Equal(-1, RtfFromPattern.GenerateRtfFile(WriteTemplate("a ~*endscan(Item)*~ b"), Goods(), Path.Combine(_dir, "r.rtf"), ref err));
            Assert.StartsWith("Ошибка в шаблоне, найден endscan без begscan", err);
        }

        [Fact]
        public void XmlEngineGivesTheSameReport()
        {
            string result = Path.Combine(_dir, "x.rtf");
            string err = null;
            // The XML overload gets data built from the same DataSet, so it must produce exactly
            // Expected.
            Assert.Equal(1, RtfFromPattern.GenerateRtfFile(WriteTemplate(Template), GoodsXml(), result, ref err));
            Assert.Equal(Expected, File.ReadAllText(result, Cp1251));
            Assert.Equal(1, RtfFromPattern.GenerateRtfFile(WriteTemplate(NullFieldTemplate), ToXml(LinesWithNull()), result, ref err));
            Assert.Equal(NullFieldExpected, File.ReadAllText(result, Cp1251));

            Func<string, XmlDocument, string> render = (template, xml) =>
            {
                Assert.Equal(1, RtfFromPattern.GenerateRtfFile(WriteTemplate(template), xml, result, ref err));
                return File.ReadAllText(result, Cp1251);
            };
            XmlDocument declared = new XmlDocument();
            // An XML declaration and a comment before the data root do not change the output.
            declared.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><!-- остатки -->" + Goods().GetXml());
            Assert.Equal(Expected, render(Template, declared));
            // Each scan of the same table starts again from its first row, so two scans give the
            // names and then the quantities.
            Assert.Equal("Бумага;Скрепки;|12;300;", render("~*begscan(Item)*~~*Item:Name*~;~*endscan(Item)*~|~*begscan(Item)*~~*Item:Qty*~;~*endscan(Item)*~", GoodsXml()));
            // A scan over a table absent from the XML still emits its own text once, while the
            // Item scan nested inside it emits nothing, giving [xy].
            Assert.Equal("[xy]", render("[~*begscan(None)*~x~*begscan(Item)*~~*Item:Name*~~*endscan(Item)*~y~*endscan(None)*~]", GoodsXml()));
            // An opening ~* with no closing marker is copied through as plain text.
            Assert.Equal("Остатки, ~* без конца", render("~*Report:Title*~, ~* без конца", GoodsXml()));
        }

        [Fact]
        public void XmlEngineErrors()
        {
            string err = null;
            Assert.Equal(-1, RtfFromPattern.GenerateRtfFile(Path.Combine(_dir, "none.rtf"), GoodsXml(), Path.Combine(_dir, "x.rtf"), ref err));
            Assert.StartsWith("Не найден файл шаблона: ", err);
            // An output path in a folder that does not exist fails with -1, and the exact message
            // for this case is pinned.
            Assert.Equal(-1, RtfFromPattern.GenerateRtfFile(WriteTemplate(Template), GoodsXml(), Path.Combine(_dir, "no-dir", "x.rtf"), ref err));
            Assert.Equal("Файл c данными занят. Укажите другое имя", err);
            Assert.Equal(-1, RtfFromPattern.GenerateRtfFile(WriteTemplate("a ~*begscan(Item)*~ b"), GoodsXml(), Path.Combine(_dir, "x.rtf"), ref err));
            Assert.StartsWith("Ошибка в шаблоне, найден begscan без endscan", err);
            Assert.Equal(-1, RtfFromPattern.GenerateRtfFile(WriteTemplate("a ~*endscan(Item)*~ b"), GoodsXml(), Path.Combine(_dir, "x.rtf"), ref err));
            Assert.StartsWith("Ошибка в шаблоне, найден endscan без begscan", err);
        }

        [Fact]
        public void SaveDialogChoosesTheResultFile()
        {
            string result = Path.Combine(_dir, "chosen.rtf");
            // The dialog callback sets the one combo box whose text is empty to the result path
            // and presses the accept button.
            OnDialog(f =>
            {
                f.Controls.OfType<ComboBox>().Single(c => c.Text == "").Text = result;
                ((Button)f.AcceptButton).PerformClick();
            });
            string err = null;
            // This overload takes no output path, so the file name comes from the save dialog
            // handled above.
            Assert.Equal(1, RtfFromPattern.GenerateRtfFile(WriteTemplate(Template), GoodsXml(), ref err));
            Assert.Equal(Expected, File.ReadAllText(result, Cp1251));
        }

        [Fact]
        public void SaveDialogClosedWithoutName()
        {
            OnDialog(f => f.Close());
            string err = null;
            Assert.Equal(-1, RtfFromPattern.GenerateRtfFile(WriteTemplate(Template), GoodsXml(), ref err));
            Assert.Equal("Вы не выбрали имя создаваемого файла", err);
        }

        [Fact]
        public void GenerateAndOpenWritesTheReport()
        {
            bool shown = false;
            OnDialog(f => { shown = true; f.Close(); });
            string result = Path.Combine(_dir, "open.rtf");
            string err = null;
            // Returns 1 after writing the report; the call also shows a dialog, which the callback
            // records and closes.
            Assert.Equal(1, RtfFromPattern.GenerateRtfFileAndOpen(WriteTemplate(Template), GoodsXml(), result, ref err));
            Assert.Equal(Expected, File.ReadAllText(result, Cp1251));
            Assert.True(shown);
        }

        [Fact]
        public void GetAppPathLooksUpTheRegistry()
        {
            // A GUID in the executable name keeps these registry keys apart from real ones and
            // from earlier runs.
            string app = "velmevik-test-" + Guid.NewGuid().ToString("N") + ".exe";
            string appPaths = @"Software\Microsoft\Windows\CurrentVersion\App Paths\" + app;
            string classes = @"Software\Classes\Applications\" + app + @"\shell\edit\command";
            string root = @"Applications\" + app + @"\shell\edit\command";
            try
            {
                // Lookup order traced: with only the two command keys present, the HKLM
                // Software\Classes entry wins, and only the part before its arguments is returned.
                Registry.LocalMachine.CreateSubKey(classes).SetValue("", @"C:\Edit\edit.exe /e");
                Registry.ClassesRoot.CreateSubKey(root).SetValue("", @"C:\Root\root.exe /e");
                Assert.Equal(@"C:\Edit\edit.exe", RtfFromPattern.GetAppPath(app));
                // An App Paths entry with a Path value then takes precedence, giving that folder
                // joined with the executable name.
                Registry.LocalMachine.CreateSubKey(appPaths).SetValue("Path", @"C:\Apps");
                Assert.Equal(@"C:\Apps\" + app, RtfFromPattern.GetAppPath(app));
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes\Applications\" + app);
                Registry.LocalMachine.DeleteSubKeyTree(appPaths);
                // With both HKLM keys gone, the HKEY_CLASSES_ROOT command is used.
                Assert.Equal(@"C:\Root\root.exe", RtfFromPattern.GetAppPath(app));
                Registry.ClassesRoot.DeleteSubKeyTree(@"Applications\" + app);
                bool shown = false;
                OnDialog(f => { shown = true; f.Close(); });
                // With nothing registered, an empty string is returned and a dialog is shown.
                Assert.Equal("", RtfFromPattern.GetAppPath(app));
                Assert.True(shown);
            }
            finally
            {
                // Passing false makes cleanup ignore keys already deleted in the try block.
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes\Applications\" + app, false);
                Registry.LocalMachine.DeleteSubKeyTree(appPaths, false);
                Registry.ClassesRoot.DeleteSubKeyTree(@"Applications\" + app, false);
            }
        }

        [Fact]
        public void CallExternalModuleRunsAndWaits()
        {
            // The name contains spaces, so the file appears under this exact name only if the path
            // reaches touch as one argument.
            string made = Path.Combine(_dir, "made by touch");
            string err = null;
            // The file is checked right after the call returns 0, so this relies on the call
            // waiting for touch to finish.
            Assert.Equal(0, RtfFromPattern.CallExternalModule("touch", made, ref err));
            Assert.True(File.Exists(made));
            // A program that cannot be started gives -1 and a non-empty error text.
            Assert.Equal(-1, RtfFromPattern.CallExternalModule(Path.Combine(_dir, "no-such-program"), made, ref err));
            Assert.False(string.IsNullOrEmpty(err));
        }
    }
}
