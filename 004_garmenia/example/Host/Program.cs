/*
 * Builds a session for a fixed user and applied system, wraps it in ParamLib with permits for
 * ExampleModule.dll, and loads that module into a panel of a form through HelperLib. The server
 * address comes from the first command-line argument when one is given. The loaded module is then
 * handled as IModuleSb: its timer events update the status label, and the File menu calls its
 * print, undo and close handlers. Main returns 1 when loading fails and 0 after the form closes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AppliedClasses;
using garmenia;

namespace ExampleHost
{
    /// <summary>
    /// Пример программы-хозяина: строит сеанс, загружает модуль library/ExampleModule.dll и передаёт ему команды меню
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Windows Forms, including the module's file dialogs, needs a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            AppliedUserInfo info = new AppliedUserInfo();
            info.User.Id = 1;
            info.User.FamilyName = "Иванов";
            info.User.FirstName = "Иван";
            info.User.SecondaryName = "Иванович";
            info.User.SessionId = Guid.NewGuid().ToString();
            info.AppliedSystem.Id = 7;
            info.AppliedSystem.Name = "Учёт";
            info.AppliedSystem.Address = args.Length > 0 ? args[0] : "http://127.0.0.1:8733";

            // The permit list gives ExampleModule.dll the right «Правка» with value 1, which the
            // module reads back through CrMod.GetPermit.
            ParamLib param = new ParamLib(info, new BsPaths(Application.StartupPath), null, ListConnction.Items[0]);
            param.SetPermit(new List<AppliedFile>
            {
                new AppliedFile { File = "ExampleModule.dll", ListPermit = new Dictionary<string, int> { { "Правка", 1 } } }
            });

            Form frm = new Form { Text = "Пример хозяина модулей", Width = 640, Height = 400 };
            Panel container = new Panel { Dock = DockStyle.Fill };
            StatusStrip status = new StatusStrip();
            ToolStripStatusLabel lblStatus = new ToolStripStatusLabel("Готово");
            status.Items.Add(lblStatus);
            frm.Controls.Add(container);
            frm.Controls.Add(status);

            object module = null;
            string err = null;
            // LoadLibrary places the module in the container; a negative result means failure,
            // with the reason in err.
            if (new HelperLib(param).LoadLibrary("ExampleModule.dll", container, ref module, ref err) < 0)
            {
                MessageBox.Show(err, "Ошибка загрузки модуля");
                return 1;
            }
            IModuleSb sb = (IModuleSb)module;
            sb.OnStartTimer += (s, e) => lblStatus.Text = "Выполняется...";
            // GenerateEnd passes its message as the sender, so the label ends with the module's
            // result text.
            sb.OnEndTimer += (s, e) => lblStatus.Text = (string)s;

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem file = new ToolStripMenuItem("Файл");
            file.DropDownItems.Add("Печать", null, (s, e) => sb.DispPrint());
            file.DropDownItems.Add("Отменить", null, (s, e) => sb.DispUndo());
            file.DropDownItems.Add("Закрыть", null, (s, e) =>
            {
                CloseResult res = sb.DispClose();
                // A null result counts as consent to close; otherwise the form stays open and the
                // module's reason goes to the status bar.
                if (res == null || res.IsClose) frm.Close();
                else lblStatus.Text = res.Message;
            });
            ToolStripMenuItem view = new ToolStripMenuItem("Вид");
            // BaseFont is static; changing its size makes a live module redraw its controls at
            // that size, as the tests check.
            view.DropDownItems.Add("Крупный шрифт", null, (s, e) => BaseFont.Size = 14f);
            view.DropDownItems.Add("Обычный шрифт", null, (s, e) => BaseFont.Size = 10f);
            menu.Items.Add(file);
            menu.Items.Add(view);
            frm.Controls.Add(menu);
            frm.MainMenuStrip = menu;

            Application.Run(frm);
            return 0;
        }
    }
}
