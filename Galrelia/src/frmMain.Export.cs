/*
 * Builds the tabular export of the analyses selected in the analysis list and handles assorted
 * form events for the main window. GetAllAnalysisForExport walks the selected items first and
 * reads calculation data from the connected instrument for any index whose _calc_read flag is
 * still false. BuildListAnalysisToExport then turns each selected index into one ExportAnalysis,
 * reading the shared _chemist_data arrays for up to four measurement slots and formatting gases,
 * efficiencies, draft, smoke and power in a fixed row order. Other handlers copy combo selections
 * into _chemist_data._ConfigOperator, launch the update check or help file, and lay out the fuel
 * input controls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using LicenseClass;
using System.IO;
using Microsoft.Win32;

namespace Galrelia
{
	public partial class frmMain : System.Windows.Forms.Form
	{
        /// <summary>
        /// Creates the Update object only when none is held, so a call made while one is still in
        /// progress reuses that instance and simply calls StartUpdate again with the new silent
        /// flag.
        /// </summary>
        public void SearchUpdate(bool silent)
        {
            if(_update == null)
            {
                _update = new Update(LanguageManager, this);
                // The handler clears _update when the update finishes, so the next SearchUpdate
                // builds and subscribes a fresh instance instead of reusing a finished one.
                _update.EndUpdate += new Update._end_update(_update_EndUpdate);
            }

            _update.StartUpdate(silent);
        }

        private void _update_EndUpdate()
        {
            _update = null;
        }

        /// <summary>
        /// Returns one ExportAnalysis per selected list item whose second column is not empty; an
        /// empty selection gives an empty list. Each item's Tag is the plant index n used as the
        /// second subscript into the _calculation and _analysis arrays, whose first subscript 0 to
        /// 3 is the measurement slot. Rows are added in a fixed order: plant header, dates, fuel,
        /// ambient values, gas concentrations, lambda and efficiencies, reference-corrected gas
        /// values, draft, ion, smoke, ambient gases and thermal power.
        /// </summary>
        private List<ExportAnalysis> BuildListAnalysisToExport()
        {
            List<ExportAnalysis> analysis = new List<ExportAnalysis>();

            for(int i = 0; i < listAnalisi.SelectedItems.Count; i++)
			{
				ListViewItem item = listAnalisi.SelectedItems[i];
				// Items whose second column is blank are treated as empty slots and skipped, both
				// here and in the read loop of GetAllAnalysisForExport.
				if(item != null && item.SubItems[1].Text != "")
				{
					int n = (int)item.Tag;
					
					ExportAnalysis	export = new ExportAnalysis();
					
					ChemistStruct.PLANT			pl = _chemist_data._plant[n];
					// The four slots are copied into local arrays so later rows can index cl[k]
					// and an[k] in step, one per export column.
					ChemistStruct.CALCULATION[]	cl = new ChemistStruct.CALCULATION[4];
					cl[0] = _chemist_data._calculation[0, n];
					cl[1] = _chemist_data._calculation[1, n];
                    cl[2] = _chemist_data._calculation[2, n];
                    cl[3] = _chemist_data._calculation[3, n];

					ChemistStruct.ANALYSIS[]	an = new ChemistStruct.ANALYSIS[4];
					an[0] = _chemist_data._analysis   [0, n];
					an[1] = _chemist_data._analysis   [1, n];
                    an[2] = _chemist_data._analysis   [2, n];
                    an[3] = _chemist_data._analysis   [3, n];
					
					export.AddField(LanguageManager.GetTextFromID("1076"), "", ChemistStruct.GetString(pl.name,_chemist_data._ConfigOperator.language));
					export.AddField(LanguageManager.GetTextFromID("1077"), "", ChemistStruct.GetString(pl.oper,_chemist_data._ConfigOperator.language));
					export.AddField(LanguageManager.GetTextFromID("1078"), "",cmbModel.Text);
					export.AddField(LanguageManager.GetTextFromID("1079"), "", txtSeriale.Text);
					export.AddField(LanguageManager.GetTextFromID("1080"), "", n.ToString("000"));

					// The first slot's uni10389 value picks the column header row: zero gives the
					// fixed text in the first and fourth columns, any other value numbers the
					// columns 1, 2, 3 and labels the fourth with text 1075.
					if(an[0].uni10389 == 0)
					{
						export.AddField(LanguageManager.GetTextFromID("1081"), "", "BImSchV", "", "", "BImSchV");
					}
					else
					{
						export.AddField(LanguageManager.GetTextFromID("1081"), "", "1", "2", "3", LanguageManager.GetTextFromID("1075"));
					}

					// A slot whose number is 255 is hidden in the export, so an analysis with
					// fewer than four measurements shows only the used columns.
					export.ShowColumn = new Boolean[4]{an[0].number != 255, an[1].number != 255, an[2].number != 255, an[3].number != 255};

					export.AddField(LanguageManager.GetTextFromID("1082"), "", DATEtoDate(an[0].date).ToShortDateString(), DATEtoDate(an[1].date).ToShortDateString(), DATEtoDate(an[2].date).ToShortDateString(), DATEtoDate(an[3].date).ToShortDateString());
					export.AddField(LanguageManager.GetTextFromID("1083"), "", DATEtoDate(an[0].date).ToShortTimeString(), DATEtoDate(an[1].date).ToShortTimeString(), DATEtoDate(an[2].date).ToShortTimeString(), DATEtoDate(an[3].date).ToShortTimeString());

					byte	c = pl.comb;
					// The fuel name comes from the coefficient table indexed by the plant's comb
					// byte; NUL padding is turned into spaces and then trimmed, so a padded name
					// prints without trailing blanks.
					string	s_C = ChemistStruct.GetString(_chemist_data._CoefUNI10389[c].nome, _chemist_data._ConfigOperator.language).Replace('\0', ' ');
					export.AddField(LanguageManager.GetTextFromID("1084"), "", s_C.Trim());

					// Altitude is scaled by 100 and truncated, for example 3.456 becomes 345.
					int		alt = (int)(pl.altitude * 100.0);
					export.AddField(LanguageManager.GetTextFromID("1085"), "m", alt);

					byte	hr = pl.rh_air;
					export.AddField(LanguageManager.GetTextFromID("1086"), "%", hr);

					int		resol = 0;
					string	unit, un_tgas, un_tair, un_flow, un_lamda;
					// Each call writes un_tgas, so the unit shown is the one reported for the
					// fourth slot.
					object[] tgas   = new object[4]{ConvF24Value(an[0].Tgas, out un_tgas, out resol),
																	ConvF24Value(an[1].Tgas, out un_tgas, out resol),
                                                                    ConvF24Value(an[2].Tgas, out un_tgas, out resol),
                                                                    ConvF24Value(an[3].Tgas, out un_tgas, out resol)};
					export.AddField(LanguageManager.GetTextFromID("1087"), un_tgas, tgas);

					object[] tair   = new object[4]{ConvF24Value(an[0].Tair, out un_tair, out resol),
																	ConvF24Value(an[1].Tair, out un_tair, out resol),
                                                                    ConvF24Value(an[2].Tair, out un_tair, out resol),
                                                                    ConvF24Value(an[3].Tair, out un_tair, out resol)};
					// If any of the four air temperatures is of the boiler type, an asterisk is
					// appended to the row label to mark the column set.
					if((F24.GetF24Type(an[0].Tair) == F24.F24TYPE.TYPE_T_Boiler) || 
						(F24.GetF24Type(an[1].Tair) == F24.F24TYPE.TYPE_T_Boiler) ||
                        (F24.GetF24Type(an[2].Tair) == F24.F24TYPE.TYPE_T_Boiler) ||
                        (F24.GetF24Type(an[3].Tair) == F24.F24TYPE.TYPE_T_Boiler))
					{
						export.AddField(LanguageManager.GetTextFromID("1088") + "*", un_tair, tair);
					}
					else
					{
						export.AddField(LanguageManager.GetTextFromID("1088"), un_tair, tair);
					}

                    // Gas rows are first built into these locals and added later, so the main
                    // concentrations land before lambda and the reference-corrected pairs land
                    // after ΔT, regardless of which gases the analysis contains.
                    List<GasAnalysis>   gas_an_list = BuildListGasAnalysis(n);

                    ExportField         O2 = null,
                                        CO = null,
                                        NO = null,
                                        NO2 = null,
                                        SO2 = null,
                                        NOx = null,
                                        CO2 = null,
                                        CO2IR = null,
                                        CxHy = null,
                                        NOx_calc = null,
                                        NOx_factor = null,
                                        O2_CO = null,
                                        CO_CO2 = null,
                                        O2_NO = null,
                                        NO_CO2 = null,
                                        O2_NO2 = null,
                                        NO2_CO2 = null,
                                        O2_SO2 = null,
                                        SO2_CO2 = null,
                                        O2_NOx = null,
                                        NOx_CO2 =null,
                                        O2_CO2IR = null,
                                        CO2IR_CO2 = null,
                                        O2_CxHy = null,
                                        CxHy_CO2 = null;

                    // GetGasAnalysis returns null when the gas is absent from this analysis, so
                    // its rows are simply left out of the export.
                    GasAnalysis ga = GetGasAnalysis(F24.F24TYPE.TYPE_O2, gas_an_list);
                    if (ga != null)
                    {
                        object[] gas;
                        unit = "";
                        // The readings and the gas_ref0 values for the four slots, together with
                        // the fuel index c, are converted into display values and a unit; O2 is
                        // always labelled with "%" whatever unit comes back.
                        GetMisuraLettaGas(new int[] { ga.gas[0], ga.gas[1], ga.gas[2], ga.gas[3] }, new int[] { ga.gas_ref0[0], ga.gas_ref0[1], ga.gas_ref0[2], ga.gas_ref0[3] }, c, out gas, out unit,  out resol);
                        O2 = new ExportField(F24.TYPEtoString(ga.TYPE, LanguageManager), "%", gas);
                    }
                    GasAnalysis ga_CO = GetGasAnalysis(F24.F24TYPE.TYPE_CO, gas_an_list);
                    if (ga_CO != null)
                    {
                        object[] gas;
                        unit = "";
                        GetMisuraLettaGas(new int[] { ga_CO.gas[0], ga_CO.gas[1], ga_CO.gas[2], ga_CO.gas[3] }, new int[] { ga_CO.gas_ref0[0], ga_CO.gas_ref0[1], ga_CO.gas_ref0[2], ga_CO.gas_ref0[3] }, c, out gas, out unit, out resol);
                        CO = new ExportField(F24.TYPEtoString(ga_CO.TYPE, LanguageManager), unit, gas);
                        // When the configured CO unit's comb_depend entry is false, a second
                        // conversion of the gas_refO2 readings overwrites gas and unit, and two
                        // extra rows are prepared: the O2 reference and the corrected CO values.
                        if (!Conversion.Unit_CO.comb_depend[_chemist_data._ConfigOperator.unit_CO])
                        {
                            GetMisuraLettaGas(new int[] { ga_CO.gas_refO2[0], ga_CO.gas_refO2[1], ga_CO.gas_refO2[2], ga_CO.gas_refO2[3] }, new int[] { ga_CO.gas_ref0[0], ga_CO.gas_ref0[1], ga_CO.gas_ref0[2], ga_CO.gas_ref0[3] }, c, out gas, out unit, out resol);
                            // The O2 reference is stored in tenths of a percent, so a stored 30
                            // shows as 3.0 %.
                            O2_CO = new ExportField(LanguageManager.GetTextFromID("1125"), "%", _chemist_data._ConfigOperator.O2ref_CO / 10f);
                            CO_CO2 = new ExportField(LanguageManager.GetTextFromID("1184"), unit, gas);
                        }
                    }
                    GasAnalysis ga_NO = GetGasAnalysis(F24.F24TYPE.TYPE_NO, gas_an_list);
                    if (ga_NO != null)
                    {
                        object[] gas;
                        unit = "";
                        GetMisuraLettaGas(new int[] { ga_NO.gas[0], ga_NO.gas[1], ga_NO.gas[2], ga_NO.gas[3] }, new int[] { ga_NO.gas_ref0[0], ga_NO.gas_ref0[1], ga_NO.gas_ref0[2], ga_NO.gas_ref0[3] }, c, out gas, out unit, out resol);
                        NO = new ExportField(F24.TYPEtoString(ga_NO.TYPE, LanguageManager), unit, gas);
                        // Same pattern as CO: base NO row always, and the O2 reference plus
                        // corrected NO row only when the comb_depend entry selected by the
                        // configured unit is false.
                        if (!Conversion.Unit_NO.comb_depend[_chemist_data._ConfigOperator.unit_NO2])
                        {
                            GetMisuraLettaGas(new int[] { ga_NO.gas_refO2[0], ga_NO.gas_refO2[1], ga_NO.gas_refO2[2], ga_NO.gas_refO2[3] }, new int[] { ga_NO.gas_ref0[0], ga_NO.gas_ref0[1], ga_NO.gas_ref0[2], ga_NO.gas_ref0[3] }, c, out gas, out unit, out resol);
                            O2_NO = new ExportField(LanguageManager.GetTextFromID("1126"), "%", _chemist_data._ConfigOperator.O2ref_NO2 / 10f);
                            NO_CO2 = new ExportField(LanguageManager.GetTextFromID("1185"), unit, gas);
                        }
                    }

                    GasAnalysis ga_NO2 = GetGasAnalysis(F24.F24TYPE.TYPE_NO2, gas_an_list);
                    if (ga_NO2 != null)
                    {
                        object[] gas;
                        unit = "";
                        GetMisuraLettaGas(new int[] { ga_NO2.gas[0], ga_NO2.gas[1], ga_NO2.gas[2], ga_NO2.gas[3] }, new int[] { ga_NO2.gas_ref0[0], ga_NO2.gas_ref0[1], ga_NO2.gas_ref0[2], ga_NO2.gas_ref0[3] }, c, out gas, out unit, out resol);
                        NO2 = new ExportField(F24.TYPEtoString(ga_NO2.TYPE, LanguageManager), unit, gas);
                        if (!Conversion.Unit_NO2.comb_depend[_chemist_data._ConfigOperator.unit_NO2])
                        {
                            GetMisuraLettaGas(new int[] { ga_NO2.gas_refO2[0], ga_NO2.gas_refO2[1], ga_NO2.gas_refO2[2], ga_NO2.gas_refO2[3] }, new int[] { ga_NO2.gas_ref0[0], ga_NO2.gas_ref0[1], ga_NO2.gas_ref0[2], ga_NO2.gas_ref0[3] }, c, out gas, out unit, out resol);
                            O2_NO2 = new ExportField(LanguageManager.GetTextFromID("1127"), "%", _chemist_data._ConfigOperator.O2ref_NO2 / 10f);
                            NO2_CO2 = new ExportField(LanguageManager.GetTextFromID("1186"), unit, gas);
                        }
                    }

                    GasAnalysis ga_SO2 = GetGasAnalysis(F24.F24TYPE.TYPE_SO2, gas_an_list);
                    if (ga_SO2 != null)
                    {
                        object[] gas;
                        unit = "";
                        GetMisuraLettaGas(new int[] { ga_SO2.gas[0], ga_SO2.gas[1], ga_SO2.gas[2], ga_SO2.gas[3] }, new int[] { ga_SO2.gas_ref0[0], ga_SO2.gas_ref0[1], ga_SO2.gas_ref0[2], ga_SO2.gas_ref0[3] }, c, out gas, out unit, out resol);
                        SO2 = new ExportField(F24.TYPEtoString(ga_SO2.TYPE, LanguageManager), unit, gas);
                        if (!Conversion.Unit_SO2.comb_depend[_chemist_data._ConfigOperator.unit_SO2])
                        {
                            GetMisuraLettaGas(new int[] { ga_SO2.gas_refO2[0], ga_SO2.gas_refO2[1], ga_SO2.gas_refO2[2], ga_SO2.gas_refO2[3] }, new int[] { ga_SO2.gas_ref0[0], ga_SO2.gas_ref0[1], ga_SO2.gas_ref0[2], ga_SO2.gas_ref0[3] }, c, out gas, out unit, out resol);
                            O2_SO2 = new ExportField(LanguageManager.GetTextFromID("1128"), "%", _chemist_data._ConfigOperator.O2ref_SO2 / 10f);
                            SO2_CO2 = new ExportField(LanguageManager.GetTextFromID("1187"), unit, gas);
                        }
                    }

                    // The TrueNOx entry is exported differently depending on its trueNOx flag: a
                    // measured value goes into the concentration block as NOx, while a calculated
                    // one is placed later as NOx_calc together with the NOx factor row.
                    GasAnalysis ga_NOx = GetGasAnalysis(F24.F24TYPE.TYPE_TrueNOx, gas_an_list);
                    if (ga_NOx != null)
                    {
                        object[] gas;
                        unit = "";
                        GetMisuraLettaGas(new int[] { ga_NOx.gas[0], ga_NOx.gas[1], ga_NOx.gas[2], ga_NOx.gas[3] }, new int[] { ga_NOx.gas_ref0[0], ga_NOx.gas_ref0[1], ga_NOx.gas_ref0[2], ga_NOx.gas_ref0[3] }, c, out gas, out unit, out resol);
                        if(ga_NOx.trueNOx == false)
                        {
                            // NOx_fact is kept in hundredths, so a stored 105 exports as the
                            // decimal 1.05.
                            NOx_factor = new ExportField(LanguageManager.GetTextFromID("1158"), "%", ((decimal)_chemist_data._ConfigOperator.NOx_fact/100));
                            NOx_calc = new ExportField("NOx", unit, gas);
                        }
                        else
                        {
                            NOx = new ExportField("NOx", unit, gas);
                        }
                        if (!Conversion.Unit_NO2.comb_depend[_chemist_data._ConfigOperator.unit_NO2])
                        {
                            GetMisuraLettaGas(new int[] { ga_NOx.gas_refO2[0], ga_NOx.gas_refO2[1], ga_NOx.gas_refO2[2], ga_NOx.gas_refO2[3] }, new int[] { ga_NOx.gas_ref0[0], ga_NOx.gas_ref0[1], ga_NOx.gas_ref0[2], ga_NOx.gas_ref0[3] }, c, out gas, out unit, out resol);
                            O2_NOx = new ExportField(LanguageManager.GetTextFromID("1129"), "%", _chemist_data._ConfigOperator.O2ref_NO2 / 10f);
                            NOx_CO2 = new ExportField(LanguageManager.GetTextFromID("1188"), unit, gas);
                        }
                    }

                    decimal    dcv;
                    F24.F24STATE   st;
                    F24.F24TYPE    tp;
                    bool        isexp;
                    // Only the fourth calculation slot's state decides the CO2 row: if it is
                    // MEAS_OK all four slots are converted, otherwise every column shows the dash
                    // placeholder.
                    F24.F24ToDecimal(cl[3].gasCO2, out dcv, out st, out tp, out isexp, out resol);
                    if (st == F24.F24STATE.MEAS_OK)
                    {
                        CO2 = new ExportField(LanguageManager.GetTextFromID("1197"), "%", ConvF24Value(cl[0].gasCO2, out unit, out resol),
                                                                                ConvF24Value(cl[1].gasCO2, out unit, out resol),
                                                                                ConvF24Value(cl[2].gasCO2, out unit, out resol),
                                                                                ConvF24Value(cl[3].gasCO2, out unit, out resol));    
                    }
                    else
                    {
                        CO2 = new ExportField(LanguageManager.GetTextFromID("1197"), "%", "-----", "-----", "-----", "-----");    
                    }
                    // Unlike the other gases, the CO2IR reference-corrected rows are built without
                    // a unit check whenever CO2IR is present, and both rows use "%" instead of the
                    // converted unit.
                    GasAnalysis ga_CO2ir  = GetGasAnalysis(F24.F24TYPE.TYPE_CO2IR, gas_an_list);
                    if(ga_CO2ir != null)
                    {
                        object[] gas;
                        unit = "";
                        GetMisuraLettaGas(new int[] { ga_CO2ir.gas[0], ga_CO2ir.gas[1], ga_CO2ir.gas[2], ga_CO2ir.gas[3] }, new int[] { ga_CO2ir.gas_ref0[0], ga_CO2ir.gas_ref0[1], ga_CO2ir.gas_ref0[2], ga_CO2ir.gas_ref0[3] }, c, out gas, out unit, out resol);
                        CO2IR = new ExportField(F24.TYPEtoString(ga_CO2ir.TYPE, LanguageManager), "%", gas);

                        GetMisuraLettaGas(new int[] { ga_CO2ir.gas_refO2[0], ga_CO2ir.gas_refO2[1], ga_CO2ir.gas_refO2[2], ga_CO2ir.gas_refO2[3] }, new int[] { ga_CO2ir.gas_ref0[0], ga_CO2ir.gas_ref0[1], ga_CO2ir.gas_ref0[2], ga_CO2ir.gas_ref0[3] }, c, out gas, out unit, out resol);
                        
                        O2_CO2IR = new ExportField(LanguageManager.GetTextFromID("1310"), "%", _chemist_data._ConfigOperator.O2ref_CO2IR / 10f);
						CO2IR_CO2 = new ExportField(LanguageManager.GetTextFromID("1311"), "%", gas);
					}

					GasAnalysis ga_cxhy  = GetGasAnalysis(F24.F24TYPE.TYPE_CxHy, gas_an_list);
					if(ga_cxhy != null)
					{
						object[] gas;
						unit = "";
						GetMisuraLettaGas(new int[] { ga_cxhy.gas[0], ga_cxhy.gas[1], ga_cxhy.gas[2], ga_cxhy.gas[3] }, new int[] { ga_cxhy.gas_ref0[0], ga_cxhy.gas_ref0[1], ga_cxhy.gas_ref0[2], ga_cxhy.gas_ref0[3] }, c, out gas, out unit, out resol);
						// For CxHy the converted values are passed through convertValuesForCxHy,
						// which only changes them when the unit is "%", and this is repeated for
						// the corrected values.
						convertValuesForCxHy(gas, unit);
						CxHy = new ExportField(F24.TYPEtoString(ga_cxhy.TYPE, LanguageManager), unit, gas);

						if(!Conversion.Unit_CxHy.combDep[_chemist_data._ConfigOperator.unit_CxHy])
						{
							GetMisuraLettaGas(new int[] { ga_cxhy.gas_refO2[0], ga_cxhy.gas_refO2[1], ga_cxhy.gas_refO2[2], ga_cxhy.gas_refO2[3] }, new int[] { ga_cxhy.gas_ref0[0], ga_cxhy.gas_ref0[1], ga_cxhy.gas_ref0[2], ga_cxhy.gas_ref0[3] }, c, out gas, out unit, out resol);
							convertValuesForCxHy(gas, unit);

							O2_CxHy = new ExportField(LanguageManager.GetTextFromID("1304"), "%", _chemist_data._ConfigOperator.O2ref_CxHy / 10f);
							CxHy_CO2 = new ExportField(LanguageManager.GetTextFromID("1305"), unit, gas);
						}
					}

                    // The order of these additions fixes the order of the concentration rows in
                    // every export, independent of the order the gases were looked up above.
                    if (O2 != null)
                    {
                        export.AddField(O2);
                    }
                    if (CO != null)
                    {
                        export.AddField(CO);
                    }
                    if (NO != null)
                    {
                        export.AddField(NO);
                    }
                    if (NO2 != null)
                    {
                        export.AddField(NO2);
                    }
                    if (SO2 != null)
                    {
                        export.AddField(SO2);
                    }
                    if (NOx != null)
                    {
                        export.AddField(NOx);
                    }
                    if (CO2 != null)
                    {
                        export.AddField(CO2);
                    }
                    if (CO2IR != null)
                    {
                        export.AddField(CO2IR);
                    }
                    if (CxHy != null)
                    {
                        export.AddField(CxHy);
                    }

                    // Lambda is exported without a unit; un_lamda is only a scratch output here
                    // and is reused later for ion and ambient values.
                    object[] lambda   = new object[4]{ConvF24Value(cl[0].lambda, out un_lamda, out resol), 
                                                                ConvF24Value(cl[1].lambda, out un_lamda, out resol),
                                                                ConvF24Value(cl[2].lambda, out un_lamda, out resol),
                                                                ConvF24Value(cl[3].lambda, out un_lamda, out resol)};
					export.AddField(LanguageManager.GetTextFromID("1154"), "", lambda);

					object[] values=new object[4]{ConvF24Value(cl[0].Qs, out un_flow, out resol), 
																	ConvF24Value(cl[1].Qs, out un_flow, out resol),
                                                                    ConvF24Value(cl[2].Qs, out un_flow, out resol),
                                                                    ConvF24Value(cl[3].Qs, out un_flow, out resol)};
					export.AddField(LanguageManager.GetTextFromID("1157"), "%", values);

					values=new object[4]{	ConvF24Value(cl[0].Es, out unit, out resol), 
																	ConvF24Value(cl[1].Es, out unit, out resol),
                                                                    ConvF24Value(cl[2].Es, out unit, out resol),
                                                                    ConvF24Value(cl[3].Es, out unit, out resol)};
                    export.AddField(LanguageManager.GetTextFromID("1155"), "%", values);

					values=new object[4]{	ConvF24Value(cl[0].Ec, out unit, out resol), 
										ConvF24Value(cl[1].Ec, out unit, out resol),
                                        ConvF24Value(cl[2].Ec, out unit, out resol),
                                        ConvF24Value(cl[3].Ec, out unit, out resol)};
					export.AddField(LanguageManager.GetTextFromID("1194"), "%", values);
					
					values=new object[4]{	ConvF24Value(cl[0].Et, out unit, out resol), 
																	ConvF24Value(cl[1].Et, out unit, out resol),
                                                                    ConvF24Value(cl[2].Et, out unit, out resol),
                                                                    ConvF24Value(cl[3].Et, out unit, out resol)};
                    export.AddField(LanguageManager.GetTextFromID("1156"), "%", values);

                    // Temperature difference uses its own conversion, ConvF24DeltaT, and the unit
                    // from the fourth slot.
                    values=new object[4]{	ConvF24DeltaT(cl[0].dT, out unit, out resol), 
                                                                ConvF24DeltaT(cl[1].dT, out unit, out resol),
                                                                ConvF24DeltaT(cl[2].dT, out unit, out resol),
                                                                ConvF24DeltaT(cl[3].dT, out unit, out resol)};
                    export.AddField("ΔT", unit, values);

                    // Reference-corrected and calculated NOx rows follow after ΔT, each added only
                    // when its gas and unit conditions above created it.
                    if (NOx_factor != null)
                    {
                        export.AddField(NOx_factor);
                    }
                    if (NOx_calc != null)
                    {
                        export.AddField(NOx_calc);
                    }
                    if (O2_CO != null)
                    {
                        export.AddField(O2_CO);
                    }
                    if (CO_CO2 != null)
                    {
                        export.AddField(CO_CO2);
                    }
                    if (O2_NO != null)
                    {
                        export.AddField(O2_NO);
                    }
                    if (NO_CO2 != null)
                    {
                        export.AddField(NO_CO2);
                    }
                    if (O2_NO2 != null)
                    {
                        export.AddField(O2_NO2);
                    }
                    if (NO2_CO2 != null)
                    {
                        export.AddField(NO2_CO2);
                    }
                    if (O2_SO2 != null)
                    {
                        export.AddField(O2_SO2);
                    }
                    if (SO2_CO2 != null)
                    {
                        export.AddField(SO2_CO2);
                    }
                    if (O2_NOx != null)
                    {
                        export.AddField(O2_NOx);
                    }
                    if (NOx_CO2 != null)
                    {
                        export.AddField(NOx_CO2);
                    }
                    if (O2_CO2IR != null)
                    {
                        export.AddField(O2_CO2IR);
                    }
                    if (CO2IR_CO2 != null)
                    {
                        export.AddField(CO2IR_CO2);
                    }
                    if (O2_CxHy != null)
                    {
                        export.AddField(O2_CxHy);
                    }
                    if (CxHy_CO2 != null)
                    {
                        export.AddField(CxHy_CO2);
                    }

					// Draft pressure has a single value, so the row fills only the first column.
					object	press = ConvF24Value(pl.draft.P, out unit, out resol);
					export.AddField(LanguageManager.GetTextFromID("1089"), unit, press);

                    string temp = ConvF24Value(pl.draft.t, out unit, out resol).ToString();
                    // The draft temperature row is added only when its converted text is neither
                    // empty nor the single dash returned for an unavailable value.
                    if (!string.IsNullOrEmpty(temp) && (temp.CompareTo("-") != 0))
                    {
                        export.AddField(LanguageManager.GetTextFromID("1306"), un_tgas, ConvF24Value(pl.draft.t, out un_tgas, out resol));
                    }                        
					// A serial number is printed only when the byte array exists and its first
					// byte is not 0xFF.
					if(pl.draft.sernum != null && pl.draft.sernum[0] != 0xFF)
					{
						export.AddField(LanguageManager.GetTextFromID("1307"), "", ChemistStruct.GetStringOld(pl.draft.sernum));
					}

					// The ion value is converted to text first to test for availability; when
					// usable it is parsed back into a float for the row, and only then is its
					// serial number considered.
					temp = ConvF24Value(pl.ion.C, out un_lamda, out resol).ToString();
					if(!string.IsNullOrEmpty(temp) && (temp.CompareTo("-") != 0))
					{
                        export.AddField(LanguageManager.GetTextFromID("1308"), un_lamda, float.Parse(temp));

                        if (pl.ion.sernum != null && pl.ion.sernum[0] != 0xFF)
                        {
                            export.AddField(LanguageManager.GetTextFromID("1309"), "", ChemistStruct.GetStringOld(pl.ion.sernum));
                        }
					}	

					byte	nero;
					// The fourth smoke column is the integer average of the readings that are not
					// 0xFF; for example 3, 0xFF and 4 give count 2, sum 7 and an average of 3.
					// When all three are 0xFF the average is 255 itself, which also keeps the
					// division from running with a zero count.
					if(pl.nero1 == 0xFF && pl.nero2 == 0xFF && pl.nero3 == 0xFF)
					{
						nero = 255;
					}
					else
					{
						int	nero_sum = 0;
						int	count = 0;
						if(pl.nero1 != 0xFF)
						{
							count++;
							nero_sum += pl.nero1;
						}
						if(pl.nero2 != 0xFF)
						{
							count++;
							nero_sum += pl.nero2;
						}
						if(pl.nero3 != 0xFF)
						{
							count++;
							nero_sum += pl.nero3;
						}
						nero = (byte)(nero_sum/count);
					}

					object[]	fum_opa = new object[4]{GetNero  (pl.nero1),
															GetNero  (pl.nero2),
                                                            GetNero  (pl.nero3),
                                                            GetNero  (nero)};
					export.AddField(LanguageManager.GetTextFromID("1094"), unit, fum_opa);

					// Ambient CO is exported as its converted string, while ambient NO below is
					// exported as the converted object.
					temp = ConvF24Value(pl.ambient_gas.CO, out un_lamda, out resol).ToString();
					export.AddField(LanguageManager.GetTextFromID("1095"), "ppm", temp);

                    object amb_NO = ConvF24Value(pl.ambient_gas.NO, out un_lamda, out resol);
                    export.AddField(LanguageManager.GetTextFromID("1096"), "ppm", amb_NO);

                    // thermal_power is stored in hundredths, for example 2450 becomes 24.50 and 5
                    // becomes 00.05 with the "00.00" format; zero or negative values, and any
                    // exception during conversion, export a dash instead.
                    try
                    {
                        double val_pot = (double)pl.thermal_power / 100f;
                        if (val_pot > 0)
                        {
                            export.AddField(LanguageManager.GetTextFromID("1431"), "KW", val_pot.ToString("00.00"));
                        }
                        else
                        {
                            export.AddField(LanguageManager.GetTextFromID("1431"), "KW", "-");
                        }
                    }
                    catch
                    {
                        export.AddField(LanguageManager.GetTextFromID("1431"), "KW", "-");
                    }
                
                    analysis.Add(export);                    
                }
            }

            return analysis;
        }

        /// <summary>
        /// Scales a float by 274 and truncates toward zero, for example 1.5 gives 411.
        /// </summary>
        private int MM(float value)
        {
            return (int)(value * 274);
        }

		/// <summary>
		/// Changes values only when the unit is exactly "%": each entry is formatted by
		/// FormatResolCxHy and parsed back to a float, in place in the caller's array. A text that
		/// fails to parse becomes 0 because TryParse sets the output to zero on failure.
		/// </summary>
		private void convertValuesForCxHy(object[] values, string mu)
		{
			if(mu.CompareTo("%") == 0)
			{
				for(int i = 0; i < values.Length; ++i)
				{
					float	v = 0.0f;
					float.TryParse(FormatResolCxHy(values[i], mu), out v);
					values[i] = v;
				}
			}
		}

        /// <summary>
        /// Makes sure calculation data exists for every selected, non-empty item before export,
        /// showing a progress dialog while reading. Returns false after closing the dialog and
        /// showing an error when the instrument is not connected or a read fails; returns true when
        /// all items were read or already cached, or when the user aborts.
        /// </summary>
        private bool GetAllAnalysisForExport()
        {
            frmWait frmWait_pc = new frmWait(this);

            frmWait_pc.AutoProgress = false;
            frmWait_pc.Message = LanguageManager.GetTextFromID("1193");
            frmWait_pc.Title = LanguageManager.GetTextFromID("1192");			
            frmWait_pc.SearchingDevice = false;

            frmWait_pc.Show();
			// The abort flag is cleared after subscribing, and the handler is expected to set it;
			// it is checked once per item at the end of the loop.
			frmWait_pc.OnAbort += new frmWait._on_abort (frm_OnAbort);

			_abort_all_analysis_read = false;

            for(int i = 0; i < listAnalisi.SelectedItems.Count; i++)
			{
				// Progress is the percentage of items already processed, for example item 3 of 12
				// gives 25.
				frmWait_pc.Progress = i * 100 / listAnalisi.SelectedItems.Count;

				// DoEvents lets the wait form repaint and process its abort button while this loop
				// runs on the UI thread.
				System.Windows.Forms.Application.DoEvents();

				ListViewItem item = listAnalisi.SelectedItems[i];
				if(item != null && item.SubItems[1].Text != "")
				{
					int n = (int)item.Tag;

					frmWait_pc.Message = LanguageManager.GetTextFromID("1193") + " " + n.ToString();
					// Items already marked in _calc_read are not read again, so only missing
					// calculations need a connection.
					if(!_chemist_data._calc_read[n])
					{
						if(!_chemist_comm.IsConnected)
						{
							frmWait_pc.Close();
							MessageBox.Show(LanguageManager.GetTextFromID("1190"), LanguageManager.GetTextFromID("1189"), MessageBoxButtons.OK, MessageBoxIcon.Error);
							return false;
						}
						if(!GetPlantCalculation(n))
						{
							frmWait_pc.Close();
							MessageBox.Show(LanguageManager.GetTextFromID("1191"), LanguageManager.GetTextFromID("1189"), MessageBoxButtons.OK, MessageBoxIcon.Error);
							return false;
						}
					}
					Application.DoEvents();
				}
				if(_abort_all_analysis_read)
				{
					// Pushing the counter to the total item count, which is never smaller than the
					// selected count, ends the loop after the current item.
					i = listAnalisi.Items.Count;
				}
			}
            frmWait_pc.Close();

            return true;
        }

		/// <summary>
		/// Writing names needs a live connection; the list's in-place editor is hidden first so a
		/// pending edit is no longer shown while the write thread starts.
		/// </summary>
		private void toolUpdateName_Click(object sender, System.EventArgs e)
		{
			if(_chemist_comm.IsConnected)
			{
				listAnalisi.HideTextBox();
				StartWriteNamesThread();
			}
			else
			{
				MessageBox.Show(LanguageManager.GetTextFromID("1000"), LanguageManager.GetTextFromID("1001"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}
		
		/// <summary>
		/// Attaches the click handler to the fuel-name inputs numbered 1 to 10, skipping any that
		/// FindTextInput does not return.
		/// </summary>
		private void AddCombustibleSelection()
		{
			for(int i=0; i<10; ++i)
			{
				TextInput	txt = FindTextInput("txtNomeComb", (i+1));
				if(txt != null)
					txt.MouseClick += new System.Windows.Forms.MouseEventHandler(txt_MouseClick);
			}
		}
		/// <summary>
		/// Remembers the fuel-name input the user last clicked in _selected_comb.
		/// </summary>
		private void txt_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			_selected_comb = (TextInput)sender;
		}

		/// <summary>
		/// Replaces both '.' and ',' with the decimal separator of the current culture, found by
		/// checking whether 0.1 formats with a comma. Grouping separators are replaced too, so in a
		/// comma culture "1.234,5" becomes "1,234,5".
		/// </summary>
		private string CheckSeparator(string value)
		{
			char	ch = ',';

			if(0.1f.ToString().IndexOf(ch) < 0) ch = '.';

			value = value.Replace('.', ch);
			value = value.Replace(',', ch);

			return value;
		}

		private void cmbModel_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			lblModello.Text = cmbModel.Text;
		}

		private void listAnalisi_SelectedIndexChanged(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// Opens the report for the first selected item only, and only when its second column is
		/// not empty, using the index in its Tag.
		/// </summary>
		private void listAnalisi_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			if(listAnalisi.SelectedItems.Count > 0 && listAnalisi.SelectedItems[0].SubItems[1].Text != "")
			{
				int n = (int)listAnalisi.SelectedItems[0].Tag;
				ShowReport(n);
			}
		}

		private void txtB_6_Load(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// Returns early when the sender has no Tag set; otherwise all four unit combos are read
		/// back into the operator configuration, not only the one that changed.
		/// </summary>
		private void cmbUnita_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(((ComboBox)sender).Tag == null) return;

			GetComboUnit(F24.F24TYPE.TYPE_CO, ref _chemist_data._ConfigOperator.unit_CO);
			GetComboUnit(F24.F24TYPE.TYPE_NO2, ref _chemist_data._ConfigOperator.unit_NO2);
			GetComboUnit(F24.F24TYPE.TYPE_SO2, ref _chemist_data._ConfigOperator.unit_SO2);
			GetComboUnit(F24.F24TYPE.TYPE_CxHy, ref _chemist_data._ConfigOperator.unit_CxHy);
		}

		private void cmbPressione_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// The selected index is stored as a byte; with no selection the index is -1, which
			// becomes 255 in the default unchecked context.
			_chemist_data._ConfigOperator.unit_P = (byte)cmbPressione.SelectedIndex;
		}

		private void cmbTemperatura_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			_chemist_data._ConfigOperator.unit_T = (byte)cmbTemperatura.SelectedIndex;
		}

		protected override bool ProcessTabKey(bool forward)
		{
			return false; // I want the TabKey press event to be passed to children controls
		}

		/// <summary>
		/// Returns true as soon as the reader subkey exists under the vendor key in HKLM\Software;
		/// no version or install path is checked, and the console line is the only output.
		/// </summary>
		private bool CheckAcrobatIsInstalled()
		{		
			RegistryKey oKey;
			RegistryKey oSubKey;
			bool foundAcrobat;

			foundAcrobat = false;
			
			// open the registry key that holds all software and version details
			oKey = Registry.LocalMachine.OpenSubKey("Software").OpenSubKey("Adobe");

			if(oKey != null)
			{
				// open the actual version sub key
				oSubKey = oKey.OpenSubKey("Acrobat Reader");
		
				if(oSubKey != null)
				{
					Console.WriteLine("The following version(s) of Acrobat Reader are installed: ");

					foundAcrobat = true;
				}				
			}
			
			return foundAcrobat;
		}

		/// <summary>
		/// The help file is looked for in a Help folder under the application's startup directory
		/// and opened with the shell's "open" verb, so the program registered for PDF files shows
		/// it. Separate messages are shown when no reader key is found and when the file is
		/// missing.
		/// </summary>
		private void LaunchHelpFile()
		{
			if(CheckAcrobatIsInstalled())
			{
				string	aDoc = Application.StartupPath + @"\Help\Help.pdf";
				if(File.Exists(aDoc))
				{
					ShellExecute(IntPtr.Zero, "open", aDoc, "", "", ShowCommands.SW_SHOWDEFAULT);
				}
				else
				{
					MessageBox.Show(LanguageManager.GetTextFromID("1173"));
				}
			}
			else
			{
				MessageBox.Show(LanguageManager.GetTextFromID("1172"));
			}
			
		}

		/// <summary>
		/// Layout is suspended while both sets of fuel inputs are created, so the group is
		/// rearranged once instead of after every added control. The group is hidden, made to fill
		/// its parent and brought to the front before the inputs are built.
		/// </summary>
		private void CreateTextInputCombustible()
		{
			groupCombustibili.SuspendLayout();

            groupCombustibili.Visible = false;
            groupCombustibili.Dock = System.Windows.Forms.DockStyle.Fill;
            groupCombustibili.BringToFront();

            // The fixed-fuel tab is built with offset 0 and flag true, the user-fuel tab with
            // offset 16 and flag false.
            CreateTextInputCombustible(tabPageFixedFuels, 0, true);
            CreateTextInputCombustible(tabPageUserFuels, 16, false);

		    // Passing false resumes layout without forcing an immediate layout pass.
		    groupCombustibili.ResumeLayout(false);
        }
	}
}
