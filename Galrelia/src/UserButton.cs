/*
 * Paints a flat button: a rounded rectangle filled with the banner back color, or OrangeRed while
 * hovered, with an image scaled into the upper area and a caption centered in a strip at the
 * bottom. In Bistable mode hover is ignored, and Value picks the fill, the image (ImageOn or
 * ImageOff) and the caption (OnText or OffText). Every property setter calls Invalidate, so all
 * drawing happens in the Paint handler from the stored fields. Nothing in the class changes Value
 * on a click, so callers toggle it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace Galrelia
{
    public partial class UserButton : UserControl
    {
        /// <summary>
        /// True between MouseEnter and MouseLeave; only read outside Bistable mode.
        /// </summary>
        private bool _over=false;
        private Image _image=null;
        private Image _image_on = null;
        private Image _image_off = null;
        private bool _bistable = false;
        private bool _value = false;
        private string _on_text = "";
        private string _off_text = "";
        private string _text = "";

        public UserButton()
        {
            InitializeComponent();

            Paint += new PaintEventHandler(UserButton_Paint);

            MouseEnter += new EventHandler(UserButton_MouseEnter);

            MouseLeave += new EventHandler(UserButton_MouseLeave);

            Click += new EventHandler(UserButton_Click);

            // Replaced at every paint by BannerClass.GetBackColor(), so this initial color is not
            // the one drawn.
            ButtonBackcolor = Color.Orange;
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
        }

        void UserButton_Click(object sender, EventArgs e)
        {

        }

        void UserButton_MouseLeave(object sender, EventArgs e)
        {
            _over = false;
            Invalidate();
        }

        public Color ButtonBackcolor
        {
            get;
            set;
        }

        void UserButton_MouseEnter(object sender, EventArgs e)
        {
            _over = true;
            Invalidate();
        }

        void UserButton_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            ExtendedGraphics eg = new ExtendedGraphics(g);

            // Read again on each paint, so the fill follows the banner color current at paint
            // time.
            ButtonBackcolor = BannerClass.GetBackColor();

            if (_bistable == true)
            {
                if (_value == true)
                {
                    eg.FillRoundRectangle(new SolidBrush(Color.OrangeRed), 0, 0, Width - 1, Height - 1, 6);
                }
                else
                {
                    eg.FillRoundRectangle(new SolidBrush(ButtonBackcolor), 0, 0, Width - 1, Height - 1, 6);
                }
            }
            else
            {
                if(_over == true)
                {
                    eg.FillRoundRectangle(new SolidBrush(Color.OrangeRed), 0, 0, Width - 1, Height - 1, 6);
                }
                else
                {
                    eg.FillRoundRectangle(new SolidBrush(ButtonBackcolor), 0, 0, Width - 1, Height - 1, 6);
                }
            }
            // Outside Bistable mode Image is used; in Bistable mode only ImageOn or ImageOff is
            // used, and if that one is null no image is drawn.
            Image img = _image;
            if (_bistable == true)
            {
                if(_value == true)
                {
                    img = _image_on;
                }
                else
                {
                    img = _image_off;
                }
            }
            if (img != null)
            {
                // Fits the image into the area above the 15-pixel caption strip, keeping its
                // aspect ratio: an image wider than the area gets width Width - 20, a taller one
                // gets height Height - 30. Example at 139 x 118: the area ratio is 139/103, about
                // 1.35, so a 200 x 100 image (ratio 2) becomes 119 x 59, placed at (10, 22).
                float val = ((float)img.Width) / ((float)img.Height);
                float wh = ((float)Width)/((float)Height-15);
                int final_w;
                int final_h;
                if (val > wh)
                {

                    final_w = Width - 20;
                    final_h = (int)(((float)final_w) / val);
                }
                else
                {
                    final_h = Height - 30;
                    final_w = (int)(((float)final_h) * val);
                }

                // The source rectangle drops 1 pixel at the left and top, 2 at the right and 1 at
                // the bottom of the image.
                g.DrawImage(img, new Rectangle((Width - final_w) / 2, ((Height- 15) - final_h) / 2, final_w, final_h), 1, 1, img.Width-3, img.Height-2, GraphicsUnit.Pixel);
            }

            // Text is used outside Bistable mode; in Bistable mode OnText or OffText replaces it.
            string tt = Text;
            if (_bistable == true)
            {
                if (_value == true)
                {
                    tt = _on_text;
                }
                else
                {
                    tt = _off_text;
                }
            }
            StringFormat sf = new StringFormat();
            sf.Alignment = StringAlignment.Center;
            sf.LineAlignment = StringAlignment.Center;
            Font f = new Font("Arial", 8);
            // Measures the caption wrapped to Width, so the strip it is drawn in, ending 4 pixels
            // above the bottom edge, is as tall as the wrapped text.
            SizeF fz = g.MeasureString(tt,f, Width,sf);
            g.DrawString(tt, f, new SolidBrush(Color.RoyalBlue), new Rectangle(0, Height-(int)(fz.Height)-4, Width, (int)fz.Height),sf);
            f.Dispose();

            // The border is drawn last so it lies over the fill and the image.
            eg.DrawRoundRectangle(new Pen(Color.DarkGray), 0, 0, Width - 1, Height - 1, 6);

        }

        private void UserButton_Load(object sender, EventArgs e)
        {
            // Turns on double buffering for the full repaint that each Invalidate triggers.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public Image Image
        {
            get
            {
                return _image;
            }
            set
            {
                _image = value;
                Invalidate();
            }
        }

        public Image ImageOn
        {
            get
            {
                return _image_on;
            }
            set
            {
                _image_on = value;
                Invalidate();
            }
        }

        public Image ImageOff
        {
            get
            {
                return _image_off;
            }
            set
            {
                _image_off = value;
                Invalidate();
            }
        }

        public bool Bistable
        {
            get
            {
                return _bistable;
            }
            set
            {
                _bistable = value;
                Invalidate();
            }
        }

        public bool Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
                // Only changes what is drawn while Bistable is true.
                Invalidate();
            }
        }

        public string OnText
        {
            get
            {
                return _on_text;
            }
            set
            {
                _on_text = value;
                Invalidate();
            }
        }

        public string OffText
        {
            get
            {
                return _off_text;
            }
            set
            {
                _off_text = value;
                Invalidate();
            }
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
    }
}
