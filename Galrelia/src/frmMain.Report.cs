/*
 * Builds the read-only report window for one stored analysis memory slot, and supplies the helpers
 * that turn raw F24-encoded readings into display strings. ShowReport first makes sure the slot's
 * calculations have been fetched and that no unsaved edits are pending. It then copies plant,
 * analysis and calculation data for the four report columns into the frmReport's UserReport and
 * shows it modally. For each gas family, GetGasAnalysis picks the matching sensor entry and
 * GetMisuraLettaGas converts its four readings through ConvF24GasValue. FormatResol and
 * FormatResolCxHy then fix the number of decimals, while ConvF24Value and ConvF24DeltaT handle
 * temperatures, pressures, currents and calculated values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;


namespace Galrelia
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Fills and shows the report for memory slot index, which is used as the second subscript
        /// of the _chemist_data arrays. The report has four columns, taken from subscripts 0 to 3
        /// of the first dimension. Any row whose sensor family is absent from BuildListGasAnalysis
        /// is never assigned, so frmReport keeps its own default for it.
        /// </summary>
        private void ShowReport(int index)
        {
            frmMain._ShowReport action;
            frmReport reportForm;
            ChemistStruct.PLANT plantCurrent;
            ChemistStruct.CALCULATION[] calcArray;
            ChemistStruct.ANALYSIS[] analysisArray;
            frmMain.GasAnalysis gasAnalysisO2;
            frmMain.GasAnalysis gasAnalysisCO;
            frmMain.GasAnalysis gasAnalysisNO;
            frmMain.GasAnalysis gasAnalysisNO2;
            frmMain.GasAnalysis gasAnalysisSO2;
            frmMain.GasAnalysis gasAnalysisTrueNOx;
            frmMain.GasAnalysis gasAnalysisCO2IR;
            frmMain.GasAnalysis gasAnalysisCxHy;
            F24.F24TYPE type;
            F24.F24STATE state;
            decimal F24Val;
            F24.F24TYPE typeTemp;
            bool dChanged;
            int resol;
            string unit;
            byte neroAvg;
            // The method touches controls and opens forms, so a call from another thread is
            // re-posted synchronously to the UI thread with the same index, and this call then
            // ends.
            if (this.InvokeRequired)
            {
                action = new _ShowReport(ShowReport);
                this.Invoke(action, new object[] { index });
                return;
            }

            // With pending edits, the analysis-read flags are reset. When the instrument is
            // connected, the slot and the _show_report_after_save flag are recorded before
            // CheckSaveData runs, and no report is built on this call. Without a connection the
            // edits stay unsaved and the report is built anyway.
            if (CheckFieldModified(this))
            {
                this._chemist_data.ResetAnalysisRead();
                if (this._chemist_comm.IsConnected)
                {
                    this._disconnecting = false;
                    this._report_index = index;
                    this._show_report_after_save = true;
                    this.CheckSaveData();
                    return;
                }
            }
            // Calculations for a slot are fetched only once. The wait form gives feedback, and the
            // analysis list is disabled so no other slot can be picked while GetPlantCalculation
            // runs.
            if (!this._chemist_data._calc_read[index])
            {
                frmWait frmWait = new frmWait(this);
                frmWait.Message = this.LanguageManager.GetTextFromID("1255");
                frmWait.HideProgress();
                frmWait.Show();
                this.listAnalisi.Enabled = false;
                // On a failed fetch, the list is re-enabled and the wait form closed before
                // returning, so the UI is not left locked. No report is shown.
                if (!this.GetPlantCalculation(index))
                {
                    MessageBox.Show(this.LanguageManager.GetTextFromID("1191"), this.LanguageManager.GetTextFromID("1189"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    this.listAnalisi.Enabled = true;
                    frmWait.Close();
                    return;
                }
                this.listAnalisi.Enabled = true;
                frmWait.Close();
            }
            plantCurrent = this._chemist_data._plant[index];
            // Each column holds the calculation and analysis records found at first-dimension
            // subscripts 0 to 3 for this slot. The CO2, lambda, efficiency and delta-T rows come
            // from calcArray.
            calcArray = new ChemistStruct.CALCULATION[] { this._chemist_data._calculation[0, index], this._chemist_data._calculation[1, index], this._chemist_data._calculation[2, index], this._chemist_data._calculation[3, index] };
            analysisArray = new ChemistStruct.ANALYSIS[] { this._chemist_data._analysis[0, index], this._chemist_data._analysis[1, index], this._chemist_data._analysis[2, index], this._chemist_data._analysis[3, index] };
            reportForm = new frmReport(this);
            UserReport report = reportForm.Report;
            // Only the first column's uni10389 value decides this flag for the whole report: it is
            // true when that value is 0.
            report.AnalisiBImSchV = (analysisArray[0].uni10389 == 0);
            report.Cliente = ChemistStruct.GetString(plantCurrent.name, this._chemist_data._ConfigOperator.language);
            report.Operatore = ChemistStruct.GetString(plantCurrent.oper, this._chemist_data._ConfigOperator.language);
            report.Modello = this.cmbModel.Text;
            report.Seriale = this.txtSeriale.Text;
            // The slot number is zero-padded to three digits, for example 7 becomes "007".
            report.Memoria = index.ToString("000");
            // A column is shown only when its analysis number is not 255. The value 255 marks an
            // empty analysis; the rest of the method still fills every column.
            report.ShowColumn = new bool[] { analysisArray[0].number != byte.MaxValue, analysisArray[1].number != byte.MaxValue, analysisArray[2].number != byte.MaxValue, analysisArray[3].number != byte.MaxValue };
            report.Data = new string[]
			{
				this.DATEtoDate(analysisArray[0].date).ToShortDateString(),
				this.DATEtoDate(analysisArray[1].date).ToShortDateString(),
				this.DATEtoDate(analysisArray[2].date).ToShortDateString(),
				this.DATEtoDate(analysisArray[3].date).ToShortDateString()
			};
            report.Ora = new string[]
			{
				this.DATEtoDate(analysisArray[0].date).ToShortTimeString(),
				this.DATEtoDate(analysisArray[1].date).ToShortTimeString(),
				this.DATEtoDate(analysisArray[2].date).ToShortTimeString(),
				this.DATEtoDate(analysisArray[3].date).ToShortTimeString()
			};
            // combType is used both as the row index into _CoefUNI10389, for the fuel name here,
            // and as num_comb for every gas conversion below.
            byte combType = plantCurrent.comb;
            string text = ChemistStruct.GetString(this._chemist_data._CoefUNI10389[(int)combType].nome, this._chemist_data._ConfigOperator.language);
            // Fixed-length names may be padded with NUL characters. These are turned into spaces,
            // which Trim then removes, so only the visible name remains.
            text = text.Replace('\0', ' ');
            report.Combustibile = text.Trim();
            // Altitude is scaled by 100 and truncated toward zero, not rounded. For example 3.456
            // gives 345.6, which prints as "345".
            report.Altitudine = ((int)(plantCurrent.altitude * 100.0)).ToString();
            report.Umidita = (plantCurrent.rh_air).ToString();
            resol = 0;
            // C# evaluates arguments left to right, so each FormatResol receives the resol that
            // its own ConvF24Value just produced. resol is overwritten for every column, and only
            // the last column's unit survives in unit.
            report.TFumi = new string[]
			{
				FormatResol(ConvF24Value(analysisArray[0].Tgas, out unit, out resol), resol),
				FormatResol(ConvF24Value(analysisArray[1].Tgas, out unit, out resol), resol),
				FormatResol(ConvF24Value(analysisArray[2].Tgas, out unit, out resol), resol),
				FormatResol(ConvF24Value(analysisArray[3].Tgas, out unit, out resol), resol)
			};
            // UMT takes the unit reported by the fourth flue-temperature column. An empty string,
            // such as from an absent or failed reading, leaves the previous UMT unchanged.
            if (unit != "")
            {
                report.UMT = unit;
            }
            report.TAria = new string[]
			{
				FormatResol(ConvF24Value(analysisArray[0].Tair, out unit, out resol), resol),
				FormatResol(ConvF24Value(analysisArray[1].Tair, out unit, out resol), resol),
				FormatResol(ConvF24Value(analysisArray[2].Tair, out unit, out resol), resol),
				FormatResol(ConvF24Value(analysisArray[3].Tair, out unit, out resol), resol)
			};
            // The boiler-temperature flag is set if any one of the four air-temperature readings
            // is encoded as a boiler probe.
            if (F24.GetF24Type(analysisArray[0].Tair) == F24.F24TYPE.TYPE_T_Boiler ||
                F24.GetF24Type(analysisArray[1].Tair) == F24.F24TYPE.TYPE_T_Boiler ||
                F24.GetF24Type(analysisArray[2].Tair) == F24.F24TYPE.TYPE_T_Boiler ||
                F24.GetF24Type(analysisArray[3].Tair) == F24.F24TYPE.TYPE_T_Boiler )
            {
                report.tBoiler = true;
            }
            else
            {
                report.tBoiler = false;
            }
            // This runs after the air temperatures, so a non-empty unit from the fourth air column
            // overrides the one taken from the flue gas.
            if (unit != "")
            {
                report.UMT = unit;
            }
            // One gas-analysis entry is looked up per family. A null result means no such sensor,
            // and that family's rows are skipped entirely.
            List<frmMain.GasAnalysis> listGasAnalysis = this.BuildListGasAnalysis(index);
            gasAnalysisO2 = this.GetGasAnalysis(F24.F24TYPE.TYPE_O2, listGasAnalysis);
            if (gasAnalysisO2 != null)
            {
                object[] values;
                // The measured values of the four columns are converted together with their
                // matching gas_ref0 values. unit and resol come from the last column that decoded
                // as MEAS_OK.
                this.GetMisuraLettaGas
                (
                    new int[] { gasAnalysisO2.gas[0], gasAnalysisO2.gas[1], gasAnalysisO2.gas[2], gasAnalysisO2.gas[3] },
                    new int[] { gasAnalysisO2.gas_ref0[0], gasAnalysisO2.gas_ref0[1], gasAnalysisO2.gas_ref0[2], gasAnalysisO2.gas_ref0[3] },
                    (int)combType,
                    out values,
                    out unit,
                    out resol
                );
                report.Gas_O2 = new string[]
				{
					FormatResol(values[0], resol),
					FormatResol(values[1], resol),
					FormatResol(values[2], resol),
					FormatResol(values[3], resol)
				};
                report.Gas_O2_Type = F24.TYPEtoString(gasAnalysisO2.TYPE, this.LanguageManager);
                report.Gas_O2_UM = unit;
            }

            gasAnalysisCO = this.GetGasAnalysis(F24.F24TYPE.TYPE_CO, listGasAnalysis);
            if (gasAnalysisCO != null)
            {
                object[] values;
                this.GetMisuraLettaGas
                (
                    new int[] { gasAnalysisCO.gas[0], gasAnalysisCO.gas[1], gasAnalysisCO.gas[2], gasAnalysisCO.gas[3] },
                    new int[] { gasAnalysisCO.gas_ref0[0], gasAnalysisCO.gas_ref0[1], gasAnalysisCO.gas_ref0[2], gasAnalysisCO.gas_ref0[3] },
                    (int)combType,
                    out values,
                    out unit,
                    out resol
                );
                report.Gas_CO = new string[]
				{
					FormatResol(values[0], resol),
					FormatResol(values[1], resol),
					FormatResol(values[2], resol),
					FormatResol(values[3], resol)
				};

                report.Gas_CO_Type = F24.TYPEtoString(gasAnalysisCO.TYPE, this.LanguageManager);
                report.Gas_CO_UM = unit;

                // When the configured CO unit does not depend on the fuel, an extra row is added.
                // It shows the O2-referenced readings (gas_refO2) and the reference O2 level,
                // which is stored in tenths, so 30 prints as "3.0".
                if (!Conversion.Unit_CO.comb_depend[this._chemist_data._ConfigOperator.unit_CO])
                {
                    report.O2refCO = (this._chemist_data._ConfigOperator.O2ref_CO / 10f).ToString("0.0");
                    this.GetMisuraLettaGas
                    (
                        new int[] { gasAnalysisCO.gas_refO2[0], gasAnalysisCO.gas_refO2[1], gasAnalysisCO.gas_refO2[2], gasAnalysisCO.gas_refO2[3] },
                        new int[] { gasAnalysisCO.gas_ref0[0], gasAnalysisCO.gas_ref0[1], gasAnalysisCO.gas_ref0[2], gasAnalysisCO.gas_ref0[3] },
                        (int)combType,
                        out values,
                        out unit,
                        out resol
                    );
                    report.Gas_CO_refO2 = new string[]
					{
						FormatResol(values[0], resol),
						FormatResol(values[1], resol),
						FormatResol(values[2], resol),
						FormatResol(values[3], resol)
					};
                }
            }

            gasAnalysisNO = this.GetGasAnalysis(F24.F24TYPE.TYPE_NO, listGasAnalysis);
            if (gasAnalysisNO != null)
            {
                object[] values;
                this.GetMisuraLettaGas
                (
                    new int[] { gasAnalysisNO.gas[0], gasAnalysisNO.gas[1], gasAnalysisNO.gas[2], gasAnalysisNO.gas[3] },
                    new int[] { gasAnalysisNO.gas_ref0[0], gasAnalysisNO.gas_ref0[1], gasAnalysisNO.gas_ref0[2], gasAnalysisNO.gas_ref0[3] },
                    (int)combType,
                    out values,
                    out unit,
                    out resol
                );
                report.Gas_NO = new string[]
				{
					FormatResol(values[0], resol),
					FormatResol(values[1], resol),
					FormatResol(values[2], resol),
					FormatResol(values[3], resol)
				};

                report.Gas_NO_Type = F24.TYPEtoString(gasAnalysisNO.TYPE, this.LanguageManager);
                report.Gas_NO_UM = unit;

                // The NO section reads the NO2 unit and NO2 reference O2 setting, so it fills
                // report.O2refNO2, the same field the NO2 and NOx sections write.
                if (!Conversion.Unit_NO.comb_depend[this._chemist_data._ConfigOperator.unit_NO2])
                {
                    report.O2refNO2 = (this._chemist_data._ConfigOperator.O2ref_NO2 / 10f).ToString("0.0");
                    this.GetMisuraLettaGas
                    (
                        new int[] { gasAnalysisNO.gas_refO2[0], gasAnalysisNO.gas_refO2[1], gasAnalysisNO.gas_refO2[2], gasAnalysisNO.gas_refO2[3] },
                        new int[] { gasAnalysisNO.gas_ref0[0], gasAnalysisNO.gas_ref0[1], gasAnalysisNO.gas_ref0[2], gasAnalysisNO.gas_ref0[3] },
                        (int)combType,
                        out values,
                        out unit,
                        out resol
                    );
                    report.Gas_NO_refO2 = new string[]
					{
						FormatResol(values[0], resol),
						FormatResol(values[1], resol),
						FormatResol(values[2], resol),
						FormatResol(values[3], resol)
					};
                }
            }

            gasAnalysisNO2 = this.GetGasAnalysis(F24.F24TYPE.TYPE_NO2, listGasAnalysis);
            if (gasAnalysisNO2 != null)
            {
                object[] values;
                this.GetMisuraLettaGas
                (
                    new int[] { gasAnalysisNO2.gas[0], gasAnalysisNO2.gas[1], gasAnalysisNO2.gas[2], gasAnalysisNO2.gas[3] },
                    new int[] { gasAnalysisNO2.gas_ref0[0], gasAnalysisNO2.gas_ref0[1], gasAnalysisNO2.gas_ref0[2], gasAnalysisNO2.gas_ref0[3] },
                    (int)combType,
                    out values,
                    out unit,
                    out resol
                );
                report.Gas_NO2 = new string[]
				{
					FormatResol(values[0], resol),
					FormatResol(values[1], resol),
					FormatResol(values[2], resol),
					FormatResol(values[3], resol)
				};

                report.Gas_NO2_Type = F24.TYPEtoString(gasAnalysisNO2.TYPE, this.LanguageManager);
                report.Gas_NO2_UM = unit;

                // If several of the NO, NO2 and NOx sections run, the last one to reach this point
                // sets the shared O2refNO2 value. All of them compute it from the same setting.
                if (!Conversion.Unit_NO2.comb_depend[this._chemist_data._ConfigOperator.unit_NO2])
                {
                    report.O2refNO2 = (this._chemist_data._ConfigOperator.O2ref_NO2 / 10f).ToString("0.0");
                    this.GetMisuraLettaGas
                    (
                          new int[] { gasAnalysisNO2.gas_refO2[0], gasAnalysisNO2.gas_refO2[1], gasAnalysisNO2.gas_refO2[2], gasAnalysisNO2.gas_refO2[3] },
                          new int[] { gasAnalysisNO2.gas_ref0[0], gasAnalysisNO2.gas_ref0[1], gasAnalysisNO2.gas_ref0[2], gasAnalysisNO2.gas_ref0[3] },
                          (int)combType,
                          out values,
                          out unit,
                          out resol
                    );
                    report.Gas_NO2_refO2 = new string[]
					{
						FormatResol(values[0], resol),
						FormatResol(values[1], resol),
						FormatResol(values[2], resol),
						FormatResol(values[3], resol)
					};
                }
            }

            gasAnalysisSO2 = this.GetGasAnalysis(F24.F24TYPE.TYPE_SO2, listGasAnalysis);
            if (gasAnalysisSO2 != null)
            {
                object[] values;
                this.GetMisuraLettaGas
                (
                    new int[] { gasAnalysisSO2.gas[0], gasAnalysisSO2.gas[1], gasAnalysisSO2.gas[2], gasAnalysisSO2.gas[3] },
                    new int[] { gasAnalysisSO2.gas_ref0[0], gasAnalysisSO2.gas_ref0[1], gasAnalysisSO2.gas_ref0[2], gasAnalysisSO2.gas_ref0[3] },
                    (int)combType,
                    out values,
                    out unit,
                    out resol
                );
                report.Gas_SO2 = new string[]
				{
					FormatResol(values[0], resol),
					FormatResol(values[1], resol),
					FormatResol(values[2], resol),
					FormatResol(values[3], resol)
				};

                report.Gas_SO2_Type = F24.TYPEtoString(gasAnalysisSO2.TYPE, this.LanguageManager);
                report.Gas_SO2_UM = unit;

                if (!Conversion.Unit_SO2.comb_depend[this._chemist_data._ConfigOperator.unit_SO2])
                {
                    report.O2refSO2 = (this._chemist_data._ConfigOperator.O2ref_SO2 / 10f).ToString("0.0");
                    this.GetMisuraLettaGas
                    (
                          new int[] { gasAnalysisSO2.gas_refO2[0], gasAnalysisSO2.gas_refO2[1], gasAnalysisSO2.gas_refO2[2], gasAnalysisSO2.gas_refO2[3] },
                          new int[] { gasAnalysisSO2.gas_ref0[0], gasAnalysisSO2.gas_ref0[1], gasAnalysisSO2.gas_ref0[2], gasAnalysisSO2.gas_ref0[3] },
                          (int)combType,
                          out values,
                          out unit,
                          out resol
                    );
                    report.Gas_SO2_refO2 = new string[]
					{
						FormatResol(values[0], resol),
						FormatResol(values[1], resol),
						FormatResol(values[2], resol),
						FormatResol(values[3], resol)
					};
                }
            }
            
            // The NOx family lookup also accepts calculated-NOx sensor types, as GetGasAnalysis
            // groups them together.
            gasAnalysisTrueNOx = this.GetGasAnalysis(F24.F24TYPE.TYPE_TrueNOx, listGasAnalysis);
            if (gasAnalysisTrueNOx != null)
            {
                report.TrueNOx = gasAnalysisTrueNOx.trueNOx;
                // The NOx factor is stored in hundredths, so for example 105 prints as "1.05".
                report.NOxPerc = String.Format("{0:0.00}", (this._chemist_data._ConfigOperator.NOx_fact) / 100f);
                object[] values;
                this.GetMisuraLettaGas
                (
                    new int[] { gasAnalysisTrueNOx.gas[0], gasAnalysisTrueNOx.gas[1], gasAnalysisTrueNOx.gas[2], gasAnalysisTrueNOx.gas[3] },
                    new int[] { gasAnalysisTrueNOx.gas_ref0[0], gasAnalysisTrueNOx.gas_ref0[1], gasAnalysisTrueNOx.gas_ref0[2], gasAnalysisTrueNOx.gas_ref0[3] },
                    (int)combType,
                    out values,
                    out unit,
                    out resol
                );
                report.Gas_NOx = new string[]
				{
					FormatResol(values[0], resol),
					FormatResol(values[1], resol),
					FormatResol(values[2], resol),
					FormatResol(values[3], resol)
				};

                // The type label here is the fixed text "NOx" rather than the localized sensor
                // type used by the other gases.
                report.Gas_NOx_Type = "NOx";
                report.Gas_NOx_UM = unit;

                if (!Conversion.Unit_NO2.comb_depend[this._chemist_data._ConfigOperator.unit_NO2])
                {
                    report.O2refNO2 = (this._chemist_data._ConfigOperator.O2ref_NO2 / 10f).ToString("0.0");
                    this.GetMisuraLettaGas
                    (
                        new int[] { gasAnalysisTrueNOx.gas_refO2[0], gasAnalysisTrueNOx.gas_refO2[1], gasAnalysisTrueNOx.gas_refO2[2], gasAnalysisTrueNOx.gas_refO2[3] },
                        new int[] { gasAnalysisTrueNOx.gas_ref0[0], gasAnalysisTrueNOx.gas_ref0[1], gasAnalysisTrueNOx.gas_ref0[2], gasAnalysisTrueNOx.gas_ref0[3] },
                        (int)combType,
                        out values,
                        out unit,
                        out resol
                    );
                    report.Gas_NOx_refO2 = new string[]
					{
						FormatResol(values[0], resol),
						FormatResol(values[1], resol),
						FormatResol(values[2], resol),
						FormatResol(values[3], resol)
					};
                }
            }



            // Only the fourth column's CO2 state is checked. If it is MEAS_OK, all four columns
            // are printed, and each may still show its own state text; otherwise every column
            // shows "-----". The other outputs of this decode are not used.
            F24.F24ToDecimal(calcArray[3].gasCO2, out F24Val, out state, out type, out dChanged, out resol);
            if (state == F24.F24STATE.MEAS_OK)
            {
                // These values are not passed through FormatResol, so they print with however many
                // decimals the decoded decimal carries.
                report.CO2 = new string[]
				{
					ConvF24Value(calcArray[0].gasCO2, out unit, out resol).ToString(),
					ConvF24Value(calcArray[1].gasCO2, out unit, out resol).ToString(),
					ConvF24Value(calcArray[2].gasCO2, out unit, out resol).ToString(),
					ConvF24Value(calcArray[3].gasCO2, out unit, out resol).ToString()
				};
            }
            else
            {
                report.CO2 = new string[] { "-----", "-----", "-----", "-----" };
            }
            gasAnalysisCO2IR = this.GetGasAnalysis(F24.F24TYPE.TYPE_CO2IR, listGasAnalysis);
            if (gasAnalysisCO2IR != null)
            {
                object[] values;
                this.GetMisuraLettaGas
                (
                    new int[] { gasAnalysisCO2IR.gas[0], gasAnalysisCO2IR.gas[1], gasAnalysisCO2IR.gas[2], gasAnalysisCO2IR.gas[3] },
                    new int[] { gasAnalysisCO2IR.gas_ref0[0], gasAnalysisCO2IR.gas_ref0[1], gasAnalysisCO2IR.gas_ref0[2], gasAnalysisCO2IR.gas_ref0[3] },
                    (int)combType,
                    out values,
                    out unit,
                    out resol
                );
                report.Gas_CO2IR = new string[]
				{
					FormatResol(values[0], resol),
					FormatResol(values[1], resol),
					FormatResol(values[2], resol),
					FormatResol(values[3], resol)
				};

                report.Gas_CO2IR_Type = F24.TYPEtoString(gasAnalysisCO2IR.TYPE, this.LanguageManager);
                // The unit is fixed to "%" here, whatever unit ConvF24GasValue reported.
                report.Gas_CO2IR_UM = "%";

                report.O2refCO2IR = (this._chemist_data._ConfigOperator.O2ref_CxHy / 10f).ToString("0.0");
                this.GetMisuraLettaGas
                (
                    new int[] { gasAnalysisCO2IR.gas_refO2[0], gasAnalysisCO2IR.gas_refO2[1], gasAnalysisCO2IR.gas_refO2[2], gasAnalysisCO2IR.gas_refO2[3] },
                    new int[] { gasAnalysisCO2IR.gas_ref0[0], gasAnalysisCO2IR.gas_ref0[1], gasAnalysisCO2IR.gas_ref0[2], gasAnalysisCO2IR.gas_ref0[3] },
                    (int)combType,
                    out values,
                    out unit,
                    out resol
                );
                report.Gas_CO2IR_refO2 = new string[]
				{
					FormatResol(values[0], resol).ToString(),
					FormatResol(values[1], resol).ToString(),
					FormatResol(values[2], resol).ToString(),
					FormatResol(values[3], resol).ToString()
				};
            }
            
            gasAnalysisCxHy = this.GetGasAnalysis(F24.F24TYPE.TYPE_CxHy, listGasAnalysis);
            if (gasAnalysisCxHy != null)
            {
                object[] values;
                this.GetMisuraLettaGas
                (
                    new int[] { gasAnalysisCxHy.gas[0], gasAnalysisCxHy.gas[1], gasAnalysisCxHy.gas[2], gasAnalysisCxHy.gas[3] },
                    new int[] { gasAnalysisCxHy.gas_ref0[0], gasAnalysisCxHy.gas_ref0[1], gasAnalysisCxHy.gas_ref0[2], gasAnalysisCxHy.gas_ref0[3] },
                    (int)combType,
                    out values,
                    out unit,
                    out resol
                );
                // CxHy values use FormatResolCxHy instead of FormatResol. It needs the unit
                // string, because a "%" unit triggers a rescale of the integer reading.
                report.Gas_CxHy = new string[]
				{
					FormatResolCxHy(values[0], unit),
					FormatResolCxHy(values[1], unit),
					FormatResolCxHy(values[2], unit),
					FormatResolCxHy(values[3], unit)
				};

                report.Gas_CxHy_Type = F24.TYPEtoString(gasAnalysisCxHy.TYPE, this.LanguageManager);
                report.Gas_CxHy_UM = unit;

                report.O2refCxHy = (this._chemist_data._ConfigOperator.O2ref_CxHy / 10f).ToString("0.0");
                this.GetMisuraLettaGas
                (
                    new int[] { gasAnalysisCxHy.gas_refO2[0], gasAnalysisCxHy.gas_refO2[1], gasAnalysisCxHy.gas_refO2[2], gasAnalysisCxHy.gas_refO2[3] },
                    new int[] { gasAnalysisCxHy.gas_ref0[0], gasAnalysisCxHy.gas_ref0[1], gasAnalysisCxHy.gas_ref0[2], gasAnalysisCxHy.gas_ref0[3] },
                    (int)combType,
                    out values,
                    out unit,
                    out resol
                );
                report.Gas_CxHy_refO2 = new string[]
				{
					FormatResolCxHy(values[0], unit),
					FormatResolCxHy(values[1], unit),
					FormatResolCxHy(values[2], unit),
					FormatResolCxHy(values[3], unit)
				};
            }
            // Lambda, heat loss, the efficiencies and delta-T are printed with plain ToString,
            // without FormatResol. State and absent readings come through as the text that
            // ConvF24Value or ConvF24DeltaT returned.
            report.Lambda = new string[]
            {
                ConvF24Value(calcArray[0].lambda, out unit, out resol).ToString(),
                ConvF24Value(calcArray[1].lambda, out unit, out resol).ToString(),
                ConvF24Value(calcArray[2].lambda, out unit, out resol).ToString(),
                ConvF24Value(calcArray[3].lambda, out unit, out resol).ToString()
            };
            report.PCSQt = new string[]
            {
                ConvF24Value(calcArray[0].Qs, out unit, out resol).ToString(),
                ConvF24Value(calcArray[1].Qs, out unit, out resol).ToString(),
                ConvF24Value(calcArray[2].Qs, out unit, out resol).ToString(),
                ConvF24Value(calcArray[3].Qs, out unit, out resol).ToString()
            };
            report.RendEs = new string[]
            {
                ConvF24Value(calcArray[0].Es, out unit, out resol).ToString(),
                ConvF24Value(calcArray[1].Es, out unit, out resol).ToString(),
                ConvF24Value(calcArray[2].Es, out unit, out resol).ToString(),
                ConvF24Value(calcArray[3].Es, out unit, out resol).ToString()
            };
            report.RendEc = new string[]
            {
                ConvF24Value(calcArray[0].Ec, out unit, out resol).ToString(),
                ConvF24Value(calcArray[1].Ec, out unit, out resol).ToString(),
                ConvF24Value(calcArray[2].Ec, out unit, out resol).ToString(),
                ConvF24Value(calcArray[3].Ec, out unit, out resol).ToString()
            };
            report.RendEt = new string[]
            {
                ConvF24Value(calcArray[0].Et, out unit, out resol).ToString(),
                ConvF24Value(calcArray[1].Et, out unit, out resol).ToString(),
                ConvF24Value(calcArray[2].Et, out unit, out resol).ToString(),
                ConvF24Value(calcArray[3].Et, out unit, out resol).ToString()
            };
            report.DT = new string[]
            {
                ConvF24DeltaT(calcArray[0].dT, out unit, out resol).ToString(),
                ConvF24DeltaT(calcArray[1].dT, out unit, out resol).ToString(),
                ConvF24DeltaT(calcArray[2].dT, out unit, out resol).ToString(),
                ConvF24DeltaT(calcArray[3].dT, out unit, out resol).ToString()
            };
            // The draft pressure's encoded type decides the external-draft flag: only TYPE_P_LOW
            // sets it.
            typeTemp = F24.GetF24Type(plantCurrent.draft.P);
            string unitTemp = "";
            if (typeTemp==F24.F24TYPE.TYPE_P_LOW)
                report.tiraggio_esterno = true;
            else
                report.tiraggio_esterno = false;
            // report.UMP and report.UMC are passed as out arguments, which C# only allows for
            // fields, so the conversion writes the unit straight into the report.
            report.tiraggio = ConvF24Value(plantCurrent.draft.P, out report.UMP, out resol).ToString();
            report.tiraggio_temp = ConvF24Value(plantCurrent.draft.t, out unitTemp, out resol).ToString();
            // A serial number is copied only when the array exists and its first byte is not 255,
            // which marks an unset serial.
            if(plantCurrent.draft.sernum!=null && plantCurrent.draft.sernum[0]!=255)
            {
                report.tiraggio_sn = ChemistStruct.GetStringOld(plantCurrent.draft.sernum);
            }
            report.ion = ConvF24Value(plantCurrent.ion.C, out report.UMC, out resol).ToString();
            if (plantCurrent.ion.sernum != null && plantCurrent.ion.sernum[0] != 255)
            {
                report.ion_sn = ChemistStruct.GetStringOld(plantCurrent.ion.sernum);
            }
            // The soot average uses only the readings that are not 255. 255 means "not taken", so
            // the average stays 255 when all three are missing.
            neroAvg = 0;
            if (plantCurrent.nero1 == 255 && plantCurrent.nero2 == 255 && plantCurrent.nero3 == 255)
            {
                neroAvg = 255;
            }
            else
            {
                // In this branch at least one reading is not 255, so n is at least 1. Integer
                // division truncates: readings 2, 255 and 3 give a sum of 5, n of 2, and an
                // average of 2.
                int neroSum = 0;
                int n=0;
                    if (plantCurrent.nero1 != 255)
                    {
                        n++;
                        neroSum+= plantCurrent.nero1;
                    }
                    if (plantCurrent.nero2 != 255)
                    {
                        n++;
                        neroSum += plantCurrent.nero2;
                    }
                    if (plantCurrent.nero3 != 255)
                    {
                        n++;
                        neroSum += plantCurrent.nero3;
                    }
                    neroAvg = (byte)(neroSum/n);
            }
            // GetNero turns every 255 into "-", including the average when no reading was taken.
            report.Nerofumo = new string[]
            {
                GetNero(plantCurrent.nero1).ToString(),
                GetNero(plantCurrent.nero2).ToString(),
                GetNero(plantCurrent.nero3).ToString(),
                GetNero(neroAvg).ToString()
            };
            report.COAmb = ConvF24Value(plantCurrent.ambient_gas.CO, out unit, out resol).ToString();
            report.NOAmb = ConvF24Value(plantCurrent.ambient_gas.NO, out unit, out resol).ToString();
            // Thermal power is stored in hundredths and printed with at least two integer digits,
            // for example 1234 gives "12.34" and 500 gives "05.00".
            report.thermalPower = (plantCurrent.thermal_power / 100.0).ToString("00.00");
            // The report is modal, so this method blocks until the user closes it, and the form is
            // disposed right after.
            reportForm.ShowDialog();
            reportForm.Dispose();

        }//END METHOD ShowReport

        /// <summary>
        /// Applies a decoded resolution, where a negative resolution gives the number of decimals.
        /// For example -2 builds the format "0.00", so 21.5m prints as "21.50". A zero or positive
        /// resolution, or a value that is not decimal, float or double (such as a state string), is
        /// printed with plain ToString.
        /// </summary>
        private string FormatResol(object value, int resolution)
        {
            int decimals_number = -resolution;
            if (decimals_number <= 0)
            {
                return value.ToString();
            }

            string res_str = "0.";
            for(int i=0;i<decimals_number;i++)
            {
                res_str += "0";
            }

            if (value is decimal)
            {
                return ((decimal)value).ToString(res_str);
            }
            else if (value is float)
            {
                return ((float)value).ToString(res_str);
            }
            else if (value is double)
            {
                return ((double)value).ToString(res_str);
            }
            else
            {
                return value.ToString();
            }
        }
        /// <summary>
        /// Formats a CxHy reading that is expected to be a whole number. Anything that does not
        /// parse as an int, including decimals with a fractional part and state texts such as "-",
        /// becomes "-----". Other units print the integer unchanged.
        /// </summary>
        private string FormatResolCxHy(object value, string mu)
        {
            string result = value.ToString();
            int cxhy = 0;
            float cxhy_percent = 0.0f;

            try
            {
                cxhy = int.Parse(value.ToString());

                result = cxhy.ToString();
                // For a "%" unit the integer is divided by 10000, then truncated, not rounded, to
                // two decimals. For example 12345 gives 1.2345, then 123.45, truncated to 123 and
                // divided by 100, printing "1.23". 5000 prints "0.5" because "#0.0#" drops a
                // trailing zero.
                if (mu.CompareTo("%") == 0)
                {
                    cxhy_percent = cxhy;
                    cxhy_percent /= 10000.0f;
                    result = (Math.Truncate((100.0f * cxhy_percent)) / 100).ToString("#0.0#");
                }
            }
            catch 
            {
                result = "-----";
            }
            return result;
            
        }

        /// <summary>
        /// Returns the first list entry whose sensor type belongs to the requested family, or null.
        /// The request must be the family's base type (TYPE_O2, TYPE_CO, TYPE_NO, TYPE_NO2,
        /// TYPE_SO2, TYPE_TrueNOx, TYPE_CxHy or TYPE_CO2IR). Asking for a variant such as
        /// TYPE_CO_LOW never matches, because each case compares only against the base type.
        /// </summary>
        private frmMain.GasAnalysis GetGasAnalysis(F24.F24TYPE type, List<frmMain.GasAnalysis> list)
        {
            foreach (frmMain.GasAnalysis current in list)
            {
                F24.F24TYPE currentType = current.TYPE;
                switch (currentType)
                {
                    case F24.F24TYPE.TYPE_O2:
                        {
                            if (type == F24.F24TYPE.TYPE_O2)
                            {
                                return current;
                            }
                            continue;
                        }
                    case F24.F24TYPE.TYPE_CO:
                    case F24.F24TYPE.TYPE_CO_DIL:
                    case F24.F24TYPE.TYPE_CO_LOW:
                    case F24.F24TYPE.TYPE_CO_LOW_DIL:
                    case F24.F24TYPE.TYPE_CO_20000:
                    case F24.F24TYPE.TYPE_CO_20000_DIL:
                    case F24.F24TYPE.TYPE_CO_100000:
                        {
                            if (type == F24.F24TYPE.TYPE_CO)
                            {
                                return current;
                            }
                            continue;
                        }
                    case F24.F24TYPE.TYPE_NO:
                    case F24.F24TYPE.TYPE_NO_LOW:
                        {
                            if (type == F24.F24TYPE.TYPE_NO)
                            {
                                return current;
                            }
                            continue;
                        }
                    case F24.F24TYPE.TYPE_NO2:
                    case F24.F24TYPE.TYPE_NO2_LOW:
                        {
                            if (type == F24.F24TYPE.TYPE_NO2)
                            {
                                return current;
                            }
                            continue;
                        }
                    case F24.F24TYPE.TYPE_SO2:
                    case F24.F24TYPE.TYPE_SO2_LOW:
                        {
                            if (type == F24.F24TYPE.TYPE_SO2)
                            {
                                return current;
                            }
                            continue;
                        }

                    // Calculated NOx and true NOx entries, in both ranges, all answer a
                    // TYPE_TrueNOx request. The first one in list order wins.
                    case F24.F24TYPE.TYPE_CalcNOx:
                    case F24.F24TYPE.TYPE_CalcNOx_LOW:
                    case F24.F24TYPE.TYPE_TrueNOx:
                    case F24.F24TYPE.TYPE_TrueNOx_LOW:
                        {
                            if (type == F24.F24TYPE.TYPE_TrueNOx)
                            {
                                return current;
                            }
                            continue;
                        }
                            
                    case F24.F24TYPE.TYPE_CxHy:
                        {
                            if (type == F24.F24TYPE.TYPE_CxHy)
                            {
                                return current;
                            }
                            // Here break leaves only the switch, so the foreach moves to the next
                            // entry just as continue does in the other cases.
                            break;
                        }
                    case F24.F24TYPE.TYPE_CO2IR:
                        {
                            if (type == F24.F24TYPE.TYPE_CO2IR)
                            {
                                return current;
                            }
                            break;
                        }
                    default:
                        {
                            continue;
                        }
                }
            }
            return null;
        }

        /// <summary>
        /// Maps a soot reading for display: 255 means no reading and becomes "-", and any other
        /// value is returned as a boxed int.
        /// </summary>
        private object GetNero(byte nero)
        {
            if (nero == 255)
            {
                return "-";
            }
            return (int)nero;
        }

        /// <summary>
        /// Converts the four column readings of one gas into display values. value always gets four
        /// entries, each either a converted number or the localized state text of a reading that is
        /// not MEAS_OK. When no column is MEAS_OK, sUM stays empty and resol stays 0.
        /// </summary>
        private void GetMisuraLettaGas(int[] gas, int[] gas_ref0, int num_comb, out object[] value, out string sUM, out int resol)
        {
            resol = 0;
            value = new object[4];
            sUM = "";
            for (int i = 0; i < 4; i++)
            {
                decimal Value;
                F24.F24STATE sEffSPI;
                F24.F24TYPE eSPI;
                bool changedF24;
                int raw_resol;

                // The raw decode only gives the state; resol comes from the conversion.
                F24.F24ToDecimal(gas[i], out Value, out sEffSPI, out eSPI, out changedF24, out raw_resol);
                if (sEffSPI == F24.F24STATE.MEAS_OK)
                {
                    value[i] = this.ConvF24GasValue(gas[i], gas_ref0[i], num_comb, out sUM, out resol);
                }
                else
                {
                    value[i] = F24.STATEtoString(sEffSPI, this.LanguageManager);
                }
            }
        }

        /// <summary>
        /// Decodes one gas reading and converts it into the configured unit for its sensor type,
        /// using the fuel's coefficient and the gas_ref0 reading. It returns a decimal on success,
        /// state text when the reading is not MEAS_OK, and "-----" with resol 0 if any step throws.
        /// </summary>
        private object ConvF24GasValue(int gas, int gas_ref0, int num_comb, out string sUM, out int resol)
        {
            sUM = "";
            try
            {
                int unit_index = 0;
                resol = 0;
                decimal unit;
                decimal unit_ref0;
                F24.F24TYPE type;
                
                F24.F24STATE state;

                bool dChanged;

                F24.F24ToDecimal(gas_ref0, out unit_ref0, out state, out type, out dChanged, out resol);
                // The reference value is decoded first, so state, type and resol are overwritten
                // by the measured value's decode. Only the measured reading's state is checked
                // below.
                F24.F24ToDecimal(gas, out unit, out state, out type, out dChanged, out resol);

                if (state == F24.F24STATE.MEAS_OK)
                {
                    decimal result = unit;
                    switch (type)
                    {
                        // O2 is returned as decoded, with the decoder's resolution and the first
                        // O2 concentration unit.
                        case F24.F24TYPE.TYPE_O2:
                            sUM = this.CONCENTRAZIONE_O2[0];
                            break;

                        case F24.F24TYPE.TYPE_CO:
                        case F24.F24TYPE.TYPE_CO_DIL:
                        case F24.F24TYPE.TYPE_CO_LOW:
                        case F24.F24TYPE.TYPE_CO_LOW_DIL:
                        case F24.F24TYPE.TYPE_CO_20000:
                        case F24.F24TYPE.TYPE_CO_20000_DIL:
                        case F24.F24TYPE.TYPE_CO_100000:
                            // NO, NO2 and all NOx variants share the unit_NO2 unit setting. NOx
                            // also uses the fuel's NO2_conv coefficient.
                            unit_index = this._chemist_data._ConfigOperator.unit_CO;
                            int CO_conv = this._chemist_data._CoefUNI10389[num_comb].CO_conv;
                            result = Conversion.CfgUnitConv_CO(unit, unit_ref0, CO_conv, unit_index, type, out resol);
                            sUM = this.CONCENTRAZIONE[unit_index];
                            break;

                        case F24.F24TYPE.TYPE_NO:
                        case F24.F24TYPE.TYPE_NO_LOW:
                            unit_index = this._chemist_data._ConfigOperator.unit_NO2;
                            int NO_conv = this._chemist_data._CoefUNI10389[num_comb].NO_conv;
                            result = Conversion.CfgUnitConv_NO(unit, unit_ref0, NO_conv, unit_index, type, out resol);
                            sUM = this.CONCENTRAZIONE[unit_index];
                            break;

                        case F24.F24TYPE.TYPE_NO2:
                        case F24.F24TYPE.TYPE_NO2_LOW:
                            unit_index = this._chemist_data._ConfigOperator.unit_NO2;
                            int NO2_conv = this._chemist_data._CoefUNI10389[num_comb].NO2_conv;
                            result = Conversion.CfgUnitConv_NO2(unit, unit_ref0, NO2_conv, unit_index, type, out resol);
                            sUM = this.CONCENTRAZIONE[unit_index];
                            break;

                        case F24.F24TYPE.TYPE_SO2:
                        case F24.F24TYPE.TYPE_SO2_LOW:
                            unit_index = this._chemist_data._ConfigOperator.unit_SO2;
                            int SO2_conv = this._chemist_data._CoefUNI10389[num_comb].SO2_conv;
                            result = Conversion.CfgUnitConv_SO2(unit, unit_ref0, SO2_conv, unit_index, type, out resol);
                            sUM = this.CONCENTRAZIONE[unit_index];
                            break;

                       
                        case F24.F24TYPE.TYPE_CalcNOx:
                        case F24.F24TYPE.TYPE_CalcNOx_LOW:
                        case F24.F24TYPE.TYPE_TrueNOx:
                        case F24.F24TYPE.TYPE_TrueNOx_LOW:
                            unit_index = this._chemist_data._ConfigOperator.unit_NO2;
                            int NOx_conv = this._chemist_data._CoefUNI10389[num_comb].NO2_conv;
                            result = Conversion.CfgUnitConv_NOx(unit, unit_ref0, NOx_conv, unit_index, type, out resol);
                            sUM = this.CONCENTRAZIONE[unit_index];
                            break;

                        // CxHy is not converted. Only its unit label follows unit_CxHy, and
                        // FormatResolCxHy interprets the raw value later.
                        case F24.F24TYPE.TYPE_CxHy:
                            unit_index = this._chemist_data._ConfigOperator.unit_CxHy;
                            sUM = this.CONCENTRAZIONE[unit_index];
                            break;
                        // Any other type returns the decoded value with an empty unit.
                        default:
                            break;
                    }
                    return result;
                }
                else
                {
                    return F24.STATEtoString(state, this.LanguageManager);
                }
            }
            catch (Exception)
            {
                resol = 0;
                return "-----";
            }
        }

        /// <summary>
        /// Decodes one F24 value and converts temperatures and pressures to the configured units.
        /// It returns "-" for MEAS_ABSENT, localized state text for other non-OK states, and
        /// "-----" with resol 0 on an exception. Types not listed below return the decoded value
        /// unchanged with an empty unit.
        /// </summary>
        private object ConvF24Value(int F24Val, out string sUM, out int resol)
        {
           sUM = "";
            try
            {
                int unit_index = 0;
                decimal unit;
                F24.F24STATE sEffSPI;
                F24.F24TYPE eSPI;
                bool dChanged;
                
                F24.F24ToDecimal(F24Val, out unit, out sEffSPI, out eSPI, out dChanged, out resol);

                switch (sEffSPI)
                {
                    case F24.F24STATE.MEAS_OK:
                        {
                            decimal result = unit;
                            switch (eSPI)
                            {
                                case F24.F24TYPE.TYPE_O2:
                                    sUM = this.CONCENTRAZIONE_O2[0];
                                    break;
                                case F24.F24TYPE.TYPE_T_RTD:
                                case F24.F24TYPE.TYPE_T_TcK:
                                case F24.F24TYPE.TYPE_T_Boiler:
                                    unit_index = this._chemist_data._ConfigOperator.unit_T;
                                    // The conversion replaces resol with the resolution of the
                                    // target unit, so callers format with the converted value's
                                    // decimals.
                                    result = Conversion.CfgUnitConv_Temp(unit, (byte)unit_index, eSPI, out resol);
                                    sUM = this.TEMPERATURA[unit_index];
                                    break; 

                                case F24.F24TYPE.TYPE_P_DIFF:
                                case F24.F24TYPE.TYPE_P_LOW:
                                    unit_index = this._chemist_data._ConfigOperator.unit_P;
                                    result = Conversion.CfgUnitConv_Press(unit, (byte)unit_index, eSPI, out resol);
                                    sUM = this.PRESSIONE[unit_index];
                                    break;

                                // unit_index is still 0 at this point, so the current unit is always the
                                // first entry of CORRENTE.
                                case F24.F24TYPE.TYPE_Iion:
                                    sUM = this.CORRENTE[unit_index];
                                    break;
                            }
                            return result;
                        }
                    case F24.F24STATE.MEAS_ABSENT:
                        return "-";

                    default:
                        return F24.STATEtoString(sEffSPI, this.LanguageManager);
                }


            }
            catch (Exception)
            {
                resol = 0;
                return "-----";
            }
        }

        /// <summary>
        /// Decodes a temperature difference and converts it with the delta-temperature routine into
        /// the configured temperature unit. TYPE_T_TcK is passed as the type whatever type was
        /// decoded. Absent, non-OK and failing values are handled as in ConvF24Value.
        /// </summary>
        private object ConvF24DeltaT(int F24Val, out string sUM, out int resol)
        {
            sUM = "";
            try
            {
                int unit_index = 0;
                decimal unit;
                F24.F24STATE sEffSPI;
                F24.F24TYPE eSPI;
                bool dChanged;
                
                F24.F24ToDecimal(F24Val, out unit, out sEffSPI, out eSPI, out dChanged, out resol);

                switch (sEffSPI)
                {
                    case F24.F24STATE.MEAS_OK:
                        unit_index = this._chemist_data._ConfigOperator.unit_T;
                        decimal result = Conversion.CfgUnitConv_DeltaTemp(unit, (byte)unit_index, F24.F24TYPE.TYPE_T_TcK, out resol);
                        sUM = this.TEMPERATURA[unit_index];
                        return result;

                    case F24.F24STATE.MEAS_ABSENT:
                        return "-";

                    default:
                        return F24.STATEtoString(sEffSPI, this.LanguageManager);
                }


            }
            catch (Exception)
            {
                resol = 0;
                return "-----";
            }
        }

    }
}
