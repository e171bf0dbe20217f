/*
 * Loads the fuel table, general settings and alarm settings into the form's controls from two data
 * images, _chemist_data and _file_data, and downloads stored analyses on a background thread.
 * Numeric fuel coefficients are packed F24 values: F24CombToString turns them into text with the
 * stored number of decimals, and DecimalToF24 packs edited values back. Each fuel row's controls
 * are found by a name prefix plus a 1-based row number, searched on the fixed-fuel and user-fuel
 * tab pages. The getter and checker helpers read those controls back and report whether the
 * content is usable. CheckCtrlSecurity decides, from a four-character Tag and _security_level,
 * whether a control is filled. The analysis download disables its own menu item and button through
 * Invoke-safe helpers, walks up to 301 analysis slots, and then refreshes the analysis list.
 */
using System;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;

using Rebex.Net;

namespace Galrelia
{
    public partial class frmMain : Form
    {

        #region * Gestione Combustibile

        /// <summary>
        /// Fills all 32 fuel rows from _chemist_data, mapping table slot i to controls numbered
        /// i+1, so slot 0 fills txtNomeComb1, txtCO2max1 and so on. Most lookups are used without a
        /// null check, so every row from 1 to 32 must have these controls on one of the two tab
        /// pages. Only txtRho and txtPhaseUser are optional.
        /// </summary>
        private void LoadDataFieldsCombustibili()
        {
            // The gas-dry visibility flag is computed once and applied after the loop, to the
            // whole txtVGasDry column and both of its labels.
            bool show = ShowGasDry(_chemist_data);

            for (int i = 0; i < 32; i++)
            {
                // A slot counts as populated only when its pattern byte is 0xa2 and its number is
                // not 0xff. Any other slot has every field blanked, so stale text from an earlier
                // load never remains.
                if (_chemist_data._CoefUNI10389[i].pattern == 0xa2 && _chemist_data._CoefUNI10389[i].number != 0xff)
                {
                    // The fuel name is decoded from the raw name field using the operator's
                    // configured language.
                    FindTextInput("txtNomeComb", i + 1).Text = ChemistStruct.GetString(_chemist_data._CoefUNI10389[i].nome, _chemist_data._ConfigOperator.language);
                    FindTextInput("txtCO2max", i + 1).Text = F24CombToString(_chemist_data._CoefUNI10389[i].CO2t);
                    FindTextInput("txtA1_", i + 1).Text = F24CombToString(_chemist_data._CoefUNI10389[i].A1);
                    FindTextInput("txtA2_", i + 1).Text = F24CombToString(_chemist_data._CoefUNI10389[i].A2);
                    FindTextInput("txtB_", i + 1).Text = F24CombToString(_chemist_data._CoefUNI10389[i].B);
                    FindTextInput("txtCOconv", i + 1).Text = F24CombToString(_chemist_data._CoefUNI10389[i].CO_conv);
                    FindTextInput("txtNOconv", i + 1).Text = F24CombToString(_chemist_data._CoefUNI10389[i].NO_conv);
                    FindTextInput("txtNOxconv", i + 1).Text = F24CombToString(_chemist_data._CoefUNI10389[i].NO2_conv);
                    FindTextInput("txtSOxconv", i + 1).Text = F24CombToString(_chemist_data._CoefUNI10389[i].SO2_conv);
                    FindTextInput("txtPCI", i + 1).Text = F24CombToString(_chemist_data._CoefUNI10389[i].LHV);
                    FindTextInput("txtPCS", i + 1).Text = F24CombToString(_chemist_data._CoefUNI10389[i].HHV);
                    FindTextInput("txtmH2O", i + 1).Text = F24CombToString(_chemist_data._CoefUNI10389[i].m_H2O);
                    FindTextInput("txtmAria", i + 1).Text = F24CombToString(_chemist_data._CoefUNI10389[i].m_aria);
                    FindTextInput("txtVGasDry", i + 1).Text = F24CombToString(_chemist_data._CoefUNI10389[i].Vgas_dry);
                    // Not every row has a density box, so the lookup may return null and is
                    // checked first.
                    TextInput rho = FindTextInput("txtRho", i + 1);
                    if (rho != null) rho.Text = F24CombToString(_chemist_data._CoefUNI10389[i].rho);
                    UserCombo phase = FindUserCombo("txtPhaseUser", i + 1);
                    // Only phase values 0, 1 and 2 are applied. Any other value leaves the combo's
                    // previous selection in place rather than clearing it.
                    if (phase != null && _chemist_data._CoefUNI10389[i].phase >= 0 && _chemist_data._CoefUNI10389[i].phase < 3)
                    {
                        phase.SelectedIndex = (int)_chemist_data._CoefUNI10389[i].phase;
                    }
                }
                else
                {
                    FindTextInput("txtNomeComb", i + 1).Text = string.Empty;
                    FindTextInput("txtCO2max", i + 1).Text = string.Empty;
                    FindTextInput("txtA1_", i + 1).Text = string.Empty;
                    FindTextInput("txtA2_", i + 1).Text = string.Empty;
                    FindTextInput("txtB_", i + 1).Text = string.Empty;
                    FindTextInput("txtCOconv", i + 1).Text = string.Empty;
                    FindTextInput("txtNOconv", i + 1).Text = string.Empty;
                    FindTextInput("txtNOxconv", i + 1).Text = string.Empty;
                    FindTextInput("txtSOxconv", i + 1).Text = string.Empty;
                    FindTextInput("txtPCI", i + 1).Text = string.Empty;
                    FindTextInput("txtPCS", i + 1).Text = string.Empty;
                    FindTextInput("txtmH2O", i + 1).Text = string.Empty;
                    FindTextInput("txtmAria", i + 1).Text = string.Empty;
                    FindTextInput("txtVGasDry", i + 1).Text = string.Empty;
                    TextInput rho = FindTextInput("txtRho", i + 1);
                    if (rho != null) rho.Text = string.Empty;
                    UserCombo phase = FindUserCombo("txtPhaseUser", i + 1);
                    // SelectedIndex -1 removes any selection from the phase combo for an unused
                    // slot.
                    if (phase != null) phase.SelectedIndex = -1;
                }
            }
            // This runs for every row, populated or not, so the column's visibility follows only
            // ShowGasDry.
            for (int i = 0; i < 32; i++)
            {
                FindTextInput("txtVGasDry", i + 1).Visible = show;
            }
            lblVGD2.Visible = show;
            lblVGD.Visible = show;

        }

        /// <summary>
        /// Decodes a packed F24 value and formats it with as many decimals as its precision asks
        /// for. A negative prec gives that many zeros: prec -2 builds "{0:0.00}", so 12.5 becomes
        /// "12.50". When prec is zero or positive, the format is "{0:0.}", which has no digits
        /// after the point and shows a whole number. When F24ToDecimal reports failure, the result
        /// is an empty string, so the field appears blank.
        /// </summary>
        private string F24CombToString(int f24val)
        {
            decimal index;
            F24.F24STATE state;
            F24.F24TYPE type;
            bool sign;
            int prec;

            if (F24.F24ToDecimal(f24val, out index, out state, out type, out sign, out prec))
            {
                string sprec = "";
                for (int i = 0; i < -prec; i++)
                    sprec += '0';

                return string.Format("{0:0." + sprec + "}", index);
            }
            return "";
        }

        /// <summary>
        /// Packs a decimal into F24 with the given resolution and state MEAS_OK when valid is true.
        /// Otherwise it packs zero with state MEAS_ABSENT, so an empty or unparseable field is
        /// stored as an absent value, not as a measured zero. The valid flag has the same shape as
        /// the one returned by GetTextInputValue.
        /// </summary>
        private int DecimalToF24(decimal val, bool valid, int res)
        {
            int f24 = 0;
            if (valid)
            {
                f24 = F24.DoubleToF24((double)val, F24.F24STATE.MEAS_OK, F24.F24TYPE.TYPE_DUMMY, res);
            }
            else
            {
                f24 = F24.DoubleToF24(0, F24.F24STATE.MEAS_ABSENT, F24.F24TYPE.TYPE_DUMMY, 0);
            }
            return f24;
        }

        /// <summary>
        /// Selects the active fuel in cmbCombustibileAttivo from a fuel-table index. Combo
        /// positions differ from table indices because _combustibili holds only named fuels. For
        /// example, if slots 0 and 2 are named and slot 1 is empty, table index 2 is combo position
        /// 1. When no entry matches, the first item is selected, if there is one.
        /// </summary>
        private void SetCombustibileAttivo(int index)
        {
            for (int i = 0; i < _combustibili.Count; i++)
            {
                if (_combustibili[i].Index == index)
                {
                    // This guards against the combo holding fewer items than _combustibili, in
                    // which case nothing changes.
                    if (cmbCombustibileAttivo.Items.Count > i)
                        cmbCombustibileAttivo.SelectedIndex = i;
                    return;
                }
            }
            if (cmbCombustibileAttivo.Items.Count > 0)
                cmbCombustibileAttivo.SelectedIndex = 0;
        }

        /// <summary>
        /// Does the reverse of SetCombustibileAttivo and turns a combo position back into a
        /// fuel-table index. Any out-of-range position, such as -1 when nothing is selected, gives
        /// 0.
        /// </summary>
        private int GetCombustibileAttivo(int index)
        {
            if (index >= 0 && index < _combustibili.Count)
                return _combustibili[index].Index;
            return 0;
        }

        #endregion

        #region * Fill of data

        /// <summary>
        /// Decides whether the current security level may have a control filled. Labels always
        /// return false, and a control with no Tag always returns true. A Tag must be a string when
        /// present, because it is cast directly. With exactly four characters, CLIENTE uses the
        /// second character, DISTRIBUTORE uses the fourth, and PRODUTTORE is always allowed. For
        /// example, Tag "0100" allows CLIENTE but blocks DISTRIBUTORE. Any other Tag length, or any
        /// other level, returns true.
        /// </summary>
        private bool CheckCtrlSecurity(Control ctrl)
        {
            if (ctrl is Label) return false;
            if (ctrl.Tag == null) return true;

            if (ctrl.Tag != null)
            {
                string flag = (string)ctrl.Tag;
                if (flag.Length == 4)
                {
                    bool sa = flag[0] == '1';
                    bool p = flag[1] == '1';
                    bool d = flag[2] == '1';
                    bool c = flag[3] == '1';
                    switch (_security_level)
                    {
                        case SECURITYLEVEL.CLIENTE: return p;
                        case SECURITYLEVEL.DISTRIBUTORE: return c;
                        case SECURITYLEVEL.PRODUTTORE: return true;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Fills the whole settings UI from _file_data. Each list combo is cleared and refilled
        /// before its SelectedIndex is set, and _combustibili is rebuilt before the active fuel is
        /// chosen. The whole body sits in one try block, so the first exception is logged and every
        /// later control keeps its earlier content.
        /// </summary>
        private void FillDataFieldsFile()
        {
            try
            {
                if (CheckCtrlSecurity(lblVersioneHW))
                    lblVersioneHW.Text = string.Format("{0}", _file_data.hardware);
                if (CheckCtrlSecurity(txtSeriale))
                    txtSeriale.Text = _file_data.nseriale;
                if (CheckCtrlSecurity(txtPassword))
                    txtPassword.Text = _file_data.password;
                if (CheckCtrlSecurity(cmbModel))
                {
                    // The model label mirrors whatever text the model combo ends up showing.
                    cmbModel.Text = _file_data.model;
                    lblModello.Text = cmbModel.Text;
                }
                if (CheckCtrlSecurity(chkPresentazione))
                    chkPresentazione.Checked = _file_data.PresGalrelia == 1;
                if (CheckCtrlSecurity(chkBluetooth))
                    chkBluetooth.Checked = _file_data.bluetooth == 1 || _file_data.bluetooth == 255;
                if (CheckCtrlSecurity(chkStampaNormative))
                    chkStampaNormative.Checked = _file_data._ConfigNoOperator.standard == 1;

                // The language list is rebuilt on each fill. It gets a selection only when
                // language is not negative and a device language has the same code; otherwise
                // nothing is selected.
                cmbLingua.Items.Clear();
                cmbLingua.Items.AddRange(_lingue_dispositivo.ToArray());
                if (_file_data.language >= 0)
                {
                    foreach (Communication.LinguaDispositivo ld in _lingue_dispositivo)
                    {
                        if (ld.CodiceLingua == _file_data.language)
                        {
                            cmbLingua.SelectedItem = ld;
                            break;
                        }
                    }
                }
                chkDiluitor.Checked = _file_data._ConfigNoOperator.diluitor == 1;
                cmbRetailer.SelectedValue = _file_data._ConfigNoOperator.retailer;
                trackContrasto.Value = _file_data._ConfigOperator.contrast;
                txtContrasto.Text = _file_data._ConfigOperator.contrast.ToString();
                // Stored indices are applied only when they fall inside the combo's item count;
                // out-of-range values keep the previous selection.
                if (_file_data._ConfigOperator.clock_EU < cmbClockEU.Items.Count)
                    cmbClockEU.SelectedIndex = _file_data._ConfigOperator.clock_EU;
                // The US time format flag is set from clock_EU being 0, whether or not the combo
                // accepted the index.
                _time_format_US = _file_data._ConfigOperator.clock_EU == 0;
                if (_file_data._ConfigOperator.buzzer < cmbBuzzer.Items.Count)
                    cmbBuzzer.SelectedIndex = _file_data._ConfigOperator.buzzer;

                /* Operators */

                cmbOperatori.Items.Clear();
                // The operators array is indexed again below at 0, 1 and 2, so GetOperators must
                // return at least three entries.
                string[] operators = _file_data.GetOperators();
                cmbOperatori.Items.AddRange(operators);

                if (_file_data._ConfigOperator.operatore < cmbOperatori.Items.Count)
                    cmbOperatori.SelectedIndex = _file_data._ConfigOperator.operatore;

                /* Combustibili */

                cmbCombustibileAttivo.Items.Clear();
                // Only non-empty names go into the combo, but i counts every slot, so each
                // Combustibile keeps its table index. For example, names {"A", "", "C"} give combo
                // items A and C carrying indices 0 and 2.
                List<string> nomicombustibili = _file_data.GetNomiCombustibili();
                _combustibili.Clear();
                if (_combustibili != null)
                {
                    int i = 0;
                    foreach (string nome in nomicombustibili)
                    {
                        if (nome != string.Empty)
                        {
                            _combustibili.Add(new frmMain.Combustibile(nome, i));
                            cmbCombustibileAttivo.Items.Add(nome);
                        }
                        i++;
                    }
                }
                // The stored combustible value is a table index, which SetCombustibileAttivo turns
                // into a combo position.
                SetCombustibileAttivo(_file_data._ConfigOperator.combustible);

                txtTempoAutozero.Text = _file_data.Autozero.ToString();
                txtPosMemoria.Text = _file_data._ConfigOperator.memory.ToString();
                // The last memory position is shown with three digits, so 7 becomes "007". Values
                // of 100 or more leave the label untouched.
                if (_file_data._ConfigOperator.memory_last < 100)
                {
                    int n = _file_data._ConfigOperator.memory_last;
                    lblUltimaPosizione.Text = n.ToString("000");
                }

                /* Unita [concentrazione] */

                cmbUnita1.Items.Clear();
                cmbUnita2.Items.Clear();
                cmbUnita3.Items.Clear();
                cmbUnita4.Items.Clear();
                cmbUnita1.Items.AddRange(CONCENTRAZIONE);
                cmbUnita2.Items.AddRange(CONCENTRAZIONE);
                cmbUnita3.Items.AddRange(CONCENTRAZIONE);
                cmbUnita4.Items.AddRange(CONCENTRAZIONE);

                FillDataCombo(cmbUnita1, _file_data);
                FillDataCombo(cmbUnita2, _file_data);
                FillDataCombo(cmbUnita3, _file_data);
                FillDataCombo(cmbUnita4, _file_data);

                /* Unita [pressione] */

                cmbPressione.Items.Clear();
                // The seven pressure units line up with unit_P values 0 to 6, which the check
                // below enforces.
                cmbPressione.Items.AddRange(new string[] { "hPa", "Pa", "mbar", "mmH2O", "mmHg", "inH2O", "psi" });
                if (_file_data._ConfigOperator.unit_P < 7)
                    cmbPressione.SelectedIndex = _file_data._ConfigOperator.unit_P;

                /* Unita [temperatura] */

                cmbTemperatura.Items.Clear();
                // Temperature has two units, so only unit_T values 0 and 1 are applied.
                cmbTemperatura.Items.AddRange(new string[] { "°C", "°F" });
                if (_file_data._ConfigOperator.unit_T < 2)
                    cmbTemperatura.SelectedIndex = _file_data._ConfigOperator.unit_T;

                /* Ossigeno di riferimento */

                FillDataText(txtO2_Gas2, _file_data);
                FillDataText(txtO2_Gas3, _file_data);
                FillDataText(txtO2_Gas4, _file_data);
                chkRifO2.Checked = _file_data._ConfigOperator.analysis_O2Ref == 1;

                /* Analisi automatica */

                byte auto_analysis = _file_data._ConfigOperator.auto_analysis;
                // auto_analysis values other than 0, 1 and 2 leave the current selection;
                // SetAutoAnalisysFields is called in every case.
                switch (auto_analysis)
                {
                    case 0: cmbAnalisiAutomatica.SelectedIndex = 0; break;
                    case 1: cmbAnalisiAutomatica.SelectedIndex = 1; break;
                    case 2: cmbAnalisiAutomatica.SelectedIndex = 2; break;
                }
                SetAutoAnalisysFields(_file_data);

                /* Umidità e Altitudine */
                txtAltitudine.Text = string.Format("{0}", _file_data._ConfigOperator.altitude * 100);
                txtUmidita.Text = _file_data._ConfigOperator.rh_air.ToString();

                /* Impostazioni Avanzate - Modello Scontrino, Scontrini */

                string[] ModelloScontrino = new string[] { LanguageManager.GetTextFromID("1165"), LanguageManager.GetTextFromID("1166"), LanguageManager.GetTextFromID("1167") };
                cmbModelloScontrino.Items.Clear();
                cmbModelloScontrino.Items.AddRange(ModelloScontrino);
                if (_file_data._ConfigOperator.report_model < cmbModelloScontrino.Items.Count)
                    cmbModelloScontrino.SelectedIndex = _file_data._ConfigOperator.report_model;
                txtNumScontrini.Text = _file_data._ConfigOperator.report_number.ToString();
                // The thermal power mode and type are each applied only for values 0 or 1 that
                // also fit the combo's item count.
                if (_file_data._ConfigOperator.thermal_pwr_mode >= 0 && _file_data._ConfigOperator.thermal_pwr_mode < 2 &&
                    _file_data._ConfigOperator.thermal_pwr_mode < cmbThPowMode.Items.Count)
                {
                    cmbThPowMode.SelectedIndex = _file_data._ConfigOperator.thermal_pwr_mode;
                }
                if (_file_data._ConfigOperator.thermal_pwr_type >= 0 && _file_data._ConfigOperator.thermal_pwr_type < 2 &&
                    _file_data._ConfigOperator.thermal_pwr_type < cmbThPowType.Items.Count)
                {
                    cmbThPowType.SelectedIndex = _file_data._ConfigOperator.thermal_pwr_type;
                }
                txtThPowEla.Text = _file_data._ConfigOperator.thermal_pwr_time.ToString();
                string[] DiluitorMode = new string[] { LanguageManager.GetTextFromID("1176"), LanguageManager.GetTextFromID("1177"), LanguageManager.GetTextFromID("1178") };
                cmbDiluitorMode.Items.Clear();
                cmbDiluitorMode.Items.AddRange(DiluitorMode);
                if (_file_data._ConfigOperator.diluitor_mode < cmbDiluitorMode.Items.Count)
                    cmbDiluitorMode.SelectedIndex = _file_data._ConfigOperator.diluitor_mode;
                txtDiluitorThres.Text = _file_data._ConfigOperator.diluitor_thres.ToString();
                if (_file_data._ConfigOperator.DraftExtInlet < cmbDeprimometro.Items.Count)
                    cmbDeprimometro.SelectedIndex = _file_data._ConfigOperator.DraftExtInlet;
                // NOx_fact is stored multiplied by 100, so 125 is shown as "1.25", using the
                // current culture's decimal separator.
                txtNOx_PERC.Text = string.Format("{0:0.00}", _file_data._ConfigOperator.NOx_fact / 100.0f);

                // Header print lines are fetched with numbers 1 to 4, and info-service lines
                // further down with 1 to 3. The presentation lines use 0-based indices.
                txtScontrino1.Text = _file_data.GetStringHeaderPrint(1);
                txtScontrino2.Text = _file_data.GetStringHeaderPrint(2);
                txtScontrino3.Text = _file_data.GetStringHeaderPrint(3);
                txtScontrino4.Text = _file_data.GetStringHeaderPrint(4);
                txtOperatore1.Text = operators[0];
                txtOperatore2.Text = operators[1];
                txtOperatore3.Text = operators[2];

                // The service and presentation fields are filled only when groupBox8 passes the
                // security check; otherwise they keep their previous text.
                if (CheckCtrlSecurity(groupBox8))
                {
                    txtInfoService1.Text = _file_data.GetStringInfoService(1);
                    txtInfoService2.Text = _file_data.GetStringInfoService(2);
                    txtInfoService3.Text = _file_data.GetStringInfoService(3);

                    txtPres1.Text = _file_data.GetStringPresentationNorm(0);
                    txtPres2.Text = _file_data.GetStringPresentationNorm(1);
                    txtPres3.Text = _file_data.GetStringPresentationNorm(2);
                    txtPres4.Text = _file_data.GetStringPresentationNorm(3);
                    txtPres5.Text = _file_data.GetStringPresentationNorm(4);
                    txtPres6.Text = _file_data.GetStringPresentationNorm(5);
                    txtPres7.Text = _file_data.GetStringPresentationNorm(6);
                    txtPres8.Text = _file_data.GetStringPresentationNorm(7);

                    txtPresM1.Text = _file_data.GetStringPresentationMagg(0);
                    txtPresM2.Text = _file_data.GetStringPresentationMagg(1);
                    txtPresM3.Text = _file_data.GetStringPresentationMagg(2);
                    txtPresM4.Text = _file_data.GetStringPresentationMagg(3);
                }

                bool show = ShowGasDry(_file_data);

                // This mirrors the loop in LoadDataFieldsCombustibili but reads _file_data, so a
                // change to the fuel columns must be made in both places.
                for (int i = 0; i < 32; i++)
                {
                    if (_file_data._CoefUNI10389[i].pattern == 0xa2 && _file_data._CoefUNI10389[i].number != 0xff)
                    {
                        FindTextInput("txtNomeComb", i + 1).Text = ChemistStruct.GetString(_file_data._CoefUNI10389[i].nome, _file_data._ConfigOperator.language);
                        FindTextInput("txtCO2max", i + 1).Text = F24CombToString(_file_data._CoefUNI10389[i].CO2t);
                        FindTextInput("txtA1_", i + 1).Text = F24CombToString(_file_data._CoefUNI10389[i].A1);
                        FindTextInput("txtA2_", i + 1).Text = F24CombToString(_file_data._CoefUNI10389[i].A2);
                        FindTextInput("txtB_", i + 1).Text = F24CombToString(_file_data._CoefUNI10389[i].B);
                        FindTextInput("txtCOconv", i + 1).Text = F24CombToString(_file_data._CoefUNI10389[i].CO_conv);
                        FindTextInput("txtNOconv", i + 1).Text = F24CombToString(_file_data._CoefUNI10389[i].NO_conv);
                        FindTextInput("txtNOxconv", i + 1).Text = F24CombToString(_file_data._CoefUNI10389[i].NO2_conv);
                        FindTextInput("txtSOxconv", i + 1).Text = F24CombToString(_file_data._CoefUNI10389[i].SO2_conv);
                        FindTextInput("txtPCI", i + 1).Text = F24CombToString(_file_data._CoefUNI10389[i].LHV);
                        FindTextInput("txtPCS", i + 1).Text = F24CombToString(_file_data._CoefUNI10389[i].HHV);
                        FindTextInput("txtmH2O", i + 1).Text = F24CombToString(_file_data._CoefUNI10389[i].m_H2O);
                        FindTextInput("txtmAria", i + 1).Text = F24CombToString(_file_data._CoefUNI10389[i].m_aria);
                        FindTextInput("txtVGasDry", i + 1).Text = F24CombToString(_file_data._CoefUNI10389[i].Vgas_dry);
                        UserCombo phase = FindUserCombo("txtPhaseUser", i + 1);
                        // As on the device path, only phases 0 to 2 are applied. The rho field is
                        // not filled from the file.
                        if (phase != null && _file_data._CoefUNI10389[i].phase < 3) phase.SelectedIndex = _file_data._CoefUNI10389[i].phase;
                    }
                    else
                    {
                        FindTextInput("txtNomeComb", i + 1).Text = string.Empty;
                        FindTextInput("txtCO2max", i + 1).Text = string.Empty;
                        FindTextInput("txtA1_", i + 1).Text = string.Empty;
                        FindTextInput("txtA2_", i + 1).Text = string.Empty;
                        FindTextInput("txtB_", i + 1).Text = string.Empty;
                        FindTextInput("txtCOconv", i + 1).Text = string.Empty;
                        FindTextInput("txtNOconv", i + 1).Text = string.Empty;
                        FindTextInput("txtNOxconv", i + 1).Text = string.Empty;
                        FindTextInput("txtSOxconv", i + 1).Text = string.Empty;
                        FindTextInput("txtPCI", i + 1).Text = string.Empty;
                        FindTextInput("txtPCS", i + 1).Text = string.Empty;
                        FindTextInput("txtmH2O", i + 1).Text = string.Empty;
                        FindTextInput("txtmAria", i + 1).Text = string.Empty;
                        FindTextInput("txtVGasDry", i + 1).Text = string.Empty;
                        TextInput rho = FindTextInput("txtRho", i + 1);
                        if (rho != null) rho.Text = string.Empty;
                        UserCombo phase = FindUserCombo("txtPhaseUser", i + 1);
                        if (phase != null) phase.SelectedIndex = -1;
                    }
                }
                // Column visibility here follows ShowGasDry of _file_data, not of _chemist_data.
                for (int i = 0; i < 32; i++)
                {
                    FindTextInput("txtVGasDry", i + 1).Visible = show;
                }
                lblVGD2.Visible = show;
                lblVGD.Visible = show;

                // Alarm rows 1 to 5 take configuration entries 0 to 4, in order.
                SetAllarme(cmbAlarm1, cmbStatoAlarm1, txtSogliaAlarm1, cmbUM1, _file_data._ConfAllAllarm.Conf_Allarm[0]);
                SetAllarme(cmbAlarm2, cmbStatoAlarm2, txtSogliaAlarm2, cmbUM2, _file_data._ConfAllAllarm.Conf_Allarm[1]);
                SetAllarme(cmbAlarm3, cmbStatoAlarm3, txtSogliaAlarm3, cmbUM3, _file_data._ConfAllAllarm.Conf_Allarm[2]);
                SetAllarme(cmbAlarm4, cmbStatoAlarm4, txtSogliaAlarm4, cmbUM4, _file_data._ConfAllAllarm.Conf_Allarm[3]);
                SetAllarme(cmbAlarm5, cmbStatoAlarm5, txtSogliaAlarm5, cmbUM5, _file_data._ConfAllAllarm.Conf_Allarm[4]);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the form is left partly filled.
                Logger.AddLog(true, "FillDataFieldsFile", ex.Message);
            }
        }

        /* TEXTBOX COMBUSTIBILI */

        private TextInput FindTextInput(string nome, int num)
        {
            // The control name is the prefix followed by the number, for example "txtPCI" and 3
            // give "txtPCI3". The fixed-fuel tab is searched first and the first match is
            // returned. Only direct children of each tab page are examined, and null is returned
            // when neither page has it.
            string name = nome + num.ToString().Trim();
            foreach (Control c in tabPageFixedFuels.Controls)
            {
                if (c.Name == name && c is TextInput)
                {
                    return (TextInput)c;
                }
            }
            foreach (Control c in tabPageUserFuels.Controls)
            {
                if (c.Name == name && c is TextInput)
                {
                    return (TextInput)c;
                }
            }
            return null;
        }

        /// <summary>
        /// Parses the named fuel box as a decimal. Unlike FindTextInput, both pages are always
        /// searched, so a match on the user-fuel tab replaces one found on the fixed-fuel tab.
        /// valid is false, and the result 0, when no control is found or the text does not parse,
        /// which includes empty text.
        /// </summary>
        private decimal GetTextInputValue(string nome, int num, out bool valid)
        {
            string name = nome + num.ToString().Trim();
            Control ctrl = null;
            foreach (Control c in tabPageFixedFuels.Controls)
            {
                if (c.Name == name && c is TextInput)
                {
                    ctrl = c;
                    break;
                }
            }
            foreach (Control c in tabPageUserFuels.Controls)
            {
                if (c.Name == name && c is TextInput)
                {
                    ctrl = c;
                    break;
                }
            }
            if (ctrl != null && ctrl.Name == name && ctrl is TextInput)
            {
                TextInput txt = (TextInput)ctrl;
                decimal result;
                result = 0;
                // decimal.TryParse uses the current culture, so the decimal separator must match
                // the one shown by F24CombToString.
                if (decimal.TryParse(txt.Text, out result))
                {
                    valid = true;
                    return result;
                }
                else
                {
                    valid = false;
                    return 0;
                }
            }
            valid = false;
            return 0;
        }

        /// <summary>
        /// Reports whether a fuel box's text is acceptable. Empty text counts as acceptable, and
        /// non-empty text must parse as a float. It returns false when the prefix is blank or no
        /// control has that name. The page search order is the same as in GetTextInputValue.
        /// </summary>
        private bool CheckTextInputValue(string nome, int num)
        {
            string name = nome + num.ToString().Trim();
            Control ctrl = null;
            foreach (Control c in tabPageFixedFuels.Controls)
            {
                if (c.Name == name && c is TextInput)
                {
                    ctrl = c;
                    break;
                }
            }
            foreach (Control c in tabPageUserFuels.Controls)
            {
                if (c.Name == name && c is TextInput)
                {
                    ctrl = c;
                    break;
                }
            }
            if (ctrl != null && ctrl.Name == name && ctrl is TextInput)
            {
                TextInput txt = (TextInput)ctrl;
                if (nome.Trim() == string.Empty)
                    return false;
                else if (txt.Text == string.Empty)
                    return true;
                else
                {
                    float val = 0;
                    return float.TryParse(txt.Text, out val);
                }
            }
            return false;
        }

        /* COMBOBOX COMBUSTIBILI */

        private bool CheckUserComboValue(string nome, int num)
        {
            // Returns true only when the named phase combo exists on either page and has a
            // selection.
            string name = nome + num.ToString().Trim();
            Control ctrl = null;
            foreach (Control c in tabPageFixedFuels.Controls)
            {
                if (c.Name == name && c is UserCombo)
                {
                    ctrl = c;
                    break;
                }
            }
            foreach (Control c in tabPageUserFuels.Controls)
            {
                if (c.Name == name && c is UserCombo)
                {
                    ctrl = c;
                    break;
                }
            }
            if (ctrl != null && ctrl.Name == name && ctrl is UserCombo)
            {
                UserCombo uc = (UserCombo)ctrl;
                if (uc.SelectedIndex == -1)
                    return false;
                else return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same naming and search order as FindTextInput, but matches only UserCombo
        /// controls.
        /// </summary>
        private UserCombo FindUserCombo(string nome, int num)
        {
            string name = nome + num.ToString().Trim();
            foreach (Control c in tabPageFixedFuels.Controls)
            {
                if (c.Name == name && c is UserCombo)
                {
                    return (UserCombo)c;
                }
            }
            foreach (Control c in tabPageUserFuels.Controls)
            {
                if (c.Name == name && c is UserCombo)
                {
                    return (UserCombo)c;
                }
            }
            return null;
        }

        private int GetUserComboValue(string nome, int num, out bool valid)
        {
            // Returns the raw SelectedIndex even when it is not usable, and -1 when no control is
            // found. Callers must check valid, which is set only for an index inside the item
            // list.
            string name = nome + num.ToString().Trim();
            Control ctrl = null;
            int result = -1;
            valid = false;
            foreach (Control c in tabPageFixedFuels.Controls)
            {
                if (c.Name == name && c is UserCombo)
                {
                    ctrl = c;
                    break;
                }
            }
            foreach (Control c in tabPageUserFuels.Controls)
            {
                if (c.Name == name && c is UserCombo)
                {
                    ctrl = c;
                    break;
                }
            }
            if (ctrl != null && ctrl.Name == name && ctrl is UserCombo)
            {
                UserCombo uc = (UserCombo)ctrl;
                result = uc.SelectedIndex;
                if (result > -1 && result < uc.Items.Count)
                    valid = true;
            }
            return result;
        }

        /* Contrasto */

        private void trackContrasto_Scroll(object sender, EventArgs e)
        {
            // Moving the slider copies its value into the contrast text box.
            txtContrasto.Text = trackContrasto.Value.ToString();
        }

        /// <summary>
        /// Moves the slider only for whole numbers from 0 to the slider's Maximum. Anything else
        /// leaves the slider where it was.
        /// </summary>
        private void txtContrasto_TextChanged()
        {
            int val = 0;
            if (int.TryParse(txtContrasto.Text, out val))
            {
                if (val >= 0 && val <= trackContrasto.Maximum)
                {
                    trackContrasto.Value = val;
                }
            }
        }

        /* ALLARMI */

        private void SetAllarme(ComboBox alarm, ComboBox abilitato, TextInput tval, ComboBox um, ChemistStruct.ConfAllarm value)
        {
            // Selects the alarm item whose Value equals the stored parameter byte. If several
            // items match, the last one wins; if none do, the selection is unchanged.
            foreach (AlarmItem a in alarm.Items)
            {
                if (a.Value == (byte)value.param)
                {
                    alarm.SelectedItem = a;
                }
            }

            // An enable state outside the combo's items is ignored.
            if (value.enable >= 0 && value.enable < abilitato.Items.Count)
                abilitato.SelectedIndex = value.enable;

            // The threshold is stored as an integer scaled by 10 to the power decim. For example,
            // threshold 1234 with decim 2 is shown as 12.34.
            float val = (value.threshold / (float)Math.Pow(10, value.decim));
            tval.Text = val.ToString();

            // The unit list depends on the chosen parameter and is rebuilt first. SetUMAllarmi
            // clears it and selects index 0, and only then is the stored unit applied over that
            // default.
            SetUMAllarmi(alarm, um);
            if (value.unit >= 0 && value.unit < um.Items.Count)
                um.SelectedIndex = value.unit;
        }

        private void SetUMAllarmi(ComboBox source, ComboBox dest)
        {
            // The unit combo is emptied first, so when no alarm parameter is selected it ends up
            // with no items.
            dest.Items.Clear();
            AlarmItem item = (AlarmItem)source.SelectedItem;
            if (item == null) return;

            // Parameters follow ConfAllarm_PAR_NAME: 0 uses the O2 unit set, 1 to 4 the general
            // concentration set, 5 the CxHy set, 6 pressure, and 7 and 8 temperature. Any other
            // value leaves the unit list empty with no selection.
            switch (item.Value)
            {
                case 0: dest.Items.AddRange(CONCENTRAZIONE_O2); break;
                case 1: dest.Items.AddRange(CONCENTRAZIONE); break;
                case 2: dest.Items.AddRange(CONCENTRAZIONE); break;
                case 3: dest.Items.AddRange(CONCENTRAZIONE); break;
                case 4: dest.Items.AddRange(CONCENTRAZIONE); break;
                case 5: dest.Items.AddRange(CONCENTRAZIONE_CxHy); break;
                case 6: dest.Items.AddRange(PRESSIONE); break;
                case 7: dest.Items.AddRange(TEMPERATURA); break;
                case 8: dest.Items.AddRange(TEMPERATURA); break;
                case 9: dest.Items.AddRange(TEMPERATURA); break;
                // Returning here skips the SelectedIndex = 0 below, which would fail on an empty
                // item list.
                default: dest.Text = ""; return;
            }

            // The first unit of the new list becomes the default selection.
            dest.SelectedIndex = 0;
        }

        /// <summary>
        /// Each alarm parameter combo refreshes the unit combo with the same number, so parameter
        /// and unit stay paired row by row.
        /// </summary>
        private void cmbAlarm1_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetUMAllarmi((ComboBox)sender, cmbUM1);
        }

        private void cmbAlarm2_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetUMAllarmi((ComboBox)sender, cmbUM2);
        }

        private void cmbAlarm3_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetUMAllarmi((ComboBox)sender, cmbUM3);
        }

        private void cmbAlarm4_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetUMAllarmi((ComboBox)sender, cmbUM4);
        }

        private void cmbAlarm5_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetUMAllarmi((ComboBox)sender, cmbUM5);
        }

        /// <summary>
        /// When called from a worker thread, it calls itself again on the UI thread through Invoke
        /// with the same arguments, waits for that call, and returns. On the UI thread it sets
        /// Enabled directly. ThreadReadAnalisi relies on this because it runs off the UI thread.
        /// </summary>
        private void EnableToolStripMenu(ToolStripMenuItem btn, bool value)
        {
            if (this.InvokeRequired)
            {
                _EnableToolStripMenu crossThreadsDel = new _EnableToolStripMenu(EnableToolStripMenu);
                this.Invoke(crossThreadsDel, new object[] { btn, value });
                return;
            }
            btn.Enabled = value;
        }

        /// <summary>
        /// Follows the same Invoke pattern as EnableToolStripMenu, for toolbar buttons.
        /// </summary>
        private void EnableToolStripButton(ToolStripButton btn, bool value)
        {
            if (this.InvokeRequired)
            {
                _EnableToolStripButton crossThreadsDel = new _EnableToolStripButton(EnableToolStripButton);
                this.Invoke(crossThreadsDel, new object[] { btn, value });
                return;
            }
            btn.Enabled = value;
        }

        /// <summary>
        /// The menu item and the button do the same work: close the list's inline editor, reset the
        /// plant data, then start the download.
        /// </summary>
        private void toolScaricaAnalisi_Click(object sender, EventArgs e)
        {
            listAnalisi.HideTextBox();
            _chemist_data.init_Plants();
            ScaricaAnalisiThread();
        }

        private void btnScaricaAnalisi_Click(object sender, EventArgs e)
        {
            listAnalisi.HideTextBox();
            _chemist_data.init_Plants();
            ScaricaAnalisiThread();
        }

        /// <summary>
        /// Starts a download thread only when the device is connected and _read_chemist_state is
        /// 1000. Otherwise the click does nothing.
        /// </summary>
        private void ScaricaAnalisiThread()
        {
            if (_chemist_comm.IsConnected)
            {
                if (_read_chemist_state == 1000)
                {
                    Thread th = new Thread(new ThreadStart(ThreadReadAnalisi));
                    th.Start();
                }
            }
        }

        /// <summary>
        /// Reads analysis slots 0 to 300, which is 301 slots. For each slot it clears it, reads its
        /// header, and reads the body only when the header's number is not 0xffff. A success moves
        /// to the next slot and resets the error count. A failure retries the same slot. The loop
        /// stops after more than five failures in a row, or when the wait dialog's abort sets
        /// _abort_analysis_read.
        /// </summary>
        private void ThreadReadAnalisi()
        {
            EnableToolStripMenu(toolScaricaAnalisi, false);
            EnableToolStripButton(btnScaricaAnalisi, false);

            int current = 0;
            int errors = 0;
            frmWait f = new frmWait(this);
            f.AutoProgress = false;
            f.Message = LanguageManager.GetTextFromID("1005");
            f.Title = LanguageManager.GetTextFromID("1130");
            f.SearchingDevice = false;
            f.Show();
            f.OnAbort += new Galrelia.frmWait._on_abort(frm_OnAbort);
            // The abort flag is reset before the loop, so an abort left over from an earlier run
            // does not stop this one.
            _abort_analysis_read = false;
            while (current <= 300 && !_abort_analysis_read)
            {
                // Progress is the slot number divided by three, so slot 150 shows 50 and slot 300
                // shows 100.
                f.Progress = current / 3;
                f.Message = string.Concat(LanguageManager.GetTextFromID("1132"), " ", current);
                _chemist_data.ChemistAnalysisCombustionClear(current);
                if (_chemist_data.ChemistAnalysisCombustionReadHeader(_chemist_comm, current))
                {
                    Application.DoEvents();
                    // A header number of 0xffff marks an empty slot. It counts as done, and its
                    // body is not read.
                    if (_chemist_data._plant[current].number == 0xffff)
                    {
                        current++;
                        errors = 0;
                    }
                    else if (_chemist_data.ChemistAnalysisCombustionRead(_chemist_comm, current))
                    {
                        current++;
                        errors = 0;
                    }
                    else
                    {
                        errors++;
                    }
                }
                else
                {
                    errors++;
                }
                // Each attempt is followed by a 50 ms pause, so even an all-empty memory takes at
                // least about 15 seconds.
                Thread.Sleep(50);
                Application.DoEvents();
                // The sixth failure in a row ends the download, keeping the slots read so far.
                if (errors > 5)
                {
                    break;
                }
            }
            f.Close();
            EnableToolStripMenu(toolScaricaAnalisi, true);
            EnableToolStripButton(btnScaricaAnalisi, true);

            // The list view is rebuilt however the loop ended, so after an abort or an error stop
            // it shows the slots that were read.
            AddAnalisiListView();

            return;
        }

        /// <summary>
        /// Sets all three abort flags, so this one handler can stop whichever read, write or
        /// read-all loop checks its own flag.
        /// </summary>
        private void frm_OnAbort()
        {
            _abort_analysis_read = true;
            _abort_analysis_write = true;
            _abort_all_analysis_read = true;
        }

        /// <summary>
        /// Uses the same connection and state check as ScaricaAnalisiThread, but starts
        /// ThreadWriteAnalisi on a new thread.
        /// </summary>
        private void WriteAnalisiThread()
        {
            if (_chemist_comm.IsConnected)
            {
                if (_read_chemist_state == 1000)
                {
                    Thread th = new Thread(new ThreadStart(ThreadWriteAnalisi));
                    th.Start();
                }
            }
        }
        #endregion
    }
}
