/*
 * A ComboBox that turns yellow while focused, records that its selection changed, and runs its own
 * Return/Tab navigation. Each instance has a FocusIndex and a FocusBox container. On Return or
 * Tab, the key handler searches FocusBox depth-first, descending into GroupBox, TabPage and
 * TabControl children, for the UserCombo or TextInput whose FocusIndex is one higher (one lower
 * with Shift). It skips disabled matches. If nothing is found, it falls back to the control with
 * index 0.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Galrelia
{
    class UserCombo : ComboBox
    {
        /// <summary>
        /// Set by every SelectedIndexChanged, including programmatic ones; only cleared through the
        /// Modified setter.
        /// </summary>
        bool _modified;
        /// <summary>
        /// Position in the navigation order; defaults to 0, the same index the wrap-around search
        /// looks for.
        /// </summary>
        int _focus_index;
        /// <summary>
        /// Root container that every search starts from; when null both searches return null and
        /// focus does not move.
        /// </summary>
        Control _focus_box;
        public UserCombo()
        {
            KeyDown += new KeyEventHandler(UserCombo_KeyDown);
            Enter += new EventHandler(UserCombo_Enter);
            Leave += new EventHandler(UserCombo_Leave);
            SelectedIndexChanged += new EventHandler(UserCombo_SelectedIndexChanged);
            // An empty ContextMenu, so right-clicking shows no menu items.
            ContextMenu = new ContextMenu();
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
        void UserCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            _modified = true;
        }
        void UserCombo_Enter(object sender, EventArgs e)
        {
            BackColor = Color.Yellow;
        }
        void UserCombo_Leave(object sender, EventArgs e)
        {
            BackColor = SystemColors.Window;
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
        void UserCombo_KeyDown(object sender, KeyEventArgs e)
        {
            // Shift is read separately below, so Return and Tab match with or without it. For
            // example, FocusIndex 3 looks for 4, or for 2 with Shift.
            if (e.KeyCode == Keys.Return || e.KeyValue == (int)Keys.Tab)
            {
                Control c = null;
                if (e.Shift == false)
                {
                    c = SearchNextControl(_focus_box, FocusIndex + 1);
                }
                else
                {
                    c = SearchPrevControl(_focus_box, FocusIndex - 1);
                }
                if (c != null)
                {
                    c.Focus();
                }
                else
                {
                    // Fallback when no neighbour exists. Even after Shift+Tab from the first
                    // control, it goes to index 0, not to the last control.
                    Control f = SearchNextControl(_focus_box, 0);
                    if (f != null)
                    {
                        f.Focus();
                    }
                }

            }
            e.SuppressKeyPress = true;
        }
        /// <summary>
        /// Walks g.Controls in collection order and returns the first match, so if two controls
        /// share an index, the earlier one in Controls order wins. If no control holds the index,
        /// it returns null and does not move on to higher indices, so a gap in the numbering ends
        /// the search.
        /// </summary>
        Control SearchNextControl(Control g, int index)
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
                            // A disabled match restarts from _focus_box rather than g, so the next
                            // index is found even if it sits in a different container.
                            return SearchNextControl(_focus_box, index + 1);
                        }
                    }
                }
                if (c is TextInput)
                {
                    if (((TextInput)c).FocusIndex == index)
                    {
                        // TextInput is tested on TextEnabled, not on Enabled.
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
                // Containers are searched with the same index; null means no match inside, so the
                // loop carries on with the remaining siblings.
                if (c is GroupBox)
                {
                    Control f = SearchNextControl((GroupBox)c, index);
                    if (f != null)
                    {
                        return f;
                    }
                }
                if (c is TabPage)
                {
                    Control h = SearchNextControl((TabPage)c, index);
                    if (h != null)
                    {
                        return h;
                    }
                }
                // A TabControl holds TabPages, so this recursion reaches the TabPage case above.
                if (c is TabControl)
                {
                    Control k = SearchNextControl((TabControl)c, index);
                    if (k != null)
                    {
                        return k;
                    }
                }

            }
            return null;
        }
        /// <summary>
        /// Mirror of SearchNextControl that counts down. A disabled control at index 0 leads to a
        /// search for -1, which returns null unless some control has a negative index. The key
        /// handler then falls back to index 0.
        /// </summary>
        Control SearchPrevControl(Control g, int index)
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
                if (c is GroupBox)
                {
                    Control f = SearchPrevControl((GroupBox)c, index);
                    if (f != null)
                    {
                        return f;
                    }
                }
                if (c is TabPage)
                {
                    Control h = SearchPrevControl((TabPage)c, index);
                    if (h != null)
                    {
                        return h;
                    }
                }
                if (c is TabControl)
                {
                    Control k = SearchPrevControl((TabControl)c, index);
                    if (k != null)
                    {
                        return k;
                    }
                }

            }
            return null;
        }
    }
}
