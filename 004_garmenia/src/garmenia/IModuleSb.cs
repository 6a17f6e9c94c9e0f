/*
 * A module lets its host drive printing, page setup, undo, hot keys and closing, and raises three
 * timer events. ResultWork numbers its outcomes 0 to 2.
 */
using System;
using System.Windows.Forms;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace garmenia
{
    public interface IModuleSb
    {
        event EventHandler OnStartTimer;
        event EventHandler OnSetPoint;
        event EventHandler OnEndTimer;

        void DispPrint();
        void DispPageSetup();
        void DispUndo();
        void DispHotKey(KeyEventArgs key);
        CloseResult DispClose();
    }
    public enum ResultWork
    {
        Canceled = 0,
        Successed,
        Erorr
    }
}
