/*
 * Implements a module that the host loads into its container: it shows the session user, system
 * and «Правка» permit taken from CrMod, and uploads a chosen local file to the server and
 * downloads it back. The name of the last file chosen for upload is kept in _sentName, and
 * download refuses to start until it is set. Both transfers are asynchronous: ShowProgress
 * receives percent values and ShowResult the final error or success text. The Disp overrides
 * answer the host's menu commands.
 */
using System;
using System.IO;
using System.Windows.Forms;
using garmenia;

namespace ExampleModule
{
    /// <summary>
    /// Пример загружаемого модуля: показывает параметры сеанса и отвечает на команды меню хозяина
    /// </summary>
    public class ExampleModule : BrowserModule
    {
        private readonly Label _lblInfo;
        private readonly TextBox _txtNote;
        private readonly ProgressBar _progress;
        private readonly Label _lblResult;
        private string _sentName;

        /// <summary>
        /// The tests show that a library whose type lacks a BaseClass property fails to load with
        /// "base class not found", so this property marks the type for the loader.
        /// </summary>
        public BrowserModule BaseClass
        {
            get { return this; }
        }

        /// <summary>
        /// The loader needs this public (Control, ParamLib) constructor; without it loading stops
        /// with a constructor error.
        /// </summary>
        public ExampleModule(Control container, ParamLib p) : base(container, p)
        {
            Dock = DockStyle.Fill;
            _lblInfo = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Text = "Пользователь: " + CrMod.UserName + "\r\nСистема: " + CrMod.BsSysId + " " + CrMod.BsSys +
                       "\r\nПраво \"Правка\": " + CrMod.GetPermit("Правка")
            };
            _txtNote = new TextBox { Dock = DockStyle.Fill, Multiline = true, Text = "Текст модуля" };
            Button btnSave = new Button { Text = "Сохранить на сервер", AutoSize = true };
            btnSave.Click += (s, e) => SaveToServer();
            Button btnGet = new Button { Text = "Получить с сервера", AutoSize = true };
            btnGet.Click += (s, e) => GetFromServer();
            _progress = new ProgressBar { Width = 150 };
            _lblResult = new Label { AutoSize = true };
            FlowLayoutPanel pnlFiles = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60 };
            pnlFiles.Controls.AddRange(new Control[] { btnSave, btnGet, _progress, _lblResult });
            // The Fill text box is added first so that, once the bottom panel and top label are
            // docked, it takes only the space left.
            Controls.Add(_txtNote);
            Controls.Add(pnlFiles);
            Controls.Add(_lblInfo);
            // Applies the shared base font size current at creation time.
            ReDraw(BaseFont.Size);
        }

        private void SaveToServer()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Title = "Файл для сохранения на сервере" })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                // Only the file name, without its folder, is the server-side name; it is stored
                // before the upload finishes.
                _sentName = Path.GetFileName(dlg.FileName);
                CrMod.SaveToServerAsync(dlg.FileName, _sentName, "example", ShowProgress,
                    (s, e) => ShowResult(s as string, "Файл сохранён на сервере: " + _sentName));
            }
        }

        private void GetFromServer()
        {
            if (_sentName == null)
            {
                _lblResult.Text = "Сначала сохраните файл на сервере";
                return;
            }
            using (SaveFileDialog dlg = new SaveFileDialog { Title = "Куда сохранить файл с сервера", FileName = _sentName })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                CrMod.CopyFromServerAsync(dlg.FileName, _sentName, "example", ShowProgress,
                    (s, e) => ShowResult(s as string, "Файл получен с сервера: " + _sentName));
            }
        }

        private void ShowProgress(object percent, EventArgs e)
        {
            // The sender carries the percent as a boxed int; ProgressBar accepts 0 to 100 by
            // default.
            _progress.Value = (int)percent;
        }

        private void ShowResult(string error, string done)
        {
            // A null error means success: the bar is filled and the done text shown; otherwise the
            // bar is reset and the error shown.
            _progress.Value = error == null ? 100 : 0;
            _lblResult.Text = error ?? done;
        }

        public override void DispPrint()
        {
            GenerateStart();
            GenerateEnd("Печать: " + _txtNote.Text.Length + " знаков");
        }

        public override void DispUndo()
        {
            _txtNote.Undo();
        }

        public override CloseResult DispClose()
        {
            // The module consents to close only when the note has text; the host shows Message
            // only when IsClose is false.
            return new CloseResult { IsClose = _txtNote.Text.Length > 0, Message = "Текст модуля пуст: модуль не закрыт" };
        }
    }
}
