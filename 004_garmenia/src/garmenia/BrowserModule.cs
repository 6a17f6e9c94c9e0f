using System;
using System.Drawing;
using System.Windows.Forms;


namespace garmenia
{
    public class BrowserModule : UserControl, IModuleSb
    {
        public readonly HelperLib CrMod;

        /// <summary>
        /// Parameterless constructor for the form designer; CrMod stays null and no font
        /// subscription is made.
        /// </summary>
        protected BrowserModule()
        {
            //конструктор для конструктора
        }

        protected BrowserModule(Control container, ParamLib p)
        {
            CrMod = new HelperLib(p);

            // Never true, since the new instance is not null; any constructor failure comes
            // through as an exception from HelperLib.
            if (CrMod == null) { throw new Exception("Ошибка при инициализации защиты"); }

            //обращение к  ReDraw при изменении базового шрифта
            ReDraw(BaseFont.Size);
            // Subscribes to a static event, so the static event holds a reference to this module
            // until Dispose unsubscribes it.
            BaseFont.OnChangeSize += CrModChangeSize;

            Parent = container;
        }

        /// <summary>
        /// События генерируемые интервейсом, для активации таймера (Работа с сообщением о выполении запроса)
        /// </summary>
        public event EventHandler OnStartTimer;
        public event EventHandler OnSetPoint;
        public event EventHandler OnEndTimer;

        public void GenerateStart()
        {
            Cursor = Cursors.AppStarting;
            if (OnStartTimer != null) OnStartTimer(null, EventArgs.Empty);
        }
        public void GeneratePoint()
        {
            Cursor = Cursors.AppStarting;
            if (OnSetPoint != null) OnSetPoint(null, EventArgs.Empty);
        }
        public void GenerateEnd(string mess)
        {
            Cursor = Cursors.Default;
            // The message is passed as the event sender.
            if (OnEndTimer != null) OnEndTimer(mess, EventArgs.Empty);
        }

        /// <summary>
        /// Элементы интерфейса меню (должен содержаться в Dll)
        /// </summary>

        #region Other

        public virtual void DispUndo()
        {
        }

        public virtual void DispPrint()
        {
        }

        public virtual void DispPageSetup()
        {
        }

        public virtual void DispHotKey(KeyEventArgs key)
        {
        }

        public virtual CloseResult DispClose()
        {
            return null;
        }

        #endregion
        /// <summary>
        /// Shifts every top-level control font by one delta, taken from the first control: base 12
        /// with control 0 at 10 makes each control 2 points larger. Child controls inside
        /// containers are not visited.
        /// </summary>
        public virtual void ReDraw(float baseFont)
        {
            //проверка на существование интерфейса
            if (Controls.Count == 0) return;

            // ReSharper disable once PossibleLossOfFraction
            float delta = baseFont - Controls[0].Font.Size;

            foreach (Control cntr in Controls)
            {
                if (!Equals(cntr.Font.Size, baseFont))
                    cntr.Font = new Font(cntr.Font.FontFamily, cntr.Font.Size + delta);
            }
        }

        protected override void Dispose(bool disposing)
        {
            BaseFont.OnChangeSize -= CrModChangeSize;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Exceptions are swallowed so that one module failing to redraw does not stop the other
        /// subscribers.
        /// </summary>
        public void CrModChangeSize(object sender, EventArgs e)
        {
            try
            {
                ReDraw(BaseFont.Size);
            }
            // ReSharper disable EmptyGeneralCatchClause
            catch
            // ReSharper restore EmptyGeneralCatchClause
            {
                // ignored
            }
        }
    }

    public class CloseResult
    {
        public bool IsClose;
        public string Message;
    }
}
