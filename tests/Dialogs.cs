using System;
using System.Linq;
using System.Windows.Forms;

namespace SharedTests
{
    public static class Dialogs
    {
        /// <summary>Acts on the first form that opens (a dialog or a message box) from a timer on the UI thread.</summary>
        public static void OnDialog(Action<Form> act)
        {
            Timer t = new Timer { Interval = 200 };
            t.Tick += (s, e) =>
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal);
                if (f == null) return;
                t.Stop();
                act(f);
            };
            t.Start();
        }

        /// <summary>The text of a message box as Mono's MessageBox form keeps it.</summary>
        public static string MessageText(Form f)
        {
            return (string)f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f);
        }
    }
}
