/*
 * Tests the module framework: session parameters and permits in ParamLib, loading compiled modules
 * with HelperLib, driving them through IModuleSb, bindings and endpoints, service calls through
 * GlobC, local settings files, BsPaths, InfoOrg serialisation and file hashes. Each test instance
 * gets a fresh temporary folder with a library subfolder, created by the constructor and deleted
 * by Dispose. Host() builds a ParamLib rooted there, so the DLLs that Compile writes are the ones
 * Load finds. Tests run one at a time, which matters because they change the static BaseFont size
 * and the registry, and close dialogs through OnDialog.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Windows.Forms;
using AppliedClasses;
using garmenia;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;
using static SharedTests.Dialogs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FrameworkTests
{
    public class FrameworkTests : IDisposable
    {
        /// <summary>
        /// Each Disp override appends a marker to Text, so one string records which host commands
        /// arrived and in what order. ReDraw stores the size in Tag before calling the base method,
        /// so a test can see the last size the module received.
        /// </summary>
        private const string GoodModule = @"using System.Windows.Forms; using garmenia;
public class Mod : BrowserModule {
    public object BaseClass { get { return this; } }
    public Mod(Control c, ParamLib p) : base(c, p) { Controls.Add(new Label()); }
    public override void DispPrint() { Text += ""print;""; }
    public override void DispPageSetup() { Text += ""setup;""; }
    public override void DispUndo() { Text += ""undo;""; }
    public override void DispHotKey(KeyEventArgs key) { Text += key.KeyCode + "";""; }
    public override CloseResult DispClose() { return new CloseResult { IsClose = true, Message = ""closed"" }; }
    public override void ReDraw(float baseFont) { Tag = baseFont; base.ReDraw(baseFont); }
}";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder and
        /// compiled DLLs.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "garmenia-" + Guid.NewGuid().ToString("N"));

        public FrameworkTests()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "library"));
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        internal static AppliedUserInfo Info(string server = "http://127.0.0.1:1")
        {
            AppliedUserInfo info = new AppliedUserInfo();
            info.User.Id = 5;
            info.User.FamilyName = "Петров";
            info.User.FirstName = "Пётр";
            info.User.SecondaryName = "Петрович";
            info.User.SessionId = "session-5";
            info.AppliedSystem.Id = 7;
            info.AppliedSystem.Name = "Учёт";
            info.AppliedSystem.Address = server;
            return info;
        }

        private ParamLib Host()
        {
            // The first connection is BasicBindingConnection, as
            // ConnectionsBuildBindingsAndEndpoints checks; that is where the "/basic" suffix of
            // endpoint URIs comes from.
            ParamLib p = new ParamLib(Info(), new BsPaths(_dir), null, ListConnction.Items[0]);
            // Mod.dll gets a role and «Правка» = 1, and Other.dll gets «Правка» = 0 without a
            // role, so a zero permit can be told apart from a missing one (-1).
            p.SetPermit(new List<AppliedFile>
            {
                new AppliedFile { File = "Mod.dll", RoleId = "2", RoleName = "Оператор", ListPermit = new Dictionary<string, int> { { "Правка", 1 } } },
                new AppliedFile { File = "Other.dll", ListPermit = new Dictionary<string, int> { { "Правка", 0 } } }
            });
            return p;
        }

        private void Compile(string name, string source, params string[] references)
        {
            // The framework assembly is referenced by location so that sources can derive from
            // BrowserModule; extra references such as Dep.dll are appended, and output goes to the
            // library folder.
            CompilerParameters cp = new CompilerParameters(new[] { "System.dll", "System.Drawing.dll", "System.Windows.Forms.dll", typeof(BrowserModule).Assembly.Location }.Concat(references).ToArray(),
                Path.Combine(_dir, "library", name));
            CompilerResults res = new CSharpCodeProvider().CompileAssemblyFromSource(cp, source);
            // On failure, the assertion message carries the compiler output.
            Assert.False(res.Errors.HasErrors, string.Join("\n", res.Output.Cast<string>()));
        }

        private int Load(string name, Control container, ref object module, ref string err)
        {
            // Each call builds a new HelperLib over a new Host(), so no load state carries over
            // between calls.
            return new HelperLib(Host()).LoadLibrary(name, container, ref module, ref err);
        }

        [Fact]
        public void SessionParameters()
        {
            AppliedUserInfo noUser = Info();
            noUser.User = null;
            AppliedUserInfo noSystem = Info();
            noSystem.AppliedSystem = null;
            // Missing session info, user or applied system is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => new ParamLib(null, null, null, null));
            Assert.Throws<ArgumentException>(() => new ParamLib(noUser, null, null, null));
            Assert.Throws<ArgumentException>(() => new ParamLib(noSystem, null, null, null));

            ParamLib host = Host();
            // Fio joins family, first and secondary names with spaces, and BsSysId is the system
            // id as text.
            Assert.Equal(new object[] { 5, "session-5", "http://127.0.0.1:1", "Петров Пётр Петрович", "7", "Учёт" },
                new object[] { host.UserId, host.SessionId, host.ServerName, host.Fio, host.BsSysId, host.BsSysName });
            // Setting an empty list afterwards does not remove the earlier permits:
            // Create("mod.dll") still gets Mod.dll's right and role, so the name match also
            // ignores case.
            host.SetPermit(new List<AppliedFile>());
            ParamLib module = host.Create("mod.dll");
            Assert.Equal("mod.dll", module.LibFile);
            Assert.Equal(1, module.GetPermit("Правка"));
            // An unknown right gives -1, and so does any right of an unknown library.
            Assert.Equal(-1, module.GetPermit("Удаление"));
            Assert.Equal("2", module.RoleId);
            Assert.Equal("Оператор", module.RoleName);
            Assert.Equal(-1, host.Create("None.dll").GetPermit("Правка"));
            // A blank library name is rejected.
            Assert.Throws<ArgumentException>(() => host.Create(" "));

            // Error keeps the first message and ignores later ones until Dispose clears it.
            module.Error = "первая";
            module.Error = "вторая";
            Assert.Equal("первая", module.Error);
            module.Dispose();
            Assert.Null(module.Error);
        }

        [Fact]
        public void LoadLibraryCreatesTheModuleWithItsParameters()
        {
            Compile("Mod.dll", GoodModule);
            Panel container = new Panel();
            object module = null;
            string err = null;
            Assert.Equal(1, Load("Mod.dll", container, ref module, ref err));
            BrowserModule bm = Assert.IsAssignableFrom<BrowserModule>(module);
            Assert.Same(container, bm.Parent);
            Assert.Equal(1, bm.CrMod.GetPermit("Правка"));
            Assert.Equal("Петров Пётр Петрович", bm.CrMod.UserName);
            Assert.Equal("7", bm.CrMod.BsSysId);

            ParamLib p = null;
            HelperLib helper = new HelperLib(Host());
            // GetParamForCreateInstance returns 1 and fills p with the parameters for that file.
            Assert.Equal(1, helper.GetParamForCreateInstance("Other.dll", ref p));
            Assert.Equal(0, p.GetPermit("Правка"));
            // An empty name gives -1, and the reason is kept in helper.Error.
            Assert.Equal(-1, helper.GetParamForCreateInstance("", ref p));
            Assert.StartsWith("Ошибка при чтении параметров", helper.Error);
        }

        [Fact]
        public void LoadLibraryFailures()
        {
            // Each library stops loading at a different stage: Plain has no BaseClass, NoCtor has
            // no (Control, ParamLib) constructor, Throws fails inside its constructor, and NoDep
            // derives from a type in Dep.dll, which is deleted after compiling, so its types
            // cannot be read.
            Compile("Plain.dll", "public class Plain { }");
            Compile("NoCtor.dll", "public class M { public object BaseClass { get { return null; } } }");
            Compile("Throws.dll", "public class M { public object BaseClass { get { return null; } } public M(System.Windows.Forms.Control c, garmenia.ParamLib p) { throw new System.Exception(\"сбой модуля\"); } }");
            Compile("Dep.dll", "public class DepBase : System.Windows.Forms.UserControl { }");
            Compile("NoDep.dll", "public class M : DepBase { public object BaseClass { get { return null; } } }", Path.Combine(_dir, "library", "Dep.dll"));
            File.Delete(Path.Combine(_dir, "library", "Dep.dll"));
            object module = null;
            string err = null;
            // A null name is reported before any file lookup.
            Assert.Equal(-1, Load(null, null, ref module, ref err));
            Assert.Equal("Не указано имя библиотеки.", err);
            Assert.Equal(-1, Load("Missing.dll", null, ref module, ref err));
            Assert.StartsWith("Ошибка при поиске библиотеки Missing.dll", err);
            Assert.Equal(-1, Load("Plain.dll", null, ref module, ref err));
            Assert.Equal("Не найден базовый класс в библиотеке Plain.dll", err);
            Assert.Equal(-1, Load("NoCtor.dll", null, ref module, ref err));
            Assert.StartsWith("Соответствующий открытый конструктор не найден в библиотеке NoCtor.dll", err);
            Assert.Equal(-1, Load("Throws.dll", null, ref module, ref err));
            Assert.StartsWith("Вызываемый конструктор создает исключение в библиотеке Throws.dll", err);
            // The constructor's own exception message is included in err.
            Assert.Contains("сбой модуля", err);
            Panel container = new Panel();
            Assert.Equal(-1, Load("NoDep.dll", container, ref module, ref err));
            Assert.StartsWith("Ошибка при чтении типов из библиотеки NoDep.dll", err);
            // After a failed load, the container's cursor must be back at Default.
            Assert.Equal(Cursors.Default, container.Cursor);
        }

        [Fact]
        public void HostDrivesTheModuleThroughIModuleSb()
        {
            Compile("Mod.dll", GoodModule);
            object module = null;
            string err = null;
            Assert.Equal(1, Load("Mod.dll", new Panel(), ref module, ref err));
            IModuleSb sb = (IModuleSb)module;
            BrowserModule bm = (BrowserModule)module;
            sb.DispPrint();
            sb.DispPageSetup();
            sb.DispUndo();
            sb.DispHotKey(new KeyEventArgs(Keys.F5));
            // The markers arrive in call order; the hot key is written as its KeyCode name.
            Assert.Equal("print;setup;undo;F5;", bm.Text);
            Assert.Equal("closed", sb.DispClose().Message);

            List<object> events = new List<object>();
            sb.OnStartTimer += (s, e) => events.Add("start");
            sb.OnSetPoint += (s, e) => events.Add("point");
            sb.OnEndTimer += (s, e) => events.Add(s);
            // The three Generate calls raise the start, point and end events; the end event's
            // sender is the message passed in.
            bm.GenerateStart();
            bm.GeneratePoint();
            bm.GenerateEnd("готово");
            Assert.Equal(new object[] { "start", "point", "готово" }, events);

            try
            {
                BaseFont.Size = 14f;
                // The size change reaches the module's first child through its ReDraw override and
                // the base call.
                Assert.Equal(14f, bm.Controls[0].Font.Size);
                // A disposed module no longer follows the base font.
                bm.Dispose();
                BaseFont.Size = 12f;
                Assert.Equal(14f, bm.Tag);
            }
            finally
            {
                // BaseFont is static, so it is restored to 10, the size the example host also
                // calls normal.
                BaseFont.Size = 10f;
            }
        }

        [Fact]
        public void ConnectionsBuildBindingsAndEndpoints()
        {
            Assert.Equal(new[] { "BasicBindingConnection", "WsBindingConnection" }, ListConnction.Items.Select(c => c.Name));
            Assert.All(ListConnction.Items, c => Assert.False(string.IsNullOrEmpty(c.Comment)));

            BasicHttpBinding plain = (BasicHttpBinding)new BasicBindingConnection().GetBinding(false);
            Assert.Equal(BasicHttpSecurityMode.None, plain.Security.Mode);
            Assert.Equal(404003200, plain.MaxReceivedMessageSize);

            HelperLib helper = new HelperLib(Host());
            Assert.IsType<BasicHttpBinding>(helper.GetBinding(false));
            Assert.Equal(BasicHttpSecurityMode.None, helper.GetBasicBinding(false).Security.Mode);
            Assert.Equal(BasicHttpSecurityMode.None, HelperLib.GetBasicBindings(false).Security.Mode);
            EndpointAddress current = helper.GetEndpointForCurrentServer("/SK/S.svc");
            // The endpoint URI is the server address plus the service path plus "/basic".
            Assert.Equal("http://127.0.0.1:1/SK/S.svc/basic", current.Uri.ToString());
            // Writes the ClientOrgId address header as XML so its text value can be searched.
            Func<EndpointAddress, string> header = a =>
            {
                StringWriter sw = new StringWriter();
                using (System.Xml.XmlDictionaryWriter w = System.Xml.XmlDictionaryWriter.CreateDictionaryWriter(System.Xml.XmlWriter.Create(sw)))
                    a.Headers.FindHeader("ClientOrgId", "").WriteAddressHeader(w);
                return sw.ToString();
            };
            // For the current server, the header carries the session id; for any server it carries
            // the value passed in, as the next check shows.
            Assert.Contains(">session-5<", header(current));
            Assert.Equal("http://h/x/basic", helper.GetEndpointForAnyServer("http://h/x").Uri.ToString());
            Assert.Contains(">org<", header(new BasicBindingConnection().GetEndpointForAnyServers("http://h/x", "org")));
        }

        [Fact]
        public void InvokeServiceShowsFailures()
        {
            DataSet good = new DataSet();
            good.Tables.Add("DATA");
            // A DataSet with a DATA table passes through unchanged, with or without a title.
            Assert.Same(good, GlobC.InvokeService("p", null, null, null, null, "Заголовок", (a, b, c, d, e) => good));
            Assert.Same(good, GlobC.InvokeService("p", null, null, null, null, (a, b, c, d, e) => good));

            DataSet message = new DataSet();
            message.Tables.Add("DATA");
            DataTable mt = message.Tables.Add("MESSAGE");
            mt.Columns.Add("INFO");
            mt.Columns.Add("FULL");
            mt.Rows.Add("Нет прав", "подробно");
            List<string> shown = new List<string>();
            GlobC.RealService[] services =
            {
                (a, b, c, d, e) => { throw new InvalidOperationException("сбой службы"); },
                (a, b, c, d, e) => new DataSet(),
                (a, b, c, d, e) => message
            };
            // The three services cover an exception, a DataSet without tables and a MESSAGE table;
            // with a title, each one shows a message box and returns null, and OnDialog records
            // its text and closes it.
            foreach (GlobC.RealService rc in services)
            {
                OnDialog(f => { shown.Add(MessageText(f)); f.Close(); });
                Assert.Null(GlobC.InvokeService("p", null, null, null, null, "Заголовок", rc));
            }
            Assert.StartsWith("Заголовок (exception):\r\nсбой службы", shown[0]);
            Assert.Equal("Заголовок (empty)", shown[1]);
            // The MESSAGE row's INFO and FULL columns follow the title on separate lines.
            Assert.Equal("Заголовок (error):\r\nНет прав\r\nподробно", shown[2]);

            // Without a title, an exception becomes a DataSet whose MESSAGE row holds the
            // exception text as INFO, "Error" as TYPE, "-1" as CODE and a non-empty FULL.
            DataRow r = GlobC.InvokeService("p", null, null, null, null, services[0]).Tables["MESSAGE"].Rows[0];
            Assert.Equal(new object[] { "сбой службы", "Error", "-1" }, new[] { r["INFO"], r["TYPE"], r["CODE"] });
            Assert.False(string.IsNullOrEmpty((string)r["FULL"]));
        }

        [Fact]
        public void LocalSettingsAreWrittenReadAndCleared()
        {
            string module = "test-" + Guid.NewGuid().ToString("N");
            string file = Path.Combine(Application.StartupPath, "LocalSettings", module + ".cfg");
            // Settings go to one file per module under LocalSettings, as key=value lines in code
            // page 1251. Keys keep the order of their first write: writing Width again replaces
            // its value in place.
            GlobC.WriteLocalSettings(module, "ColumnWidth", "50");
            GlobC.WriteLocalSettings(module, "Width", "100");
            GlobC.WriteLocalSettings(module, "Title", "Ширина");
            GlobC.WriteLocalSettings(module, "Width", "120");
            Assert.Equal("ColumnWidth=50\r\nWidth=120\r\nTitle=Ширина\r\n".Replace("\r\n", Environment.NewLine), File.ReadAllText(file, Encoding.GetEncoding(1251)));
            Assert.Equal("120", GlobC.ReadLocalSettings(module, "Width"));
            Assert.Equal("Ширина", GlobC.ReadLocalSettings(module, "Title"));
            // A missing key reads as null; after ClearLocalSettings the file is gone and every
            // read gives null.
            Assert.Null(GlobC.ReadLocalSettings(module, "Height"));
            GlobC.ClearLocalSettings(module);
            Assert.False(File.Exists(file));
            Assert.Null(GlobC.ReadLocalSettings(module, "Width"));
        }

        [Fact]
        public void BsPathsFromTheStartPath()
        {
            BsPaths paths = new BsPaths(_dir);
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // All paths but AllData are derived from the start folder; AllData sits under the
            // common application data folder.
            Assert.Equal(new[] { _dir, Path.Combine(_dir, "library"), Path.Combine(_dir, "UserTemplates"), Path.Combine(_dir, "User.config"), Path.Combine(_dir, "TmpBrowserFile"), Path.Combine(common, @"VELMEVIK\bs_common") },
                new[] { paths.BsStart, paths.BsDll, paths.BsTemplates, paths.FileConfigName, paths.TmpBrowserFile, paths.AllData });
            // UserData stays null until UserSubDir is set, and then it is a subfolder of AllData's
            // UserData.
            Assert.Null(paths.UserData);
            paths.UserSubDir = "u5";
            Assert.Equal(Path.Combine(common, @"VELMEVIK\bs_common\UserData", "u5"), paths.UserData);

            string err = null;
            // The double quote is removed from the argument, so the file created is "ab"; 0 means
            // success, and -1 with a filled err means the program could not be run.
            Assert.Equal(0, paths.CallExternalModule("touch", Path.Combine(_dir, "a\"b"), ref err));
            Assert.True(File.Exists(Path.Combine(_dir, "ab")));
            Assert.Equal(-1, paths.CallExternalModule(Path.Combine(_dir, "no-such-program"), "x", ref err));
            Assert.False(string.IsNullOrEmpty(err));
        }

        [Fact]
        public void BsPathsGetAppPathLooksUpTheRegistry()
        {
            BsPaths paths = new BsPaths(_dir);
            string app = "garmenia-test-" + Guid.NewGuid().ToString("N") + ".exe";
            string appPaths = @"Software\Microsoft\Windows\CurrentVersion\App Paths\" + app;
            try
            {
                Registry.LocalMachine.CreateSubKey(@"Software\Classes\Applications\" + app + @"\shell\edit\command").SetValue("", @"C:\Edit\edit.exe /e");
                Registry.ClassesRoot.CreateSubKey(@"Applications\" + app + @"\shell\edit\command").SetValue("", @"C:\Root\root.exe");
                // With both edit commands present, the result is the executable from the command,
                // without its arguments.
                Assert.Equal(@"C:\Edit\edit.exe", paths.GetAppPath(app));
                Registry.LocalMachine.CreateSubKey(appPaths).SetValue("Path", @"C:\Apps\");
                // An App Paths entry takes precedence: its Path value joined with the application
                // name is returned.
                Assert.Equal(@"C:\Apps\" + app, paths.GetAppPath(app));
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes\Applications\" + app);
                Registry.LocalMachine.DeleteSubKeyTree(appPaths);
                Assert.Equal(@"C:\Root\root.exe", paths.GetAppPath(app));
                Registry.ClassesRoot.DeleteSubKeyTree(@"Applications\" + app);
                string shown = null;
                OnDialog(f => { shown = MessageText(f); f.Close(); });
                // With nothing found, the result is an empty string and a message box names the
                // missing object.
                Assert.Equal("", paths.GetAppPath(app));
                Assert.Equal("Error: Объект " + app + " не найден в реестре", shown);
            }
            finally
            {
                // Cleanup passes false so that keys already deleted in the test do not throw.
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes\Applications\" + app, false);
                Registry.LocalMachine.DeleteSubKeyTree(appPaths, false);
                Registry.ClassesRoot.DeleteSubKeyTree(@"Applications\" + app, false);
            }
        }

        [Fact]
        public void OrganisationSettingsAndUserInfo()
        {
            string file = Path.Combine(_dir, "config.org");
            InfoOrg org = new InfoOrg { Id = 3, FullName = "ООО «Ромашка»", ShortName = "Ромашка", Email = "a@b.ru", ConnectDate = new DateTime(2026, 1, 2, 3, 4, 5) };
            // Serialize returns null when it succeeds; Deserialize returns null for a missing or
            // malformed file.
            Assert.Null(org.Serialize(file));
            InfoOrg back = InfoOrg.Deserialize(file);
            Assert.Equal(new object[] { 3, "ООО «Ромашка»", "Ромашка", "a@b.ru", org.ConnectDate }, new object[] { back.Id, back.FullName, back.ShortName, back.Email, back.ConnectDate });
            Assert.Null(InfoOrg.Deserialize(Path.Combine(_dir, "none.org")));
            File.WriteAllText(file, "<InfoOrg><Id>x");
            Assert.Null(InfoOrg.Deserialize(file));

            AppliedUserInfo info = new AppliedUserInfo();
            // A fresh AppliedUserInfo has UserId -1, and Fio leaves out the missing first name
            // without adding an extra space.
            Assert.Equal(-1, info.UserId);
            info.User.FamilyName = "Иванов";
            info.User.SecondaryName = "Иванович";
            Assert.Equal("Иванов Иванович", info.Fio);
        }

        [Fact]
        public void FileHashIsUpperCaseMd5()
        {
            string file = Path.Combine(_dir, "abc.txt");
            File.WriteAllText(file, "abc");
            string err = null;
            // The buffer and the file with the same bytes give the same upper-case hex hash.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", FileSendingHelper.GetBufferHash(Encoding.ASCII.GetBytes("abc"), ref err));
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", FileSendingHelper.GetFileHash(file, ref err));
            Assert.Null(err);
            // A missing file gives null, and the reason goes to err.
            Assert.Null(FileSendingHelper.GetFileHash(Path.Combine(_dir, "none.txt"), ref err));
            Assert.StartsWith("Не удалось прочитать файл для вычисления hash", err);
        }
    }
}
