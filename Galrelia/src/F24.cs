/*
 * Packs and unpacks F24 words: 32-bit ints with a 3-bit status, 5-bit type, alarm bit, 17-bit
 * signed mantissa in bits 9 to 25 and 4-bit signed exponent in the top nibble. Decoders return
 * mantissa times 10^exponent and succeed only for MEAS_OK; DoubleToF24 builds a word from the same
 * fields, and the string helpers turn states and types into LangID text IDs.
 */
using System;

namespace Galrelia
{
	public class F24
	{
		/// <summary>
		/// Low three bits; codes 5 and 6 have no member.
		/// </summary>
		public enum F24STATE
		{
			MEAS_OK,
			MEAS_ERR_CALC,
			MEAS_ERR_SENS,
			MEAS_LIM_INF,
			MEAS_LIM_SUP,
			MEAS_ABSENT = 7
		}

		public enum F24TYPE
		{
			TYPE_T_RTD,
			TYPE_T_TcK,
			TYPE_P_DIFF,
			TYPE_P_LOW,
			TYPE_O2,
			TYPE_CO,
			TYPE_CO_DIL,
			TYPE_CO_LOW,
			TYPE_CO_LOW_DIL,
			TYPE_CO_20000,
			TYPE_CO_20000_DIL,
            TYPE_CO_100000,
            TYPE_NO,
            TYPE_NO_LOW,
            TYPE_NO2,
            TYPE_NO2_LOW,
            TYPE_SO2,
            TYPE_SO2_LOW,
            TYPE_CalcNOx,
            TYPE_CalcNOx_LOW,
            TYPE_TrueNOx,
            TYPE_TrueNOx_LOW,
            TYPE_CxHy,
            TYPE_SPEED_GAS,
            TYPE_Iion,
            TYPE_CO2IR,
			TYPE_T_Boiler = 26,
			TYPE_DUMMY = 31

		}
				
		public static F24STATE GetF24STATE(int F24value)
		{
			return (F24STATE)(F24value & 7);
		}

		public static bool F24Todouble(int F24value, out double value, out F24STATE status, out F24TYPE type, out bool alarm)
		{
			status = (F24STATE)(F24value & 0x00000007);			// mask: 00111
			type = (F24TYPE)((F24value & 0x000000F8) >> 3 & 0x1F);// mask: (0)11111 000
			alarm = (((F24value & 0x100) >> 8) & 1) == 1;

			// Bit 25 is the sign and is extended, giving -65536 to 65535; bits 26 and 27 are
			// dropped.
			int mantissa = (int)((F24value & 0x0FFFFE00) >> 9) & 0x1FFFF;	// mask:  00001111 11111111 11111110 00000000
			if ((mantissa & 0x10000) != 0)
				mantissa = (int)(0xFFFE0000 | mantissa);

			// 0xF0000000 is a uint, so the and runs on long and the shift yields 0 to 15; 8 to 15
			// then become -8 to -1, e.g. 1111 with mantissa 235 gives 23.5.
			int exponent = (int)((F24value & 0xF0000000) >> 28 & 0xF);	// mask:  11110000 00000000 00000000 00000000
			if ((exponent & 8) != 0)
				exponent = (int)(0xFFFFFFF0 | exponent);

			value = (double)mantissa * Math.Pow(10, exponent);
			// Outputs are filled whatever the status; only the return value flags a bad one.
			return (status == F24STATE.MEAS_OK);
		}

		public static bool F24ToDecimal(int F24value, out decimal value, out F24STATE status, out F24TYPE type, out bool alarm, out int resol)
		{
			status = (F24STATE)(F24value & 0x00000007);			// mask: 00111
			type = (F24TYPE)((F24value & 0x000000F8) >> 3 & 0x1F);// mask: (0)11111 000
			alarm = (((F24value & 0x100) >> 8) & 1) == 1;

			int mantissa = (int)((F24value & 0x0FFFFE00) >> 9) & 0x1FFFF;	// mask:  00001111 11111111 11111110 00000000
			if ((mantissa & 0x10000) != 0)
				mantissa = (int)(0xFFFE0000 | mantissa);

			resol = (int)((F24value & 0xF0000000) >> 28 & 0xF);	// mask:  11110000 00000000 00000000 00000000
			if ((resol & 8) != 0)
				resol = (int)(0xFFFFFFF0 | resol);

			value = (decimal)mantissa * (decimal)Math.Pow(10, resol);
			return (status == F24STATE.MEAS_OK);
		}

		public static bool F24ToDecimal(int F24value, out decimal value)
		{
			F24.F24STATE status;
			F24TYPE type;
			bool alarm;
			int resol;

			return F24ToDecimal(F24value, out value, out status, out type, out alarm, out resol);
		}

        public static F24TYPE GetF24Type(int F24value)
        {
            F24.F24STATE status;
            F24TYPE type;
            bool alarm;
            int resol;
            decimal value;

            F24ToDecimal(F24value, out value, out status, out type, out alarm, out resol);

            return type;
        }

		public static string STATEtoString(F24STATE state, LangID lang_manager)
		{
			string str_state = "";
			// MEAS_OK and codes 5 and 6 yield an empty string.
			switch (state)
			{
				case F24STATE.MEAS_OK:
					str_state = "";
					break;
				case F24STATE.MEAS_ERR_CALC:
					str_state = lang_manager.GetTextFromID("0315");
					break;
				case F24STATE.MEAS_ERR_SENS:
					str_state = lang_manager.GetTextFromID("0316");
					break;
				case F24STATE.MEAS_LIM_INF:
					str_state = lang_manager.GetTextFromID("0317");
					break;
				case F24STATE.MEAS_LIM_SUP:
					str_state = lang_manager.GetTextFromID("0318");
					break;
				case F24STATE.MEAS_ABSENT:
					str_state = lang_manager.GetTextFromID("0319");
					break;
				default:
					break;
			}
			return str_state;
		}

		public static string TYPEtoString(F24TYPE type, LangID lang_manager)
		{
			if ((int)type >= 31) return "";
			// Text ID is 400 plus the type value in four digits: TYPE_CO (5) reads "0405".
			int idx = 400 + (int)type;
			string name = lang_manager.GetTextFromID(idx.ToString("0000"));
			
			return name;
		}

		public static string TYPEGasToString(F24TYPE type, LangID lang_manager)
		{
			// Types below TYPE_O2 and values 31 and up share the text "0314".
			if ((int)type >= 31 || (int)type < (int)F24.F24TYPE.TYPE_O2)
				return lang_manager.GetTextFromID("0314");

			int idx = 400 + (int)type;
			string name = lang_manager.GetTextFromID(idx.ToString("0000"));
			return name;
		}

		public static int DoubleToF24(double value, F24STATE status, F24TYPE type, int resol)
		{
			// Neither field is masked, so status must stay within 0 to 7 and type within 0 to 31;
			// the alarm bit is left clear.
			int st_type = (int)status |				// setta lo STATUS
				((int)type << 3);				// setta il TYPE
			// Truncates toward zero: 23.56 with resol -1 gives mantissa 235; beyond 17 bits it
			// wraps through the mask.
			int mantissa = ((int)((decimal)value * (decimal)Math.Pow(10, -resol)) & 0x1FFFF) << 9;			/* setta la MANTISSA */

			// resol must lie in -8 to 7; -1 shifts to a top nibble of 1111, which the decoders
			// read back as -1.
			return st_type | mantissa | (resol << 28);
		}
	}
}
