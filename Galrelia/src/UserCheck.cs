/*
 * Draws a custom check box: a 25-pixel rounded white square with an inner outline, a check icon
 * from an embedded resource when the box is checked and enabled, and the text to its right, grey
 * when disabled. A click toggles Checked, marks Modified and raises CheckedChange, while setting
 * Checked in code only repaints. The click and resize handlers are attached in Load, so before
 * Load neither toggling nor the minimum height applies.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Drawing;

namespace Galrelia
{
    public partial class UserCheck : UserControl
    {
        private bool _checked = false;
        private string _text = "";
        /// <summary>
        /// Set only by a click; callers clear it.
        /// </summary>
        private bool _modified=false;

        public UserCheck()
        {
            InitializeComponent();
        }

        public bool Checked
        {
            get
            {
                return _checked;
            }
            set
            {
                _checked = value;
                Invalidate();
            }
        }

        private void UserCheck_Load(object sender, EventArgs e)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Keeps the height at least the 25-pixel box size.
            Resize += new EventHandler(UserCheck_Resize);
            Click += new EventHandler(UserCheck_Click);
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

        void UserCheck_Click(object sender, EventArgs e)
        {
            _modified = true;
            // The flag is flipped before the event is raised, so handlers read the new Checked
            // value; they run before the repaint is requested.
            _checked = !_checked;
            if(CheckedChange != null)
            {
                CheckedChange.Invoke();
            }
            Invalidate();
        }

        public delegate void _checkedchanged();
        public event _checkedchanged CheckedChange;

        void UserCheck_Resize(object sender, EventArgs e)
        {
            if (Height < 25)
            {
                Height = 25;
            }
        }

        private void UserCheck_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int imgdim = 20;
            // r is the outer box side, dr the inner outline and imgdim the icon size, each
            // centered vertically. Example at Height 38: the outer box sits at y 6, the inner
            // outline at (3, 9) and the icon at (2, 9).
            int r = 25;
            int dr = 19;
            ExtendedGraphics eg = new ExtendedGraphics(g);
            eg.FillRoundRectangle(new SolidBrush(Color.White), 0, (Height - r) / 2, r, r, 4);

            Rectangle rect = new Rectangle(2, (Height - imgdim) / 2, imgdim, imgdim);

            eg.DrawRoundRectangle(new Pen(Color.DarkGray), (r - dr) / 2, (Height - dr) / 2, dr, dr, 4);
            eg.DrawRoundRectangle(new Pen(Color.DarkGray), 0, (Height - r) / 2, r, r, 4);

            if (_checked == true && Enabled == true)
            {
                // The icon is found by name suffix and reloaded on each paint; both the stream and
                // the image are disposed after drawing.
                using (Stream stream = ExtractStream("check1.ico"))
                using (Image img = Image.FromStream(stream))
                    g.DrawImage(img, rect);
            }


            StringFormat txt_format = new StringFormat();
            txt_format.Alignment = StringAlignment.Near;
            txt_format.LineAlignment = StringAlignment.Center;
            Color cc = Color.Black;
            if (Enabled == false)
            {
                cc = Color.DarkGray;
            }

            using (Font font = new Font("Microsoft Sans Serif", 10))
                g.DrawString(_text, font, new SolidBrush(cc), new Rectangle(r + 2, 0, Width - r - 2, Height), txt_format);
            txt_format.Dispose();

        }

        [Bindable(true), Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), EditorBrowsable(EditorBrowsableState.Always)]
        public override string Text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Hides the inherited Enabled so that a change repaints at once, with grey text and
        /// without the check icon when disabled.
        /// </summary>
        public new bool Enabled
        {
            get
            {
                return base.Enabled;
            }
            set
            {
                base.Enabled = value;
                Invalidate();
            }
        }


        /// <summary>
        /// Returns the first manifest resource whose name ends with name, compared in upper case,
        /// so the namespace prefix and letter case do not matter; returns null if none matches.
        /// </summary>
        private Stream ExtractStream(string name)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            String[] arrResName = assembly.GetManifestResourceNames();
            Stream stream = null;

            foreach (string sname in arrResName)
            {
                if (sname.ToUpper().EndsWith(name.ToUpper()))
                {
                    // We found the filename in the list, do the extraction now
                    stream = assembly.GetManifestResourceStream(sname);
                    break;
                }
            }
            return stream;
        }         
    }
}
