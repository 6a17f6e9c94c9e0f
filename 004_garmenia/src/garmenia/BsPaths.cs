/*
 * Builds the folder and file paths the program uses, from a start folder passed in and from the
 * machine-wide application data folder. It also finds an external program's path in the registry
 * and runs external commands. Paths are computed anew on every read. UserData also depends on
 * UserSubDir, which callers set after construction. GetAppPath and CallExternalModule are
 * independent helpers, and on failure both reset the wait cursor to the default.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace garmenia {
    /// <summary>
    /// Класс указывающий все пути расположения файлов
    /// </summary>
    public class BsPaths {
        private readonly string _startPath;
        /// <summary>
        /// Must be set before UserData is read; while it is null or empty, UserData returns null.
        /// </summary>
        public string UserSubDir;

        /// <summary>
        /// Начальный путь на папку EasyBuh string strStartPath = @"D:\BS_VS09\BsExecute\bin\Debug"
        /// </summary>
        /// <param name="startPath"></param>
        public BsPaths(string startPath) {
            _startPath = startPath;
        }

        public string BsStart => _startPath;
        public string BsDll => Path.Combine(_startPath, "library");
        public string BsTemplates => Path.Combine(_startPath, "UserTemplates");

        /// <summary>
        /// Shared by every user of the machine; UserData points to a subfolder below this one.
        /// </summary>
        public string AllData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"VELMEVIK\bs_common");

        public string UserData
        {
            get
            {
                if (!string.IsNullOrEmpty(UserSubDir))
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        @"VELMEVIK\bs_common\UserData", UserSubDir);
                }
                return null;
            }
        }
        public string FileConfigName => Path.Combine(_startPath,"User.config");
        public string TmpBrowserFile => Path.Combine(_startPath,"TmpBrowserFile");

        /// <summary>
        /// Tries three registry sources in order and stops at the first that runs without an
        /// exception. An empty value found there is still returned as an empty string instead of
        /// falling through to the next source. Only when all three throw does it show a message and
        /// return an empty string.
        /// </summary>
        public string GetAppPath(string aKey)
        {
            var intErr = 0;
            var strPath = "";
            try {
                RegistryKey root = Registry.LocalMachine;
                RegistryKey subKey = root.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + aKey);
                // A missing key makes subKey null. The resulting exception moves the lookup on to the
                // next source.
                var s = subKey.GetValue("Path").ToString();
                if (s.Length > 0)
                    strPath = s + ((s[s.Length - 1] == '\\') ? "" : "\\") + aKey;
                subKey.Close();
            } catch {
                intErr = -1;
            }
            if (intErr >= 0) return strPath;
            intErr = 0;
            try {
                RegistryKey root = Registry.LocalMachine;
                // The second source is the edit command registered for the application, used only
                // when the App Paths lookup threw.
                RegistryKey subKey = root.OpenSubKey("Software\\Classes\\Applications\\" + aKey + "\\shell\\edit\\command");
                var v = subKey.GetValue("", "").ToString();
                if (v.Length > 0) {
                    var idx = v.IndexOf('/');
                    // Cuts the command just before the character that precedes its first slash,
                    // dropping the switches: "C:\x.exe /p" becomes "C:\x.exe". With no slash, or a
                    // slash at the start, the whole command is kept.
                    strPath = (idx > 0) ? v.Substring(0, idx - 1) : v;
                }
                subKey.Close();
            }
            catch
            {
                intErr = -1;
            }
            if (intErr >= 0) return strPath;

            try
            {
               // The third source reads the same command through the classes root view.
               RegistryKey root = Registry.ClassesRoot;
                RegistryKey subKey = root.OpenSubKey("Applications\\" + aKey + "\\shell\\edit\\command");
                var v = subKey.GetValue("", "").ToString();
                if (v.Length > 0) {
                    var idx = v.IndexOf('/');
                    strPath = (idx > 0) ? v.Substring(0, idx - 1) : v;
                }
                subKey.Close();
            }
            catch
            {
                MessageBox.Show("Error: Объект " + aKey + " не найден в реестре");
                Cursor.Current = Cursors.Default;
                return "";
            }
            return strPath;
        }

        /// <summary>
        /// Runs the command and blocks the calling thread until it ends. Returns 0 when the process
        /// started and exited, whatever its exit code. Returns -1, with strErr set to the exception
        /// message, when starting or waiting failed.
        /// </summary>
        public int CallExternalModule(string aCommand, string aArgs, ref string strErr) {
            try {
                var CallProc = new System.Diagnostics.Process {
                    StartInfo = {
                        FileName = aCommand
                    }
                };
                // All arguments become one quoted argument with inner quotes removed: a "b" c is
                // passed as "a b c", and null gives an empty quoted argument.
                CallProc.StartInfo.Arguments = "\"" + (aArgs ?? "").Replace("\"", "") + "\"";
                CallProc.StartInfo.CreateNoWindow = true;
                CallProc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Maximized;
                CallProc.Start();
                CallProc.WaitForExit();
                if (!CallProc.HasExited)
                    CallProc.Kill();
                CallProc.Close();
            }
            catch (Exception e) {
                strErr = e.Message;
                Cursor.Current = Cursors.Default;
                return -1;
            }
            return 0;
        }
    }
}
