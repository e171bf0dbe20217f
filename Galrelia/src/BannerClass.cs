/*
 * Shows the Images banner in a PictureBox and stores its top-left pixel colour, which GetBackColor
 * returns; white stays until a banner file loads.
 */
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace Galrelia
{
	class BannerClass
	{
		static Color _color = Color.White;
		public static void SetBanner(PictureBox pbox)
		{

			string path_logo = Application.StartupPath + "\\Images\\Banner.jpg";
			string path_bg = Application.StartupPath + "\\Images\\header_bg.png";

			if (File.Exists(path_logo))
			{
				Bitmap bmp_logo = (Bitmap)Image.FromFile(path_logo);
				pbox.Image = bmp_logo;
				if (File.Exists(path_bg))
				{
					Bitmap bmp_bg = (Bitmap)Image.FromFile(path_bg);
					pbox.BackgroundImage = bmp_bg;
					pbox.BackgroundImageLayout = ImageLayout.Tile;
				}
				else
				{
					// Without the tile image, the banner's top-right pixel colours the uncovered
					// box area.
					pbox.BackColor = bmp_logo.GetPixel(bmp_logo.Width - 1, 0);
				}
				_color = bmp_logo.GetPixel(0, 0);
			}
		}
		public static Color GetBackColor()
		{
			return _color;
		}
	}
}
