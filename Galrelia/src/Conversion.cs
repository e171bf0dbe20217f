/*
 * Converts gas, pressure, temperature and speed readings into a unit picked by index, and returns
 * through resol the power of ten the result was rounded to. Each nested Unit_ class holds tables
 * that share that unit index: a factor per unit, for gases a flag that takes gas_ref_0 times a
 * decoded coefficient as the source instead of gas, and a decim table whose rows follow sensor
 * types. Gas methods first decode the coefficient from an F24 word and return 0 when its status is
 * not MEAS_OK.
 */
using System;
using System.Windows.Forms;

using Galrelia;

namespace Galrelia
{
	public class Conversion
	{
		public class Unit_CO
		{
			/// <summary>
			/// Row is the type minus TYPE_CO, column the unit index; -1 rounds to one decimal, 2
			/// rounds to hundreds.
			/// </summary>
			public static int[][] decim = new int[][] {
				new int[] {  0,  0,  0, -1, -3, -3, -4},	//type: F24.F24TYPE.TYPE_CO
				new int[] {  2,  2,  2,  1, -1, -1, -2},	//type: F24.F24TYPE.TYPE_CO_DIL
				new int[] { -1, -1, -1, -2, -4, -4, -5},	//type: F24.F24TYPE.TYPE_CO_LOW
				new int[] {  1,  1,  1,  0, -2, -2, -3},	//type: F24.F24TYPE.TYPE_CO_LOW_DIL
				new int[] {  0,  0,  0, -1, -3, -3, -4},	//type: F24.F24TYPE.TYPE_CO_20000
				new int[] {  2,  2,  2,  1, -1, -1, -2},	//type: F24.F24TYPE.TYPE_CO_20000_DIL
				new int[] {  1,  1,  1,  0, -2, -2, -3}		//type: F24.F24TYPE.TYPE_CO_100000
			};

			public static decimal[] conv = new decimal[] { 1,
				1.24922M,
				1,
				0.277778M,
				0.00124922M,
                0.001M,
                0.0001M
			};
			
			/// <summary>
			/// True picks gas_ref_0 times the decoded coefficient as source instead of gas.
			/// </summary>
			public static bool[] comb_depend = new bool[] { false,
				false,
				true,
				true,
				false,
				true,
				false
			};
		}

        /// <summary>
        /// Its two rows also give CfgUnitConv_NOx the resolution for calculated NOx.
        /// </summary>
        public class Unit_NO
        {
            public static int[][] decim = new int[][] {
				new int[] {  0,  0,  0, -1, -3, -3, -4},	//type: F24.F24TYPE.TYPE_NO
				new int[] { -1, -1, -1, -2, -4, -4, -5},	//type: F24.F24TYPE.TYPE_NO_LOW
			};

            public static decimal[] conv = new decimal[] { 1,
				1.33845M,
				1,
				0.277778M,
				0.00133845M,
                0.001M,
                0.0001M
			};

            public static bool[] comb_depend = new bool[] { false,
				false,
				true,
				true,
				false,
				true,
				false
			};
        }

        /// <summary>
        /// Its conv and comb_depend arrays serve CfgUnitConv_NOx for every NOx type.
        /// </summary>
        public class Unit_NO2
        {
            public static int[][] decim = new int[][] {
                new int[] {  0,  0,  0, -1, -3, -3, -4},	//type: F24.F24TYPE.TYPE_NO2
                new int[] { -1, -1, -1, -2, -4, -4, -5}		//type: F24.F24TYPE.TYPE_NO2_LOW
			};

            public static decimal[] conv = new decimal[] { 1,
				2.05229M,
				1,
				0.277778M,
				0.00205229M,
                0.001M,
                0.0001M
			};

            public static bool[] comb_depend = new bool[] { false,
				false,
				true,
				true,
				false,
				true,
				false
			};
        }

        public class Unit_SO2
        {
            public static int[][] decim = new int[][] {
				new int[] {  0,  0,  0, -1, -3, -3, -4},	//type: F24.F24TYPE.TYPE_SO2
				new int[] { -1, -1, -1, -2, -4, -4, -5},	//type: F24.F24TYPE.TYPE_SO2_LOW
			};

            public static decimal[] conv = new decimal[] { 1,
				2.85535M,
				1,
				0.277778M,
				0.00285535M,
                0.001M,
                0.0001M
			};

            public static bool[] comb_depend = new bool[] { false,
				false,
				true,
				true,
				false,
				true,
				false
			};
        }

		/// <summary>
		/// Carries one resolution list per unit instead of a per-type decim table; its zero factors
		/// turn any reading into 0.
		/// </summary>
		public static class Unit_CxHy
		{
			public static decimal[] conv = new decimal[] {    1,
				0,
				0,
				0,
				0,
                0,
                0.0001M
			};
			public static bool[] combDep = new bool[] {       false,
				false,
				true,
				true,
				false,
				true,
				false
			};

			public static int[] resolTYPE_CxHy = new int[] {  2, 0, 0, 0, 0, 0, -2};
		}

		public class Unit_Press
		{
			/// <summary>
			/// Row is the type minus TYPE_P_DIFF: TYPE_P_DIFF is row 0, TYPE_P_LOW row 1.
			/// </summary>
			public static int[][] decim = new int[][] {
				new int[] { -2,  0, -2, -1, -3, -3, -4},	//type: F24.F24TYPE.TYPE_P_DIFF
				new int[] { -3, -1, -3, -3, -4, -4, -5},	//type: F24.F24TYPE.TYPE_P_LOW
			};

			public static decimal[] conv = new decimal[] { 0.01M,			 //convert in mbar
				 1,						 //convert in mmH20
				 0.01M,					 //convert in Pa
				 0.10197162M,			 //convert in mmHg
				 0.0075006150M,			 //convert in torr
				 0.0040146309M,			 //convert in inch H20
				 0.00014503774M			 //convert in PSI
			};
		}

		public class Unit_Temp
		{
			/// <summary>
			/// Rows 0 and 1 equal the enum values of TYPE_T_RTD and TYPE_T_TcK; row 2 serves
			/// TYPE_T_Boiler through the mapping in CfgUnitConv_Temp.
			/// </summary>
			public static int[][] decim = new int[][] { new int[] { -1, -1 },		//type: F24.F24TYPE.TYPE_T_RTD
														new int[] { -1, -1 },		//type: F24.F24TYPE.TYPE_T_TcK
														new int[] { -1, -1 }		//type: F24.F24TYPE.TYPE_T_Boiler
			};

			public static decimal[] a0 = new decimal[] {  0,						//convert in Celsius
														 32							//convert in Fahrenheit
			};
			public static decimal[] a1 = new decimal[] {  1.0M,						//convert in Celsius
														 1.8M						//convert in Fahrenheit
			};
		}

		public class Unit_Speed
		{
			public static int[][] decim = new int[][] { new int[] { -2, -2, 0, -2}     //type: F24.F24TYPE.TYPE_SPEED_GAS
			};

			public static decimal[] conv = new decimal[] { 1,					 //convert in m/s
														   3.6M,				 //convert in Km/h
														   196.8504M,			 //convert in Ft/min
														   2.236936M			 //convert in Mph
			};
		}

		/// <summary>
		/// Returns 10 to the power -decim: Pow(2) is 0.01, Pow(-3) is 1000.
		/// </summary>
		private static decimal Pow(int decim)
		{
			return (decimal)Math.Pow(10, -decim);
		}

		public static decimal CfgUnitConv_CO(decimal gas, decimal gas_ref_0, int coeff, int UNIT_CO, F24.F24TYPE type, out int resol)
		{
			resol = 0;
			decimal CO_coeff = 0;
			// A coefficient word whose status is not MEAS_OK ends the call with 0 and resol 0.
			if (!F24.F24ToDecimal(coeff, out CO_coeff)) return 0;

			// The type must lie from TYPE_CO to TYPE_CO_100000 and UNIT_CO from 0 to 6, or the
			// lookup throws IndexOutOfRangeException.
			int idx_type = (int)type - (int)F24.F24TYPE.TYPE_CO;
			// Math.Round(decimal, int) rejects negative digit counts, so a positive resol is
			// handled by scaling: TYPE_CO_DIL at unit 0 gives resol 2, and gas 1234.5 becomes
			// 12.345, rounds to 12, and returns 1200.
			resol = Unit_CO.decim[idx_type][UNIT_CO];
			// A positive resol (diluted and high-range sensors) rounds to a multiple of 10^resol.
			if (resol > 0)
				return Math.Round((Unit_CO.comb_depend[UNIT_CO] ? gas_ref_0 * Unit_CO.conv[UNIT_CO] * CO_coeff : gas * Unit_CO.conv[UNIT_CO]) * Pow(resol)) / Pow(resol);
			// Midpoints round to even, so with resol -1, 12.25 becomes 12.2; TYPE_CO at unit 1
			// turns gas 100 into 124.922, rounded to 125.
			if (Unit_CO.comb_depend[UNIT_CO])
				return Math.Round(gas_ref_0 * Unit_CO.conv[UNIT_CO] * CO_coeff, -resol);
			else
				return Math.Round(gas * Unit_CO.conv[UNIT_CO], -resol);
		}

		public static decimal CfgUnitConv_NO(decimal gas, decimal gas_ref_0, int coeff, int UNIT_NO, F24.F24TYPE type, out int resol)
		{
			resol = 0;
			decimal NO_coeff = 0;
			if (!F24.F24ToDecimal(coeff, out NO_coeff)) return 0;

			// NO rows hold no positive entry, so -resol is always a valid digit count here.
			int idx_type = (int)type - (int)F24.F24TYPE.TYPE_NO;
			resol = Unit_NO.decim[idx_type][UNIT_NO];
			if (Unit_NO.comb_depend[UNIT_NO])
				return Math.Round(gas_ref_0 * Unit_NO.conv[UNIT_NO] * NO_coeff, -resol);
			else
				return Math.Round(gas * Unit_NO.conv[UNIT_NO], -resol);
		}

		public static decimal CfgUnitConv_NO2(decimal gas, decimal gas_ref_0, int coeff, int UNIT_NO2, F24.F24TYPE type, out int resol)
		{
			resol = 0;
			decimal NO2_coeff = 0;
			if (!F24.F24ToDecimal(coeff, out NO2_coeff)) return 0;

			int idx_type = (int)type - (int)F24.F24TYPE.TYPE_NO2;
			resol = Unit_NO2.decim[idx_type][UNIT_NO2];
			// Example: TYPE_NO2 at unit 3 with gas_ref_0 100 and coefficient 2 gives 55.5556,
			// rounded at resol -1 to 55.6.
			if (Unit_NO2.comb_depend[UNIT_NO2])
				return Math.Round(gas_ref_0 * Unit_NO2.conv[UNIT_NO2] * NO2_coeff, -resol);
			else
				return Math.Round(gas * Unit_NO2.conv[UNIT_NO2], -resol);
		}

		public static decimal CfgUnitConv_NOx(decimal gas, decimal gas_ref_0, int coeff, int UNIT_NOx, F24.F24TYPE type, out int resol)
		{
			resol = 0;
			decimal NOx_coeff = 0;
			if (!F24.F24ToDecimal(coeff, out NOx_coeff)) return 0;

			// Calculated NOx takes its resolution from the NO rows, true NOx from the NO2 rows;
			// any other type keeps resol 0.
			switch (type)
			{
				case F24.F24TYPE.TYPE_CalcNOx:
					resol = Unit_NO.decim[0][UNIT_NOx];
					break;
				case F24.F24TYPE.TYPE_CalcNOx_LOW:
					resol = Unit_NO.decim[1][UNIT_NOx];
					break;
				case F24.F24TYPE.TYPE_TrueNOx:
					resol = Unit_NO2.decim[0][UNIT_NOx];
					break;
				case F24.F24TYPE.TYPE_TrueNOx_LOW:
					resol = Unit_NO2.decim[1][UNIT_NOx];
					break;
				default:
					break;
			}
			// Factor and source choice always come from Unit_NO2, whichever table set resol.
			if (Unit_NO2.comb_depend[UNIT_NOx])
				return Math.Round(gas_ref_0 * Unit_NO2.conv[UNIT_NOx] * NOx_coeff, -resol);
			else
				return Math.Round(gas * Unit_NO2.conv[UNIT_NOx], -resol);
		}

		public static decimal CfgUnitConv_SO2(decimal gas, decimal gas_ref_0, int coeff, int UNIT_SO2, F24.F24TYPE type, out int resol)
		{
			resol = 0;
			decimal SO2_coeff = 0;
			if (!F24.F24ToDecimal(coeff, out SO2_coeff)) return 0;

			int idx_type = (int)type - (int)F24.F24TYPE.TYPE_SO2;
			resol = Unit_SO2.decim[idx_type][UNIT_SO2];
			if (Unit_SO2.comb_depend[UNIT_SO2])
				return Math.Round(gas_ref_0 * Unit_SO2.conv[UNIT_SO2] * SO2_coeff, -resol);
			else
				return Math.Round(gas * Unit_SO2.conv[UNIT_SO2], -resol);
		}

		public static decimal CfgUnitConv_Press(decimal p, int UNIT_PRESS, F24.F24TYPE type, out int resol)
		{
			resol = 0;
			int idx_type = (int)type - (int)F24.F24TYPE.TYPE_P_DIFF;
			resol = Unit_Press.decim[idx_type][UNIT_PRESS];
			// Example: p 1234 as TYPE_P_DIFF at unit 0 gives 12.34, kept to two decimals.
			return Math.Round(p * Unit_Press.conv[UNIT_PRESS], -resol);
		}
		public static decimal CfgUnitConv_Temp(decimal t, int UNIT_TEMP, F24.F24TYPE type, out int resol)
		{
			resol = 0;
			int idx_type = 0;
			// TYPE_T_Boiler's enum value 26 lies past the three rows, so it is mapped to row 2;
			// unmatched types fall back to row 0.
			switch (type)
			{
				case F24.F24TYPE.TYPE_T_RTD:
					idx_type = (int)F24.F24TYPE.TYPE_T_RTD;
					break;
				case F24.F24TYPE.TYPE_T_TcK:
					idx_type = (int)F24.F24TYPE.TYPE_T_TcK;
					break;
				case F24.F24TYPE.TYPE_T_Boiler:
					idx_type = 2;
					break;
				default:
					break;
			}
			resol = Unit_Temp.decim[idx_type][UNIT_TEMP];
			// Example: t 25 at unit 1 gives 25 * 1.8 + 32 = 77.0, kept to one decimal.
			return Math.Round(t * Unit_Temp.a1[UNIT_TEMP] + Unit_Temp.a0[UNIT_TEMP], -resol);
		}
		public static decimal CfgUnitConv_DeltaTemp(decimal t, int UNIT_TEMP, F24.F24TYPE type, out int resol)
		{
			resol = 0;
			// The enum value is the row itself, so only types numbered 0 to 2 fit the table.
			int idx_type = (int)type;
			resol = Unit_Temp.decim[idx_type][UNIT_TEMP];
			// The a0 offset cancels in a difference and is left out: a change of 10 at unit 1
			// becomes 18.0.
			return Math.Round(t * Unit_Temp.a1[UNIT_TEMP], -resol);
		}

		public static decimal CfgUnitConv_Speed(decimal s, int UNIT_SPEED, F24.F24TYPE type, out int resol)
		{
			resol = 0;
			// The type is never consulted; s 10 at unit 1 gives 36.0, kept to two decimals.
			int idx_type = 0;
			resol = Unit_Speed.decim[idx_type][UNIT_SPEED];
			return Math.Round(s * Unit_Speed.conv[UNIT_SPEED], -resol);
		}
	}
}
