/*
 * Wraps a TextBox in a UserControl that can act as a numeric field. While focused the box turns
 * yellow, and a typed '.' or ',' becomes the culture's decimal separator. On leaving, the value is
 * checked against MinValue and MaxValue and snapped to Step, and bad input is replaced by the
 * value held on entry. Enter and Tab move focus along a custom order given by FocusIndex,
 * searching the control tree under FocusBox for the UserCombo or TextInput with the next or
 * previous index. A hidden label, kept in step with the text, covers the box when TextEnabled is
 * false and gives it a read-only look.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Galrelia
{
    public partial class TextInput : UserControl
    {
        /// <summary>
        /// Value parsed from the text when the box gained focus; txt_Leave restores it after
        /// out-of-range or unparsable input. If the text could not be parsed on entry, TryParse
        /// leaves it at 0.
        /// </summary>
        private decimal _enter_val = 0;
        public bool _is_numeric = true;
        /// <summary>
        /// Character that a typed '.' or ',' is turned into; the constructor switches it to '.'
        /// when the current culture does not format numbers with a comma.
        /// </summary>
        private char _separator = ',';
        private bool _enabled = true;
        private LangID _language_manager = null;
        /// <summary>
        /// Range limits; range checking and Step snapping only run when the two differ, so leaving
        /// both at 0 turns them off.
        /// </summary>
        private decimal _minvalue = 0;
        private decimal _maxvalue = 0;
        /// <summary>
        /// Zero or a negative value turns snapping off in txt_Leave.
        /// </summary>
        private decimal _step = 0;
        /// <summary>
        /// Set by every text change, including ones made through Text; only callers clear it.
        /// </summary>
        private bool _modified = false;
        /// <summary>
        /// Position of this control in the Enter/Tab order walked by SearchNextControl and
        /// SearchPrevControl.
        /// </summary>
        private int _focus_index = 0;
        /// <summary>
        /// Root container whose control tree is searched for the next focus target; while it is
        /// null, Enter and Tab find nothing to focus but are still swallowed.
        /// </summary>
        private Control _focus_box = null;

        public TextInput()
        {
            InitializeComponent();

            SetStyle(ControlStyles.DoubleBuffer, true);

            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);

            // Enter and Leave drive the yellow highlight, the capture of the entry value and the
            // range check, in that pairing.
            txt.Enter += new EventHandler(txt_Enter);
            txt.Leave += new EventHandler(txt_Leave);
            // Forwarded so that handlers attached to this control's MouseClick also fire for
            // clicks on the inner box.
            txt.MouseClick += new MouseEventHandler(txt_MouseClick);

            Resize += new EventHandler(TextInput_Resize);

            // Formats 0.1 in the current culture: if the result has no comma, for example "0.1",
            // the separator becomes '.', so typed separators match what decimal.TryParse expects
            // in txt_Leave.
            if((0.1f).ToString().IndexOf(_separator)<0)
            {
                _separator = '.';
            }

            if (_minvalue != 0 && _maxvalue != 0 && IsNumeric == true)
            {
                txt.Text = _minvalue.ToString();
            }
            // Replaces the designer's bold font on both the box and the label.
            txt.Font = new System.Drawing.Font("Arial", 10);
            lbl.Font = new System.Drawing.Font("Arial", 10);
            
        }

        void txt_MouseClick(object sender, MouseEventArgs e)
        {
            OnMouseClick(e);
        }

        /// <summary>
        /// Write-only; when set, the range error message and caption are looked up by ID, otherwise
        /// the built-in Italian strings are shown.
        /// </summary>
        public LangID LanguageManager
        {
            set
            {
                _language_manager = value;
            }
        }

        void TextInput_Resize(object sender, EventArgs e)
        {
            Height = txt.Height;
        }

        void txt_Leave(object sender, EventArgs e)
        {
            // Drops the yellow highlight set in txt_Enter.
            txt.BackColor = SystemColors.Window;
            if (_minvalue != _maxvalue && IsNumeric == true)
            {
                decimal val = 0;
                // An empty field is accepted and left empty.
                if (txt.Text == "")
                {
                    return;
                }

                if (decimal.TryParse(txt.Text, out val) == true)
                {
                    // Example: MinValue 0, MaxValue 10, value 5 on entry, 12 typed: the message
                    // ends with "[0 - 10]" and the text goes back to 5. Had the entry value itself
                    // been outside the range, MinValue would be written instead.
                    if (val < _minvalue || val > _maxvalue)
                    {
                        string msg = "Il valore è fuori dai range consentiti";
                        string caption = "Errore valore";
                        if(_language_manager != null)
                        {
                            msg = _language_manager.GetTextFromID("1121");
                            caption = _language_manager.GetTextFromID("1122");
                        }
                        MessageBox.Show(msg+" ["+_minvalue.ToString()+" - "+_maxvalue.ToString()+"]", caption);
                        if(_enter_val >= _minvalue && _enter_val <= _maxvalue )
                        {
                            txt.Text = _enter_val.ToString();
                        }
                        else
                        {
                            txt.Text = _minvalue.ToString();
                        }
                        // Selects the restored text so the next typing replaces it.
                        txt.SelectAll();
                        return;
                    }
                    else
                    {
                        if (_step > 0)
                        {
                            // Snaps toward zero onto a multiple of Step, counted from zero rather
                            // than from MinValue. Step 0.5: 2.7 gives 2.5, and -2.7 gives -2.5.
                            val = Math.Truncate(val / _step) * _step;
                            txt.Text = val.ToString();
                        }
                    }
                }
                else
                {
                    // Text that does not parse as a decimal in the current culture is replaced by
                    // the entry value.
                    txt.Text = _enter_val.ToString();
                }
                
            }
            
        }

        void txt_Enter(object sender, EventArgs e)
        {
            txt.BackColor = Color.Yellow;
            // Captures the starting value under the same condition that txt_Leave checks, so
            // capture and restore stay paired.
            if (_minvalue != _maxvalue && IsNumeric == true)
            {
                decimal.TryParse(txt.Text,out _enter_val);
            }
            
        }

        [Bindable(true), Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), EditorBrowsable(EditorBrowsableState.Always)]
        public override string Text
        {
            get
            {
                return txt.Text;
            }
            set
            {
                // The label copy lets the read-only overlay show the same text.
                txt.Text = value;
                lbl.Text = value;
            }
        }

        public decimal EnterVal
        {
            get
            {
                return _enter_val;
            }
        }

        public bool IsNumeric
        {
            get
            {
                return _is_numeric;
            }
            set
            {
                _is_numeric = value;
                // Only true changes the alignment; setting false leaves it as it is.
                if (value == true)
                {
                    txt.TextAlign = HorizontalAlignment.Left;
                }
            }
        }
        private void txt_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (IsNumeric == true)
            {
                // Either separator key types the culture's separator, so the user can press
                // whichever one is at hand.
                if (e.KeyChar == '.' || e.KeyChar == ',')
                {
                    e.KeyChar = _separator;
                }
            }


        }

        private void txt_KeyDown(object sender, KeyEventArgs e)
        {

            // Enter or key value 9 moves focus along the FocusIndex order; with Shift held the
            // direction is reversed.
            if(e.KeyCode == Keys.Return || e.KeyValue == 9)
            {
                Control ctrl = null;
                if (e.Shift == false)
                {
                    ctrl = SearchNextControl(_focus_box, FocusIndex+1);
                }
                else
                {
                    ctrl = SearchPrevControl(_focus_box, FocusIndex-1);
                }
                if(ctrl != null)
                {
                    ctrl.Focus();
                }
                else
                {
                    // When no control holds the next or previous index, focus wraps to the control
                    // with index 0.
                    ctrl = SearchNextControl(_focus_box,0);
                    if(ctrl != null)
                    {
                        ctrl.Focus();
                    }

                }
                // Suppressing the key keeps the inner TextBox from taking it as input.
                e.SuppressKeyPress = true;
                return;
            }
            // Numeric mode lets through digits from both the main row and the keypad, the listed
            // key values, and Back, Cancel, Left and Right; every other key is suppressed, so no
            // character is inserted.
            if (_is_numeric == true)
            {
                if (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9)
                {
                }
                else
                {
                    if (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9)
                    {
                    }
                    else
                    {
                        if (e.KeyValue == 188 || e.KeyValue == 190 || e.KeyCode == System.Windows.Forms.Keys.Back || e.KeyCode == Keys.Cancel ||
                            e.KeyValue == 46 || e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyValue == 110 || e.KeyValue == 109 || e.KeyValue == 189)
                        {
                        }
                        else
                        {
                            e.SuppressKeyPress = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parameterless delegate for the TextChanged event below, which hides the inherited one;
        /// subscribers learn that the text changed but get no sender or arguments.
        /// </summary>
        public delegate void _TextChanged();
        public event _TextChanged TextChanged;
        private void txt_TextChanged(object sender, EventArgs e)
        {
            // Any change counts, including ones made through the Text setter.
            _modified = true;

            if(TextChanged != null)
            {
                TextChanged.Invoke();
            }

            // Keeps the overlay label in step with typing.
            lbl.Text = txt.Text;
        }

        public int MaxLength
        {
            get
            {
                return txt.MaxLength;
            }
            set
            {
                txt.MaxLength = value;
            }
        }

        /// <summary>
        /// Applies the font to both box and label so that the read-only overlay looks the same as
        /// the box.
        /// </summary>
        public Font Font
        {
            get
            {
                return txt.Font;
            }
            set
            {
                txt.Font = value;
                lbl.Font = value;
            }
        }

        public decimal MinValue
        {
            get
            {
                return _minvalue;
            }
            set
            {
                _minvalue = value;
            }
        }

        public decimal MaxValue
        {
            get
            {
                return _maxvalue;
            }
            set
            {
                _maxvalue = value;
            }
        }

        public decimal Step
        {
            get
            {
                return _step;
            }
            set
            {
                _step = value;
            }
        }

        public bool Modified
        {
            get
            {
                return _modified;
            }
            set
            {
                _modified = value;
            }
        }

        private void txt_MouseLeave(object sender, EventArgs e)
        {
        }

        public bool TextEnabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                // The TextBox itself is never disabled. False copies the box's font and bounds
                // onto the label and brings the label to the front, so it covers the box and shows
                // the text read-only; the label takes the bounds as they are at that moment.
                // SearchNextControl and SearchPrevControl treat false as not focusable.
                _enabled = value;
                if(_enabled == true)
                {
                    txt.BringToFront();
                    lbl.Visible = false;
                }
                else
                {
                    lbl.Font = txt.Font;
                    lbl.Top = txt.Top;
                    lbl.Left = txt.Left;
                    lbl.Width = txt.Width;
                    lbl.Height = txt.Height;
                    lbl.Visible = true;
                    
                    lbl.BringToFront();
                }
            }
        }

        public int FocusIndex
        {
            get
            {
                return _focus_index;
            }
            set
            {
                _focus_index = value;
            }
        }

        public Control FocusBox
        {
            get
            {
                return _focus_box;
            }
            set
            {
                _focus_box = value;
            }
        }

        /// <summary>
        /// Depth-first walk of g's children in Controls order. A UserCombo or TextInput whose
        /// FocusIndex equals index is returned if enabled (TextEnabled for a TextInput); if not,
        /// the search restarts from FocusBox for index + 1, so disabled entries are skipped.
        /// Visible GroupBox, TabPage and TabControl children are searched recursively, and null
        /// means no match. Example: indices 1, 2, 3 with 2 not enabled; from 1 the search finds 2,
        /// restarts for 3 and returns it.
        /// </summary>
        private Control SearchNextControl(Control g,int index)
        {
            if (g == null)
            {
                return null;
            }
            foreach (Control c in g.Controls)
            {
                
                if (c is UserCombo)
                {
                    
                    if (((UserCombo)c).FocusIndex == index)
                    {
                        if (c.Enabled == true)
                        {
                            return c;
                        }
                        else
                        {
                            return SearchNextControl(_focus_box, index + 1);
                        }
                    }
                }
                else
                {
                    if (c is TextInput)
                    {
                        if (((TextInput)c).FocusIndex == index)
                        {
                            if (((TextInput)c).TextEnabled == true)
                            {
                                return c;
                            }
                            else
                            {
                                return SearchNextControl(_focus_box, index + 1);
                            }
                        }
                    }
                }

                // A TabControl's children are its TabPages, so the TabControl and TabPage cases
                // together reach controls placed on tabs.
                if (c is GroupBox)
                {
                    if (c.Visible == true)
                    {
                        Control r = SearchNextControl((GroupBox)c, index);
                        if (r != null)
                        {
                            return r;
                        }
                    }

                }
                if (c is TabPage)
                {
                    if (c.Visible == true)
                    {
                        Control r = SearchNextControl((TabPage)c, index);
                        if (r != null)
                        {
                            return r;
                        }
                    }

                }
                if (c is TabControl)
                {
                    if (c.Visible == true)
                    {
                        Control r = SearchNextControl((TabControl)c, index);
                        if (r != null)
                        {
                            return r;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Mirrors SearchNextControl but skips disabled matches toward index - 1; unlike it, it
        /// enters GroupBox, TabPage and TabControl children without checking Visible.
        /// </summary>
        private Control SearchPrevControl(Control g, int index)
        {
            if (g == null)
            {
                return null;
            }
            foreach (Control c in g.Controls)
            {
                
                if (c is UserCombo)
                {

                    if (((UserCombo)c).FocusIndex == index)
                    {
                        if (c.Enabled == true)
                        {
                            return c;
                        }
                        else
                        {
                            return SearchPrevControl(_focus_box, index - 1);
                        }
                    }
                }
                else
                {
                    if (c is TextInput)
                    {
                        if (((TextInput)c).FocusIndex == index)
                        {
                            if (((TextInput)c).TextEnabled == true)
                            {
                                return c;
                            }
                            else
                            {
                                return SearchPrevControl(_focus_box, index - 1);
                            }
                        }
                    }
                }

                if (c is GroupBox)
                {
                    Control r = SearchPrevControl((GroupBox)c, index);
                    if (r != null)
                    {
                        return r;
                    }
                }
                if (c is TabPage)
                {
                    Control r = SearchPrevControl((TabPage)c, index);
                    if (r != null)
                    {
                        return r;
                    }
                }
                if (c is TabControl)
                {
                        Control r = SearchPrevControl((TabControl)c, index);
                        if (r != null)
                        {
                            return r;
                        }
                }
            }
            return null;
        }

 
    }
}
