using System.Drawing;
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

        public BrowserModule BaseClass
        {
            get { return this; }
        }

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
            Controls.Add(_txtNote);
            Controls.Add(_lblInfo);
            ReDraw(BaseFont.Size);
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
            return new CloseResult { IsClose = _txtNote.Text.Length > 0, Message = "Текст модуля пуст: модуль не закрыт" };
        }
    }
}
