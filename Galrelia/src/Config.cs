/*
 * Holds four global boolean switches, each false until other code sets them.
 */
using System.Windows.Forms;

namespace Galrelia
{
	class Config
	{
		public static bool CASPER = false;
		public static bool PITOT = false;
		public static bool PITOT_VALID = false;
		public static bool SHOW_PITOT = false;
	}
}
