/*
 * A WinForms combo box that keeps two arrays of codes and names aligned by index with its display
 * strings, and on each keystroke jumps to the first item whose code or name matches the typed
 * text, undoing characters that match nothing. loadList, AddElem and SelectById fill Items and the
 * arrays through AddNewElem, which formats each entry by WorkType and widens the dropdown to fit.
 * OnKeyDown saves the text before the key and opens the list. OnTextChanged then searches, calls
 * SelectLine on a hit or WrongSymbol on a miss, and may swap the two fields with MakeReverse.
 * _ignoreTextBoxEvent keeps text set by the code itself from being searched again, and
 * onSelectedIndexChanged keeps SelectedRow and the background color in step with the selection.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Data;
using System.Threading;
using CaltaBex;

namespace CaltaBex
{
    /// <summary>
    /// Gives the control its designer toolbox icon from the embedded resource "ToolsIco.ico" next
    /// to this type.
    /// </summary>
    [ToolboxBitmap(typeof(ComboBox_I), "ToolsIco.ico")]
    public class ComboBox_I : ComboBox
    {
        #region ===========Properties

        /// <summary>
        /// Lets the worker thread started in OnDropDownClosed run InnerResetPosition on the UI
        /// thread through Control.Invoke.
        /// </summary>
        private delegate void ResetPosition();
        private ResetPosition _resetPosition;
        /// <summary>
        /// Used by every StartsWith and string.Compare in the keystroke search in OnTextChanged.
        /// </summary>
        public bool IgnoreCase { get { return _ignoreCase; } set { _ignoreCase = value; } }
        /// <summary>
        /// When not empty, loadList and AddElem put an item with this text and code " " at index 0,
        /// and the color logic then treats index 0 as no selection.
        /// </summary>
        public string AddEmtyItems { get { return _addEmtyItems; } set { _addEmtyItems = value; } }
        /// <summary>
        /// When not empty, an extra item with this text is added after the empty item; its code is
        /// AddSpecItemsValue, which defaults to "###".
        /// </summary>
        public string AddSpecItems { get { return _addSpecItems; } set { _addSpecItems = value; } }
        public string AddSpecItemsValue { get { return _addSpecItemsRet; } set { _addSpecItemsRet = value; } }
        /// <summary>
        /// OnDropDown puts this text in the box when no code is selected.
        /// </summary>
        public string DefItem { get { return _defItem; } set { _defItem = value; } }

        /// <summary>
        /// With AllowNew, WrongSymbol keeps the typed text up to the caret instead of reverting it,
        /// and getSelectedName returns that free text when no row is selected.
        /// </summary>
        public bool AllowNew { get; set; }

        public Color ColorSelected
        {
            get
            {
                // An unset or transparent color falls back to the parent's background. With no
                // parent, the NullReferenceException is caught and White is returned.
                if (_colorSelected != Color.Empty && _colorSelected != Color.Transparent) return _colorSelected;
                try { return Parent.BackColor; }
                catch { return Color.White; }
            }
            set { _colorSelected = value; }
        }

        public Color ColorUnselected
        {
            get
            {
                if (_colorUnselected != Color.Empty) return _colorUnselected;
                return Color.White;
            }
            set { _colorUnselected = value; }
        }

        public int MaxWidth
        {
            get { return DropDownWidth; }
            // The setter only grows DropDownWidth and caps it at 800. From 120, a value of 300
            // gives 300, 1000 gives 800, and 50 leaves 120. RemoveAllItems resets the width
            // directly.
            set
            {
                if (DropDownWidth < value)
                    DropDownWidth = Math.Min(value, 800);
            }
        }
        /// <summary>
        /// Stored upper-cased. OnEnter acts only on "RUS" and "LAT"; any other value leaves the
        /// keyboard layout alone. A null value throws.
        /// </summary>
        public string EnterLanguage { get { return _defLang; } set { _defLang = value.ToUpper(); } }

        /// <summary>
        /// Exposes the WorkTypes enum as an int (0, 1, 2). Unknown ints are ignored by the setter,
        /// and the getter reports any other state as TextOnly.
        /// </summary>
        public int WorkType
        {
            get
            {
                switch (_comboType)
                {
                    case WorkTypes.TextValue: { return (int)WorkTypes.TextValue; }
                    case WorkTypes.ValueText: { return (int)WorkTypes.ValueText; }
                    default:
                        {
                            return (int)WorkTypes.TextOnly;
                        }
                }
            }
            set
            {

                switch (value)
                {
                    case (int)WorkTypes.TextOnly:
                        {
                            _comboType = WorkTypes.TextOnly;
                            break;
                        }
                    case (int)WorkTypes.TextValue:
                        {
                            _comboType = WorkTypes.TextValue;
                            break;
                        }
                    case (int)WorkTypes.ValueText:
                        {
                            _comboType = WorkTypes.ValueText;
                            break;
                        }
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// An empty string is ignored, so the last non-empty divider stays in use. The default is
        /// space, dash, space.
        /// </summary>
        public string Divider { get { return _sDiv; } set { if (value != "") _sDiv = value; } }

        protected bool Sorted { get { return false; } }

        /// <summary>
        /// The row index behind getSelectedID and getSelectedName. It reads as -1 whenever the list
        /// is empty, whatever was stored.
        /// </summary>
        private int SelectedRow { get { if (Items.Count == 0) _selectedRow = -1; return _selectedRow; } set { _selectedRow = value; } }


        #region ------------- variables

        private string _addEmtyItems = "";
        private string _defItem = "";
        private string _addSpecItems = "";
        private string _addSpecItemsRet = "###";
        /// <summary>
        /// The text before the last key or dropdown opening. WrongSymbol restores it, and
        /// OnTextChanged ignores a change back to it.
        /// </summary>
        private string _textBeforePressKey = "";
        private string _defLang = "RUS";
        private bool _ignoreCase = true;
        private string _sDiv = " " + '—' + " ";
        private int _selectedRow = -1;
        /// <summary>
        /// Starts true, so text changes before the control is first entered are not searched.
        /// OnEnter clears it and OnLeave sets it.
        /// </summary>
        private bool _ignoreTextBoxEvent = true;

        private Color _colorSelected = Color.Empty;
        private Color _colorUnselected = Color.Empty;
        #endregion
        #endregion

        #region ====== Constructor

        /// <summary>
        /// Registers with the designer's container and clears the edit selection whenever the font
        /// changes.
        /// </summary>
        public ComboBox_I(System.ComponentModel.IContainer container)
        {
            ///
            /// Required for Windows.Forms Class Composition Designer support
            ///
            container.Add(this);
            FontChanged += ComboBoxIFontChanged;
            MyInit();
        }

        /// <summary>
        /// При смене шрифта сбрасываем выделение в поле ввода
        /// </summary>
        private void ComboBoxIFontChanged(object sender, EventArgs e)
        {
            SelectionStart = 0;
            SelectionLength = 0;
        }

        public ComboBox_I()
        {
            MyInit();
        }

        /// <summary>
        /// Both constructors run this, so the selection-change handler and the reset delegate are
        /// set up either way.
        /// </summary>
        private void MyInit()
        {
            // The Graphics object is kept for measuring item widths in the current Font, and
            // released in Dispose.
            _graph = CreateGraphics();

            SuspendLayout();

            // Keeps SelectedRow and the background color in step with every index change, whether
            // made by the mouse, the keyboard or SelectLine.
            SelectedIndexChanged += onSelectedIndexChanged;


            ResumeLayout();
            _resetPosition = InnerResetPosition;
        }

        /// <summary>
        /// Releases the Graphics created in MyInit before the base control is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _graph != null)
                _graph.Dispose();
            base.Dispose(disposing);
        }

        #endregion

        #region ============ Events

        /// <summary>
        /// Raised before any handling. If a handler sets Handled, all key handling here is skipped,
        /// but onKeyDownAfter is still raised.
        /// </summary>
        public event KeyEventHandler onKeyDownBefore;
        public event KeyEventHandler onKeyDownAfter;


        #endregion

        #region ============ Methods

        /// <summary>
        /// Formats the entry by _comboType. With sID "7" and sValue "Oak", TextValue gives "Oak —
        /// 7", ValueText gives "7 — Oak", and TextOnly gives "Oak".
        /// </summary>
        private void AddNewElem(string sID, string sValue)
        {
            int count = Items.Count;
            switch (_comboType)
            {
                case WorkTypes.TextValue:
                    {
                        Items.Add((sValue + _sDiv + sID));
                        break;
                    }
                case WorkTypes.ValueText:
                    {
                        Items.Add((sID + _sDiv + sValue));
                        break;
                    }
                default:
                    {
                        if (!string.IsNullOrEmpty(sValue))
                            Items.Add((sValue));
                        break;
                    }
            }
            // The arrays must already have a slot at Items.Count - 1. Callers size them before
            // adding. In TextOnly an empty name adds no item, so no slot is written.
            if (Items.Count > count)
            {
                _arrID[Items.Count - 1] = sID;
                _arrText[Items.Count - 1] = sValue;

                // Measures the new display string in the current Font; MaxWidth only widens the
                // dropdown if this string is wider.
                Size sizeMax = _graph.MeasureString(Items[Items.Count - 1].ToString(), Font).ToSize();
                MaxWidth = sizeMax.Width;

            }

        }

        /// <summary>
        /// Widens the dropdown to the widest current item, up to 800. Because the MaxWidth setter
        /// only grows, this never narrows it.
        /// </summary>
        public void SetMaxWidth()
        {
            MaxWidth = 0;
            foreach (string item in Items)
            {
                Size sizeMax = _graph.MeasureString(item, Font).ToSize();
                MaxWidth = sizeMax.Width;
            }
        }

        /// <summary>
        /// Загружает справочник  
        /// </summary>
        /// <param name="dtVoc">Таблица с данными</param>
        public void loadList(DataTable dtVoc)
        {
            // Uses column 0 as the code and column 1 as the name. A table with fewer than two
            // columns throws.
            loadList(dtVoc, dtVoc.Columns[0].ColumnName, dtVoc.Columns[1].ColumnName);
        }

        /// <summary>
        /// Загружает справочник  
        /// </summary>
        /// <param name="dtVoc">Таблица с данными</param>
        /// <param name="ColID">номер колонки кода</param>
        /// <param name="ColName">номер колонки значения</param>
        public void loadList(DataTable dtVoc, int ColID, int ColName)
        {
            loadList(dtVoc, dtVoc.Columns[ColID].ColumnName, dtVoc.Columns[ColName].ColumnName);
        }

        /// <summary>
        /// Удаляет все Item-ы из списка
        /// </summary>
        public void RemoveAllItems()
        {
            // Clears the items and arrays, blanks the text through SelectLine(-1), and resets the
            // dropdown width so later items measure it from scratch.
            Items.Clear();
            _arrID = null;
            _arrText = null;
            SelectLine(-1);
            _selectedRow = -1;
            DropDownWidth = 1;
            _textBeforePressKey = "";
            BackColor = ColorUnselected;
        }

        /// <summary>
        /// Загружает справочник  
        /// </summary>
        /// <param name="dtVoc">Таблица с данными</param>
        /// <param name="ColID">колонка кода</param>
        /// <param name="ColName">колонка с именем</param>
        public void loadList(DataTable dtVoc, string ColID, string ColName)
        {
            // Rebuilds the list from the table. Extra items go first, then every row whose code
            // and name are both non-null.
            RemoveAllItems();
            int extraItems = 0;
            if (_addEmtyItems != "")
                extraItems++;
            if (_addSpecItems != "")
                extraItems++;

            // The arrays are sized for all rows plus the extra items. Skipped rows leave null
            // slots at the tail, which is why the search loops check for null.
            _arrID = new string[dtVoc.Rows.Count + extraItems];
            _arrText = new string[dtVoc.Rows.Count + extraItems];
            //------------ Добавляем пустой элемент
            if (_addEmtyItems != "")
                AddNewElem(" ", AddEmtyItems);

            //------------ Добавляем 'Другое'
            if (_addSpecItems != "")
                AddNewElem(AddSpecItemsValue, AddSpecItems);

            //------------ Добавляем всё остальное
            _actual = dtVoc.Columns.Contains("ActualForInput");
            _sColId = ColID;
            _sColName = ColName;
            // The table itself is kept, not copied, so later changes to it show up in SelectById
            // lookups.
            _dtVocCopy = dtVoc;
            if (dtVoc.Rows.Count > 0)
                foreach (DataRow dr in dtVoc.Rows)
                {
                    if ((!dr.IsNull(ColID)) && (!dr.IsNull(ColName)))
                    {
                        if (!_actual || (!dr.IsNull("ActualForInput") && dr["ActualForInput"].ToString() == "1"))
                            AddNewElem(dr[ColID].ToString(), dr[ColName].ToString());
                    }
                }
        }

        /// <summary>
        /// Appends one entry. Into an empty list it first adds the extra items; otherwise it
        /// resizes the arrays to Items.Count + 1.
        /// </summary>
        public void AddElem(string sID, string sValue)
        {
            if (Items.Count == 0)
            {
                int extraItems = 0;
                if (_addEmtyItems != "")
                    extraItems++;
                if (_addSpecItems != "")
                    extraItems++;
                _arrID = new string[1 + extraItems];
                _arrText = new string[1 + extraItems];
                //------------ Добавляем пустой элемент
                if (_addEmtyItems != "")
                    AddNewElem(" ", AddEmtyItems);

                //------------ Добавляем 'Другое'
                if (_addSpecItems != "")
                    AddNewElem(AddSpecItemsValue, AddSpecItems);
            }
            else
            {
                // This also trims the null tail that loadList may leave. For example, with 10 rows
                // of which 2 were skipped, the arrays have length 10 and Items has 8, so they
                // resize to 9 and the new entry takes index 8.
                Array.Resize(ref _arrID, Items.Count + 1);
                Array.Resize(ref _arrText, Items.Count + 1);
            }

            AddNewElem(sID, sValue);
        }

        /// <summary>
        /// Returns "" when no row is selected. The empty item's code is " ", so selecting it gives
        /// " ", not "".
        /// </summary>
        public string getSelectedID()
        {
            if (SelectedRow >= 0 && SelectedRow < Items.Count)
                return _arrID[SelectedRow];
            return "";
        }

        /// <summary>
        /// With AllowNew and no row selected, the typed text is returned as the name.
        /// </summary>
        public string getSelectedName()
        {
            if (AllowNew && SelectedRow < 0)
                return Text;
            if (SelectedRow >= 0)
                return _arrText[SelectedRow];
            return "";
        }
        #endregion

        #region ========= Events

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);

            // Turns on keystroke searching for as long as the control has focus.
            _ignoreTextBoxEvent = false;
            switch (_defLang)
            {
                case "RUS":
                    {
                        // Switches the keyboard layout to Russian or US English on entry, as
                        // EnterLanguage asks.
                        InputLanguage.CurrentInputLanguage = InputLanguage.FromCulture(
                            new System.Globalization.CultureInfo("ru-RU"));
                        break;
                    }
                case "LAT":
                    {
                        InputLanguage.CurrentInputLanguage = InputLanguage.FromCulture(
                            new System.Globalization.CultureInfo("en-US"));
                        break;
                    }
            }
        }

        // Обработка получения фокуса
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            // Puts the caret at the start with nothing selected, so the first typed key does not
            // replace the whole text.
            SelectionStart = 0;
            SelectionLength = 0;
        }

        protected override void OnLeave(EventArgs e)
        {
            base.OnLeave(e);
            _ignoreTextBoxEvent = true;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // While the list is closed, the wheel is marked handled and focus moves to the parent,
            // so scrolling over the control does not step through items.
            if (!DroppedDown)
            {
                ((HandledMouseEventArgs)e).Handled = true;
                Parent.Select();
            }
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Нажатие на клавиатуру
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Tells OnTextChanged that the next text change came from the keyboard, so it does not
            // overwrite Text with SelectedItem. OnTextChanged clears it at its end.
            _keyPressed = true;
            if (onKeyDownBefore != null)
                onKeyDownBefore(this, e);

            // Only a plain Ctrl modifier skips the handling. Ctrl+Shift is not equal to
            // Keys.Control and is still processed.
            if (!e.Handled && e.Modifiers != Keys.Control)
            {
                // The caret start is saved only when text is selected; otherwise it is 0.
                _iTextBoxSelStart = 0;
                if (SelectedText.Length != 0)
                    _iTextBoxSelStart = SelectionStart;
                switch (e.KeyCode)
                {
                    case Keys.Return:
                        {
                            // Enter closes the list and sends Tab, so focus moves to the next
                            // control.
                            DroppedDown = false;
                            SendKeys.Send("{TAB}");
                            break;
                        }
                    case Keys.Delete:
                    case Keys.Back:
                        {
                            // Delete and Backspace clear the whole text and the selection, not one
                            // character. SetComboBoxText keeps this clearing from being searched.
                            SetComboBoxText("");

                            SelectLine(-1);
                            SelectedRow = -1;
                            SelectionStart = 0;
                            SelectionLength = 0;
                            break;
                        }
                    case Keys.Right:
                        {
                            // Saves the text, deletes the selection and lets the base handle the
                            // key. If that left the box empty, the saved text is put back fully
                            // selected, and the list is opened.
                            _textBeforePressKey = Text;
                            SelectedText = "";
                            base.OnKeyDown(e);
                            if (Text == "")
                            {
                                SetComboBoxText(_textBeforePressKey);
                                SelectionStart = 0;
                                SelectionLength = Text.Length;
                            }
                            if (!DroppedDown)
                            {
                                DroppedDown = true;
                            }
                            break;
                        }
                    case Keys.Up:
                    case Keys.Down:
                        // Up and Down only open the list; the base handler is not called for them
                        // here.
                        DroppedDown = true;
                        break;
                    default:
                        {
                            // The typed character reaches the text only after KeyDown, so the
                            // search in OnTextChanged runs afterwards against _textBeforePressKey
                            // saved here.
                            _textBeforePressKey = Text;
                            SelectedText = "";
                            base.OnKeyDown(e);
                            if (Text == "")
                            {
                                SetComboBoxText(_textBeforePressKey);
                                SelectionStart = 0;
                                SelectionLength = Text.Length;
                            }
                            if (!DroppedDown)
                            {
                                DroppedDown = true;
                            }
                            break;
                        }
                }
            }
            if (onKeyDownAfter != null)
                onKeyDownAfter(this, e);
        }

        /// <summary>
        /// Sets Text without searching it. The flag is left false afterwards even if it was true
        /// before, so keystroke searching is then on.
        /// </summary>
        public void SetComboBoxText(string text)
        {
            _ignoreTextBoxEvent = true;
            Text = text;
            _ignoreTextBoxEvent = false;
        }

        /// <summary>
        /// Returns false for a null or empty id. Otherwise it picks the first matching code, or,
        /// when the table has ActualForInput, appends the matching table row and selects it.
        /// </summary>
        public bool SelectById(string sId)
        {
            if(!string.IsNullOrEmpty(sId))
            {
                for(int i = 0; i < _arrID.Length; i++)
                {
                    if(_arrID[i] == sId)
                    {
                        SelectLine(i);
                        return true;
                    }
                }
                if(_actual)
                {
                    // Apostrophes are doubled for the DataTable filter. With column "Code" and id
                    // "12" the filter is Code='12'.
                    var drs = _dtVocCopy.Select(_sColId + "='" + sId.Replace("'", "''") + "'");
                    if(drs.Length > 0 && !drs[0].IsNull(_sColId) && !drs[0].IsNull(_sColName))
                    {
                        AddElem(sId, drs[0][_sColName].ToString());
                        SelectLine(Items.Count - 1);
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// неверная буква, убираем её
        /// </summary>
        private void WrongSymbol()
        {
            // In AllowNew mode the text is cut at the caret and kept as a new value with no
            // selected row.
            if(AllowNew)
            {
                Text = Text.Substring(0, SelectionStart);
                _textBeforePressKey = Text;
                _selectedRow = -1;
            }
            else
            {
                // Moves the caret back by the number of characters added. If "Oa" became "Oaz"
                // with the caret at 3, it moves to 2 before the text is reverted.
                if(_iTextBoxSelStart >= Text.Length - _textBeforePressKey.Length)
                    _iTextBoxSelStart -= Text.Length - _textBeforePressKey.Length;
                // This assignment raises OnTextChanged again, but _ignoreTextBoxEvent is true here
                // when called from the search, so it returns at once.
                Text = _textBeforePressKey;
                // Flashes the box red for 50 ms to show the rejected character, then restores the
                // color by the same rule as onSelectedIndexChanged.
                BackColor = Color.Red;
                Refresh();
                Thread.Sleep(50);
                BackColor = SelectedIndex > 0 && AddEmtyItems != "" || SelectedIndex >= 0 && AddEmtyItems == "" ? ColorSelected : ColorUnselected;
            }
            Refresh();
        }
        /// <summary>
        /// выбор строки "вручную"
        /// </summary>
        public void SelectLine(int line)
        {
            if (line >= 0)
            {
                if (!string.IsNullOrEmpty(AddEmtyItems))
                    BackColor = ColorUnselected;
                Text = Items[line].ToString();
            }
            else
            {
                Text = "";
                BackColor = ColorUnselected;
            }
            SelectedIndex = line;

            OnSelectionChangeCommitted(new EventArgs());
        }

        /// <summary>
        /// изменение текста - возможно - не по клавиатуре или нажали неверную букву и она пропала
        /// </summary>
        // после выбора элемента
        protected override void OnTextChanged(EventArgs e)
        {
            // The base method raises TextChanged for the control's subscribers.
            base.OnTextChanged(e);
            // Items may have been added straight to Items, for example by the designer, without
            // loadList. On the first text change the code and name arrays are rebuilt by splitting
            // each item at Divider. An item without the divider yields only one part and is left
            // without code and name. This runs before the _ignoreTextBoxEvent check.
            if (Items.Count > 0 && _arrID == null && _arrText == null && _comboType != WorkTypes.TextOnly)
            {
                _arrID = new string[Items.Count];
                _arrText = new string[Items.Count];
                for (int i = 0; i < Items.Count; i++)
                {
                    string[] separators = { Divider };
                    string[] parts = Items[i].ToString().Split(separators, StringSplitOptions.None);
                    if (parts.Length > 1)
                    {
                        if (_comboType == WorkTypes.ValueText)
                        {
                            _arrID[i] = parts[0];
                            _arrText[i] = parts[1];
                        }
                        else
                        {
                            _arrID[i] = parts[1];
                            _arrText[i] = parts[0];
                        }

                    }
                }
            }

            // Text set by the code, or changed while the control is not entered, is not searched.
            if (_ignoreTextBoxEvent)
                return;

            // For a change not made by a key, such as a pick from the open list, the full item
            // string replaces the text if it differs from the text before.
            if (SelectedItem != null && !_keyPressed && string.Compare(_textBeforePressKey, SelectedItem.ToString()) != 0)
            {
                SetComboBoxText(SelectedItem.ToString());
            }
            if (Text == _textBeforePressKey || Text == string.Empty)
                return;

            // изменение по клавиатуре

            if (_arrID == null)
                return;

            // Blocks nested searches while SelectLine and WrongSymbol set Text below.
            _ignoreTextBoxEvent = true;
            // Only the part left of the caret is searched. With "Oak — 7" and the caret at 2 that
            // is "Oa"; with the caret at 0 it is the whole text.
            string sNow = SelectionStart > 0 ? Text.Substring(0, SelectionStart) : Text;
            _iTextBoxSelStart = SelectionStart;
            try
            {
                if (_comboType == WorkTypes.TextOnly)
                {
                    // TextOnly picks the first item that starts with the typed text.
                    int newSelectedLine = -1;
                    for (int i = 0; i < Items.Count; i++)
                    {
                        if (Items[i].ToString().StartsWith(sNow, IgnoreCase, null))
                        {
                            newSelectedLine = i;
                            break;
                        }
                    }
                    if (newSelectedLine == -1)
                        WrongSymbol();
                    else SelectLine(newSelectedLine);
                }
                else
                {
                    string[] separators = { _sDiv };
                    // More than one part means the user has typed past the divider into the second
                    // field.
                    string[] arr = sNow.Split(separators, StringSplitOptions.None);
                    int newSelectedLine = -1;
                    if (arr.Length > 1)
                    {
                        string lookValue = sNow;
                        if (_comboType == WorkTypes.TextValue)
                        {
                            int pos = sNow.LastIndexOf(_sDiv);
                            // In TextValue the second field is the code. Text after the last
                            // divider is matched exactly against codes first, then by prefix.
                            if (pos != -1 && pos != sNow.Length) lookValue = sNow.Substring(pos + _sDiv.Length);

                            for (int i = 0; i < _arrID.Length; i++)
                            {

                                if (_arrID[i] != null)
                                {
                                    if (string.Compare(_arrID[i], lookValue, IgnoreCase) == 0)
                                    {
                                        newSelectedLine = i;
                                        break;
                                    }
                                }
                            }
                            // если не нашли, то совпадение с концом

                            if (newSelectedLine == -1)
                            {
                                for (int i = 0; i < _arrID.Length; i++)
                                {
                                    if (_arrID[i] != null)
                                        if (_arrID[i].StartsWith(lookValue, IgnoreCase, null))
                                        {
                                            newSelectedLine = i;
                                            break;
                                        }
                                }
                            }
                        }
                        if (_comboType == WorkTypes.ValueText)
                        {
                            int pos = sNow.IndexOf(_sDiv);
                            // In ValueText the second field is the name, taken after the first
                            // divider and matched the same way against names.
                            if (pos != -1 && pos != 0) lookValue = sNow.Substring(pos + _sDiv.Length);
                            for (int i = 0; i < _arrID.Length; i++)
                            {
                                if (string.Compare(_arrText[i], lookValue, IgnoreCase) == 0)
                                {
                                    newSelectedLine = i;
                                    break;
                                }
                            }
                            // если не нашли, то совпадение с концом
                            if (newSelectedLine == -1)
                            {
                                for (int i = 0; i < _arrID.Length; i++)
                                {
                                    if (_arrText[i] != null)
                                        if (_arrText[i].StartsWith(lookValue, IgnoreCase, null))
                                        {
                                            newSelectedLine = i;
                                            break;
                                        }
                                }
                            }
                        }

                        // нашли ячейку
                        if (newSelectedLine != -1)
                        {
                            // Keeps the caret after the same typed characters when the first field
                            // changes length. With an old first field of 3 characters, a new one
                            // of 7 and sNow of length 8, the caret goes to 12.
                            int selStart = sNow.Length;
                            int length1 = _comboType == WorkTypes.TextValue ? getSelectedName().Length : getSelectedID().Length;
                            SelectLine(newSelectedLine);

                            int length2 = _comboType == WorkTypes.TextValue ? getSelectedName().Length : getSelectedID().Length;
                            int plus = length2 - length1;
                            _iTextBoxSelStart = selStart + plus;
                        }
                        else
                        {
                            WrongSymbol();
                        }
                    }
                    else
                    {
                        // код или имя
                        if (arr[0] != "")
                        {
                            // With one field typed, each row is checked for an exact code match
                            // and then an exact name match. Only if none is found are prefixes
                            // tried.
                            for (int i = 0; i < _arrID.Length; i++)
                            {
                                if (_arrID[i] != null)
                                {
                                    if (string.Compare(_arrID[i], sNow, IgnoreCase) == 0)
                                    {
                                        // The caret goes after the typed characters wherever that
                                        // field is shown. With name "Oak", code "7", the divider
                                        // and "7" typed in TextValue, the caret is 1 + 3 + 3 = 7.
                                        if (_comboType == WorkTypes.TextValue)
                                            _iTextBoxSelStart = sNow.Length + _sDiv.Length + _arrText[i].Length;
                                        else
                                            _iTextBoxSelStart = sNow.Length;

                                        newSelectedLine = i;
                                        break;

                                    }
                                }
                                if (_arrText[i] != null)
                                {
                                    if (string.Compare(_arrText[i], sNow, IgnoreCase) == 0)
                                    {
                                        if (_comboType == WorkTypes.TextValue)
                                            _iTextBoxSelStart = sNow.Length;
                                        else
                                            _iTextBoxSelStart = sNow.Length + _sDiv.Length + _arrID[i].Length;

                                        newSelectedLine = i;
                                        break;

                                    }
                                }
                            }

                            if (newSelectedLine == -1)
                            {
                                for (int i = 0; i < _arrID.Length; i++)
                                {
                                    if (_arrID[i] != null)
                                        if (_arrID[i].StartsWith(sNow, IgnoreCase, null))
                                        {
                                            if (_comboType == WorkTypes.TextValue)
                                                _iTextBoxSelStart = sNow.Length + _sDiv.Length + _arrText[i].Length;
                                            else
                                                _iTextBoxSelStart = sNow.Length;

                                            newSelectedLine = i;
                                            break;
                                        }
                                    if (_arrText[i] != null)
                                        if (_arrText[i].StartsWith(sNow, IgnoreCase, null))
                                        {
                                            if (_comboType == WorkTypes.TextValue)
                                                _iTextBoxSelStart = sNow.Length;
                                            else
                                                _iTextBoxSelStart = sNow.Length + _sDiv.Length + _arrID[i].Length;
                                            newSelectedLine = i;
                                            break;
                                        }
                                }
                            }
                            if (newSelectedLine != -1)
                            {
                                SelectLine(newSelectedLine);
                            }
                            else
                            {
                                WrongSymbol();
                            }
                        }
                    }
                }
            }
            catch { }
            // If the list is open and the match was in the second field, MakeReverse moves that
            // field to the front. With "Oak — 71" and "7" typed, the caret is 7 and the text is 8
            // long, so TextValue flips to ValueText and the caret moves to 7 − 6 = 1.
            if (DroppedDown && Text.Length > _iTextBoxSelStart && Text.Substring(0, _iTextBoxSelStart).Contains(_sDiv))
                MakeReverse();

            // A caret moved back by WrongSymbol or MakeReverse can go negative and is clamped to 0
            // here.
            if (_iTextBoxSelStart < 0)
                _iTextBoxSelStart = 0;
            SelectionStart = _iTextBoxSelStart;
            SelectionLength = 0;
            // Resets both flags for the next keystroke.
            _keyPressed = false;
            _ignoreTextBoxEvent = false;
        }

        /// <summary>
        /// Switches between TextValue and ValueText, moves the caret left by the first field plus
        /// divider, and rewrites every item in the new order. WorkType changes with it. TextOnly is
        /// left unchanged.
        /// </summary>
        private void MakeReverse()
        {
            try
            {
                if (_comboType == WorkTypes.TextValue)
                {
                    _comboType = WorkTypes.ValueText;
                    _iTextBoxSelStart -= getSelectedName().Length + _sDiv.Length;
                }
                else
                {
                    if (_comboType == WorkTypes.ValueText)
                    {
                        _comboType = WorkTypes.TextValue;
                        _iTextBoxSelStart -= getSelectedID().Length + _sDiv.Length;
                    }
                    else
                        return;
                }

                for (int i = 0; i < Items.Count; i++)
                {
                    if (_comboType == WorkTypes.TextValue)
                        Items[i] = (_arrText[i] + _sDiv + _arrID[i]);

                    if (_comboType == WorkTypes.ValueText)
                        Items[i] = (_arrID[i] + _sDiv + _arrText[i]);
                }
            }
            catch (Exception exception)
            {
                // Any failure while rewriting items is shown to the user rather than thrown.
                MessageBox.Show(@"Ошибка при обращении строчек:" + exception.Message);
            }
        }

        private void onSelectedIndexChanged(object sender, EventArgs e)
        {
            // With an empty item, index 0 counts as no selection and gets ColorUnselected; index 1
            // and up get ColorSelected. Without one, any index 0 or above gets ColorSelected.
            SelectedRow = SelectedIndex;
            BackColor = SelectedRow > 0 && AddEmtyItems != "" || SelectedRow >= 0 && AddEmtyItems == ""
                            ? ColorSelected
                            : ColorUnselected;
        }

        protected override void OnDropDownClosed(EventArgs e)
        {
            try
            {
                base.OnDropDownClosed(e);
                // Only when the list was closed without a pending key is the edit selection
                // cleared later.
                if (!_keyPressed)
                {
                    var t = new Thread(RemoveSelect);
                    t.Start();
                }
            }
            catch
            { }
        }


        private void RemoveSelect()
        {
            // Waits 300 ms on the worker thread, then clears the selection on the UI thread.
            // Errors, for example from a control disposed in the meantime, are swallowed.
            Thread.Sleep(300);
            try
            {
                Invoke(_resetPosition);
            }
            catch
            { }
        }

        private void InnerResetPosition()
        {
            try
            {
                SelectionStart = 0;
                SelectionLength = 0;
            }
            catch
            { }
        }

        protected override void OnDropDown(EventArgs e)
        {
            // Because the empty item's code is " ", DefItem is not applied while the empty item is
            // selected.
            if (_defItem != "" && getSelectedID() == "")
            {
                Text = _defItem;
                onSelectedIndexChanged(null, EventArgs.Empty);
            }
            // Later edits are compared with the text as it was when the list opened.
            _textBeforePressKey = Text;
            base.OnDropDown(e);
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // A click anywhere clears the edit selection and opens the list.
            SelectionStart = 0;
            SelectionLength = 0;
            if (!DroppedDown) DroppedDown = true;
            base.OnMouseClick(e);
        }

        /// <summary>
        /// Both getters return the internal arrays themselves. After loadList they can be longer
        /// than Items, with null tail slots.
        /// </summary>
        public string[] getTextArray() { return _arrText; }
        public string[] getIdArray() { return _arrID; }

        #endregion

        #region ========  Variables======

        /// <summary>
        /// The int values 0, 1 and 2 are what WorkType reads and writes.
        /// </summary>
        public enum WorkTypes
        {
            TextOnly,
            // Текст
            TextValue,
            // Текст-Значение
            ValueText //Значение-Текст
        } ;

        /// <summary>
        /// Defaults to TextOnly, the enum's zero value.
        /// </summary>
        private WorkTypes _comboType;
        private Graphics _graph;
        private bool _keyPressed;
        // нажата клавиша и изменение текста не нужно
        private string[] _arrID;
        private string[] _arrText;

        /// <summary>
        /// Set by loadList. It enables the table lookup in SelectById.
        /// </summary>
        public bool _actual; // есть поле "ActualForInput"
        /// <summary>
        /// The table and column names from the last loadList, used by SelectById to find rows that
        /// are not listed.
        /// </summary>
        private DataTable _dtVocCopy;
        private string _sColId;
        private string _sColName;

        /// <summary>
        /// The caret position worked out in OnKeyDown, OnTextChanged, WrongSymbol and MakeReverse,
        /// and applied at the end of OnTextChanged.
        /// </summary>
        private int _iTextBoxSelStart;

        #endregion

    }
}
