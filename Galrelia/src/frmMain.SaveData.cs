/*
 * Copies the settings typed into the main form into the in-memory device record `_chemist_data`,
 * and writes back to the instrument only the sections that differ from the copy read earlier,
 * `_original_chemist_data`. `FillDataStruct` reads the controls in a fixed order and stops at the
 * first invalid field, after showing a localized message. `CheckSaveData` asks the user whether to
 * save, then chains `FillDataStruct` with `StartSetChemistInfo`. `SaveToChemist` compares each
 * section field by field and calls only the matching writes. The remaining methods enable the UI
 * from the stored trademark code, the version value and the read-completion flags.
 * `_original_chemist_data` must already hold the data read from the device, because change
 * detection and the restoring of empty fuel slots both come from it.
 */
using System;
using System.Windows.Forms;

namespace Galrelia
{
    using _Str = System.String;
    using _Ex = System.Exception;

    public partial class frmMain : Form
    {
        /// <summary>
        /// Validates the form and fills `_chemist_data`, returning true when every field was
        /// accepted. It fails fast: the first bad field shows its message and returns false.
        /// Anything assigned before that point stays assigned, so on false `_chemist_data` can be
        /// partly updated and no longer match the form or the original read.
        /// </summary>
        private bool FillDataStruct()
        {
            // While the trademark is being changed, nothing is copied and the call reports
            // success, so callers go on with the struct as it already is.
            if (_changing_trademark)
            {
                return true;
            }
            DateTime _maintenance_date;
            Int32 _gas_parameter_number = 0;
            Boolean _show_gas_dry;

            // If the assignment throws, the serial-number message is shown and the whole fill is
            // abandoned. Each later try block follows the same pattern, with its own message ID.
            try
            {
                _chemist_data.nseriale = txtSeriale.Text;
            }
            catch (Exception)
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1048"));
                return false;

            }

            try
            {
                _chemist_data.password = txtPassword.Text;
            }
            catch (Exception)
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1049"));
                return false;

            }
            // Each check box is stored as a byte flag: 1 when checked, 0 when not.
            _chemist_data.PresGalrelia = (byte)(chkPresentazione.Checked ? 1 : 0);
            _chemist_data.bluetooth = (byte)(chkBluetooth.Checked ? 1 : 0);
            _chemist_data._ConfigNoOperator.standard = (byte)(chkStampaNormative.Checked ? 1 : 0);

            try
            {
                // Only an exact match on this one model string selects the first trademark code.
                // Any other text, including an empty one, selects the other code. This block fails
                // silently, with no message.
                if (cmbModel.Text.CompareTo("Chemist 400B") == 0)
                    _chemist_data.trademark = 127;
                else
                    _chemist_data.trademark = 255;

            }
            catch (Exception)
            {
                return false;
            }

            // The model must contain something other than whitespace. The text is stored as typed,
            // untrimmed.
            if (cmbModel.Text.Trim() != string.Empty)
                _chemist_data.model = cmbModel.Text;
            else
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1051"));
                return false;

            }
            _chemist_data._ConfigNoOperator.diluitor = (byte)(chkDiluitor.Checked ? 1 : 0);
            // The retailer is kept unchanged when nothing is selected. The unboxing cast needs the
            // combo's value to be a boxed byte.
            if (cmbRetailer.SelectedValue != null)
                _chemist_data._ConfigNoOperator.retailer = (byte)cmbRetailer.SelectedValue;

            UpdateGasPos();

            // A SelectedIndex of -1 (nothing selected) cast to byte gives 255 in the default
            // unchecked context, and that value is stored as is.
            _chemist_data._ConfigOperator.contrast = (byte)this.trackContrasto.Value;
            _chemist_data._ConfigOperator.clock_EU = (byte)this.cmbClockEU.SelectedIndex;
            _chemist_data._ConfigOperator.buzzer = (byte)this.cmbBuzzer.SelectedIndex;

            // This clamps a stale operator index that points past the operator list back to 0. The
            // combo overrides it on the next line whenever a row is selected, so the clamp only
            // matters when nothing is selected.
            if (_chemist_data._ConfigOperator.operatore >= _chemist_data.GetOperators().Length)
                _chemist_data._ConfigOperator.operatore = 0;


            if (cmbOperatori.SelectedIndex >= 0)
                _chemist_data._ConfigOperator.operatore = (byte)cmbOperatori.SelectedIndex;
            _chemist_data._ConfigOperator.combustible = (byte)GetCombustibileAttivo(cmbCombustibileAttivo.SelectedIndex);
            try
            {
                // `Convert.ToUInt16` throws on empty text, non-numeric text, negative values or
                // values above 65535, and any of these ends the fill.
                _chemist_data.Autozero = Convert.ToUInt16(txtTempoAutozero.Text);
            }
            catch (Exception)
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1052"));
                return false;
            }

            try
            {
                _chemist_data._ConfigOperator.memory = Convert.ToUInt16(txtPosMemoria.Text);
            }
            catch (Exception)
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1146"));
                return false;

            }


            // `GetComboUnit` writes each gas's unit straight into the struct field through `ref`.
            GetComboUnit(F24.F24TYPE.TYPE_CO, ref _chemist_data._ConfigOperator.unit_CO);
            GetComboUnit(F24.F24TYPE.TYPE_NO2, ref _chemist_data._ConfigOperator.unit_NO2);
            GetComboUnit(F24.F24TYPE.TYPE_SO2, ref _chemist_data._ConfigOperator.unit_SO2);
            GetComboUnit(F24.F24TYPE.TYPE_CxHy, ref _chemist_data._ConfigOperator.unit_CxHy);
            _chemist_data._ConfigOperator.unit_P = (byte)this.cmbPressione.SelectedIndex;
            _chemist_data._ConfigOperator.unit_T = (byte)this.cmbTemperatura.SelectedIndex;


            // `GetO2TextInput` writes the O2 reference through `ref` and returns false on bad
            // input. The CxHy and CO2IR checks show the same message ID.
            if (!GetO2TextInput(F24.F24TYPE.TYPE_CO, ref _chemist_data._ConfigOperator.O2ref_CO))
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1053"));
                return false;
            }
            if (!GetO2TextInput(F24.F24TYPE.TYPE_NO2, ref _chemist_data._ConfigOperator.O2ref_NO2))
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1054"));
                return false;
            }
            if (!GetO2TextInput(F24.F24TYPE.TYPE_SO2, ref _chemist_data._ConfigOperator.O2ref_SO2))
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1174"));
                return false;
            }
            if (!GetO2TextInput(F24.F24TYPE.TYPE_CxHy, ref _chemist_data._ConfigOperator.O2ref_CxHy))
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1175"));
                return false;
            }
            if (!GetO2TextInput(F24.F24TYPE.TYPE_CO2IR, ref _chemist_data._ConfigOperator.O2ref_CO2IR))
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1175"));
                return false;
            }

            _chemist_data._ConfigOperator.analysis_O2Ref = (byte)(chkRifO2.Checked ? 1 : 0);

            {
                // Only indices 0–2 are mapped. Any other index, such as -1, leaves the previous
                // `auto_analysis` value in place.
                int _index_auto_analysis = cmbAnalisiAutomatica.SelectedIndex;
                switch (_index_auto_analysis)
                {
                    case 0:
                        _chemist_data._ConfigOperator.auto_analysis = (byte)0;
                        break;
                    case 1:
                        _chemist_data._ConfigOperator.auto_analysis = (byte)1;
                        break;
                    case 2:
                        _chemist_data._ConfigOperator.auto_analysis = (byte)2;
                        break;
                }

                // The interval is parsed only in mode 1. In the other modes the interval already
                // in the struct is kept, even if the text box holds invalid text.
                if (_chemist_data._ConfigOperator.auto_analysis == (byte)1)//Per intervallo
                {
                    try
                    {
                        _chemist_data.IntervalloAutoanalisi = Convert.ToUInt16(this.txtIntervalloAnalisi.Text);
                    }
                    catch
                    {
                        MessageBox.Show(LanguageManager.GetTextFromID("1055"));
                        return false;
                    }
                }
                // Auto-print is updated only in modes 1 and 2. In mode 0 the earlier flag is kept.
                if (_chemist_data._ConfigOperator.auto_analysis == (byte)1 ||
                    _chemist_data._ConfigOperator.auto_analysis == (byte)2 //Per accensione
                    )
                {
                    _chemist_data._ConfigOperator.auto_printer = (byte)(chkStampaAnalisi.Checked ? 1 : 0);
                }
            }
            try
            {
                // Altitude is stored in hundreds and the fraction is dropped. For example, "1250"
                // becomes 12.5, which the cast turns into 12. The parse uses the current culture's
                // number format.
                Single tmp = Single.Parse(this.txtAltitudine.Text);
                _chemist_data._ConfigOperator.altitude = (byte)(tmp / 100);

            }
            catch (Exception)
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1056"));
                return false;
            }

            try
            {
                // `Byte.Parse` accepts whole numbers from 0 to 255 only. Anything else, such as
                // "300" or "45.5", throws and the fill ends.
                byte tmp = Byte.Parse(this.txtUmidita.Text);
                _chemist_data._ConfigOperator.rh_air = tmp;
            }
            catch (Exception)
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1057"));
                return false;
            }

            _chemist_data._ConfigOperator.report_model = (byte)(this.cmbModelloScontrino.SelectedIndex);

            try
            {
                byte tmp = Byte.Parse(txtNumScontrini.Text);

                _chemist_data._ConfigOperator.report_number = tmp;
            }
            catch (Exception)
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1058"));
                return false;
            }

            _chemist_data._ConfigOperator.DraftExtInlet = (byte)cmbDeprimometro.SelectedIndex;

            try
            {
                // The percentage is stored times 100 and truncated. For example, "5.25" becomes
                // 525 and "5.257" becomes 525. The decimal-to-ushort cast throws for results
                // outside 0–65535, and the catch below handles that.
                decimal tmp = decimal.Parse(this.txtNOx_PERC.Text);
                _chemist_data._ConfigOperator.NOx_fact = (ushort)(tmp * 100);
            }
            catch (Exception)
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1153"));
                return false;
            }

            _chemist_data._ConfigOperator.diluitor_mode = (byte)cmbDiluitorMode.SelectedIndex;
            try
            {
                // The diluter threshold and the thermal-power time below share the same message
                // ID.
                ushort tmp = ushort.Parse(txtDiluitorThres.Text);
                _chemist_data._ConfigOperator.diluitor_thres = tmp;
            }
            catch
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1195"));
                return false;
            }

            // Mode and type accept only index 0 or 1, and the type is read only while its combo is
            // visible. Any other case keeps the stored value without a message.
            if (cmbThPowMode.SelectedIndex >= 0 && cmbThPowMode.SelectedIndex < 2)
                _chemist_data._ConfigOperator.thermal_pwr_mode = (byte)cmbThPowMode.SelectedIndex;
            if (cmbThPowType.Visible && cmbThPowType.SelectedIndex >= 0 && cmbThPowType.SelectedIndex < 2)
                _chemist_data._ConfigOperator.thermal_pwr_type = (byte)cmbThPowType.SelectedIndex;
            // The time is validated only while its box is visible, so a hidden box with bad text
            // never blocks the save.
            if (txtThPowEla.Visible)
            {
                try
                {
                    ushort tmp = ushort.Parse(txtThPowEla.Text);
                    _chemist_data._ConfigOperator.thermal_pwr_time = tmp;
                }
                catch
                {
                    MessageBox.Show(LanguageManager.GetTextFromID("1195"));
                    return false;
                }
            }
            // Header, operator and service setters are called with 1-based positions, while the
            // two presentation setters use 0-based ones. Keep each range as written when adding
            // lines.
            _chemist_data.SetStringHeaderPrint(1, txtScontrino1.Text);
            _chemist_data.SetStringHeaderPrint(2, txtScontrino2.Text);
            _chemist_data.SetStringHeaderPrint(3, txtScontrino3.Text);
            _chemist_data.SetStringHeaderPrint(4, txtScontrino4.Text);
            _chemist_data.SetOperators(1, txtOperatore1.Text);
            _chemist_data.SetOperators(2, txtOperatore2.Text);
            _chemist_data.SetOperators(3, txtOperatore3.Text);
            _chemist_data.SetStringInfoService(1, txtInfoService1.Text);
            _chemist_data.SetStringInfoService(2, txtInfoService2.Text);
            _chemist_data.SetStringInfoService(3, txtInfoService3.Text);
            _chemist_data.SetStringPresentationNorm(0, txtPres1.Text);
            _chemist_data.SetStringPresentationNorm(1, txtPres2.Text);
            _chemist_data.SetStringPresentationNorm(2, txtPres3.Text);
            _chemist_data.SetStringPresentationNorm(3, txtPres4.Text);
            _chemist_data.SetStringPresentationNorm(4, txtPres5.Text);
            _chemist_data.SetStringPresentationNorm(5, txtPres6.Text);
            _chemist_data.SetStringPresentationNorm(6, txtPres7.Text);
            _chemist_data.SetStringPresentationNorm(7, txtPres8.Text);
            _chemist_data.SetStringPresentationMagg(0, txtPresM1.Text);
            _chemist_data.SetStringPresentationMagg(1, txtPresM2.Text);
            _chemist_data.SetStringPresentationMagg(2, txtPresM3.Text);
            _chemist_data.SetStringPresentationMagg(3, txtPresM4.Text);

            _gas_parameter_number = 0;


            // This result decides, for every fuel slot, whether the dry gas volume field is
            // validated and copied.
            _show_gas_dry = ShowGasDry(_chemist_data);

            // There are 32 fuel slots. Slot `_i_fuel` maps to controls with the suffix `_i_fuel +
            // 1`, so slot 0 reads `txtNomeComb1`. A slot takes part only when its name box is
            // non-empty.
            for (int _i_fuel = 0; _i_fuel < 32; _i_fuel++)
            {
                if (this.FindTextInput("txtNomeComb", _i_fuel + 1).Text != string.Empty)
                {
                    // `&=` on bools always evaluates its right side, so every check runs even
                    // after one has failed, and the user sees the state of all fields.
                    bool _coef_ok = true;
                    _coef_ok &= this.CheckTextInputValue("txtCO2max", _i_fuel + 1);
                    _coef_ok &= this.CheckTextInputValue("txtA1_", _i_fuel + 1);
                    _coef_ok &= this.CheckTextInputValue("txtA2_", _i_fuel + 1);
                    _coef_ok &= this.CheckTextInputValue("txtB_", _i_fuel + 1);
                    _coef_ok &= this.CheckTextInputValue("txtCOconv", _i_fuel + 1);
                    _coef_ok &= this.CheckTextInputValue("txtNOconv", _i_fuel + 1);
                    _coef_ok &= this.CheckTextInputValue("txtNOxconv", _i_fuel + 1);
                    _coef_ok &= this.CheckTextInputValue("txtSOxconv", _i_fuel + 1);
                    _coef_ok &= this.CheckTextInputValue("txtPCI", _i_fuel + 1);
                    _coef_ok &= this.CheckTextInputValue("txtPCS", _i_fuel + 1);
                    _coef_ok &= this.CheckTextInputValue("txtmH2O", _i_fuel + 1);
                    _coef_ok &= this.CheckTextInputValue("txtmAria", _i_fuel + 1);

                    if (_show_gas_dry)
                        _coef_ok &= this.CheckTextInputValue("txtVGasDry", _i_fuel + 1);

                    // Slots 16–31 (controls 17–32) also carry density and phase, which are
                    // validated and copied only there.
                    if (_i_fuel >= 16 && _i_fuel < 32)
                    {
                        _coef_ok &= this.CheckTextInputValue("txtRho", _i_fuel + 1);
                        _coef_ok &= this.CheckUserComboValue("txtPhaseUser", _i_fuel + 1);
                    }


                    // One bad coefficient marks this slot's pattern as 0xFF and stops the fill.
                    // Slots before it have already been rewritten.
                    if (!_coef_ok)
                    {
                        MessageBox.Show(LanguageManager.GetTextFromID("1144"), LanguageManager.GetTextFromID("1145"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        _chemist_data._CoefUNI10389[_i_fuel].pattern = 0xFF;
                        return false;
                    }
                    // An accepted slot is stamped with this pattern, its own index as number, and
                    // version 3.
                    _chemist_data._CoefUNI10389[_i_fuel].pattern = 0xa2;
                    _chemist_data._CoefUNI10389[_i_fuel].number = (byte)(_i_fuel);

                    _chemist_data._CoefUNI10389[_i_fuel].version = 3;


                    _chemist_data.SetNomeCombustibile(_i_fuel, FindTextInput("txtNomeComb", _i_fuel + 1).Text);
                    Decimal _temp;
                    bool _converted = false;
                    // `GetTextInputValue` returns the parsed decimal and reports through
                    // `_converted` whether parsing worked. Both go to `DecimalToF24` together with
                    // a per-field scale argument (-2, -4, -3 or 0), which must stay paired with
                    // its field.
                    _temp = this.GetTextInputValue("txtCO2max", _i_fuel + 1, out _converted);
                    _chemist_data._CoefUNI10389[_i_fuel].CO2t = DecimalToF24(_temp, _converted, -2);

                    _temp = this.GetTextInputValue("txtA1_", _i_fuel + 1, out _converted);
                    _chemist_data._CoefUNI10389[_i_fuel].A1 = DecimalToF24(_temp, _converted, -4);

                    _temp = this.GetTextInputValue("txtA2_", _i_fuel + 1, out _converted);
                    _chemist_data._CoefUNI10389[_i_fuel].A2 = DecimalToF24(_temp, _converted, -4);

                    _temp = this.GetTextInputValue("txtB_", _i_fuel + 1, out _converted);
                    _chemist_data._CoefUNI10389[_i_fuel].B = DecimalToF24(_temp, _converted, -4);

                    _temp = this.GetTextInputValue("txtCOconv", _i_fuel + 1, out _converted);
                    _chemist_data._CoefUNI10389[_i_fuel].CO_conv = DecimalToF24(_temp, _converted, -3);

                    _temp = this.GetTextInputValue("txtNOconv", _i_fuel + 1, out _converted);
                    _chemist_data._CoefUNI10389[_i_fuel].NO_conv = DecimalToF24(_temp, _converted, -3);

                    _temp = this.GetTextInputValue("txtNOxconv", _i_fuel + 1, out _converted);
                    _chemist_data._CoefUNI10389[_i_fuel].NO2_conv = DecimalToF24(_temp, _converted, -3);

                    _temp = this.GetTextInputValue("txtSOxconv", _i_fuel + 1, out _converted);
                    _chemist_data._CoefUNI10389[_i_fuel].SO2_conv = DecimalToF24(_temp, _converted, -3);

                    _temp = this.GetTextInputValue("txtPCI", _i_fuel + 1, out _converted);
                    _chemist_data._CoefUNI10389[_i_fuel].LHV = DecimalToF24(_temp, _converted, 0);

                    _temp = this.GetTextInputValue("txtPCS", _i_fuel + 1, out _converted);
                    _chemist_data._CoefUNI10389[_i_fuel].HHV = DecimalToF24(_temp, _converted, 0);

                    _temp = this.GetTextInputValue("txtmH2O", _i_fuel + 1, out _converted);
                    _chemist_data._CoefUNI10389[_i_fuel].m_H2O = DecimalToF24(_temp, _converted, -3);

                    _temp = this.GetTextInputValue("txtmAria", _i_fuel + 1, out _converted);
                    _chemist_data._CoefUNI10389[_i_fuel].m_aria = DecimalToF24(_temp, _converted, -2);

                    if (_show_gas_dry)
                    {
                        _temp = this.GetTextInputValue("txtVGasDry", _i_fuel + 1, out _converted);
                        _chemist_data._CoefUNI10389[_i_fuel].Vgas_dry = DecimalToF24(_temp, _converted, -2);
                    }


                    if (_i_fuel >= 16 && _i_fuel < 32)
                    {
                        _temp = this.GetTextInputValue("txtRho", _i_fuel + 1, out _converted);
                        _chemist_data._CoefUNI10389[_i_fuel].rho = DecimalToF24(_temp, _converted, -2);

                        // The phase is stored only when the combo value converted and is below 3.
                        // Otherwise the slot keeps its previous phase.
                        _temp = (decimal)this.GetUserComboValue("txtPhaseUser", _i_fuel + 1, out _converted);
                        if (_converted && (byte)_temp >= 0 && (byte)_temp < 3)
                            _chemist_data._CoefUNI10389[_i_fuel].phase = (byte)_temp;
                    }

                }
                else
                {
                    // An empty-name slot gets the pattern it had when read from the device, number
                    // 0xFF and version 3. Its coefficient fields are left as they are.
                    _chemist_data._CoefUNI10389[_i_fuel].pattern = _original_chemist_data._CoefUNI10389[_i_fuel].pattern;
                    _chemist_data._CoefUNI10389[_i_fuel].number = (byte)0xFF;
                    _chemist_data._CoefUNI10389[_i_fuel].version = 3;
                    _gas_parameter_number++;
                }
            }

            _maintenance_date = new DateTime();
            // The date is parsed with the current culture. Text that cannot be parsed leaves the
            // stored date unchanged. The year is kept as an offset from 2000 in a byte.
            if (DateTime.TryParse(txtManutenzione.Text, out _maintenance_date))
            {
                _chemist_data.Maintenance_LastYrs = (byte)(_maintenance_date.Year - 2000);
                _chemist_data.Maintenance_LastMth = (byte)_maintenance_date.Month;
                _chemist_data.Maintenance_LastDay = (byte)_maintenance_date.Day;
            }

            if (!_Str.IsNullOrEmpty(txtOreFunzionamento.Text.ToString()))
            {
                // The working-time counter is reset only when the box shows exactly this zero
                // text. Any other text leaves the counter untouched.
                if (txtOreFunzionamento.Text.ToString() == "00h 00min")
                {
                    _chemist_data.Maintenance_WorkSec = 0;
                }
            }
            // The five alarm rows fill alarm slots 0–4 in order.
            GetAllarme(cmbAlarm1, cmbStatoAlarm1, txtSogliaAlarm1, cmbUM1, ref _chemist_data._ConfAllAllarm.Conf_Allarm[0]);
            GetAllarme(cmbAlarm2, cmbStatoAlarm2, txtSogliaAlarm2, cmbUM2, ref _chemist_data._ConfAllAllarm.Conf_Allarm[1]);
            GetAllarme(cmbAlarm3, cmbStatoAlarm3, txtSogliaAlarm3, cmbUM3, ref _chemist_data._ConfAllAllarm.Conf_Allarm[2]);
            GetAllarme(cmbAlarm4, cmbStatoAlarm4, txtSogliaAlarm4, cmbUM4, ref _chemist_data._ConfAllAllarm.Conf_Allarm[3]);
            GetAllarme(cmbAlarm5, cmbStatoAlarm5, txtSogliaAlarm5, cmbUM5, ref _chemist_data._ConfAllAllarm.Conf_Allarm[4]);

            return true;
        }

        /// <summary>
        /// Packs the four gas position check boxes into one bitmask, with position 1 as bit 0 up to
        /// position 4 as bit 3. For example, positions 1 and 3 checked give 0x05.
        /// </summary>
        private void UpdateGasPos()
        {
            byte tmp = 0;
            tmp |= (byte)(chkGasPos1.Checked ? 0x01 : 0x00);
            tmp |= (byte)(chkGasPos2.Checked ? 0x02 : 0x00);
            tmp |= (byte)(chkGasPos3.Checked ? 0x04 : 0x00);
            tmp |= (byte)(chkGasPos4.Checked ? 0x08 : 0x00);
            _chemist_data._ConfigNoOperator.gas_pos = tmp;
        }

        /// <summary>
        /// Copies one alarm row into `conf`. With no alarm selected, it clears the row's combos and
        /// returns, leaving `conf` as it was.
        /// </summary>
        private void GetAllarme(ComboBox _cmbAlarm, ComboBox _cmbStatoAlarm, TextInput _txtThreshold, ComboBox _cmbUnit, ref ChemistStruct.ConfAllarm conf)
        {
            AlarmItem item = (AlarmItem)_cmbAlarm.SelectedItem;
            if (item == null)
            {
                _cmbAlarm.SelectedValue = null;
                _cmbStatoAlarm.SelectedIndex = -1;
                _cmbUnit.SelectedIndex = -1;
                return;
            }
            conf.param = (ChemistStruct.ConfAllarm_PAR_NAME)item.Value;
            conf.enable = (byte)_cmbStatoAlarm.SelectedIndex;

            Decimal dec_value = 0;
            // Text that fails to parse leaves the value at 0, so the threshold becomes 0 with no
            // message.
            Decimal.TryParse(_txtThreshold.Text, out dec_value);
            // The threshold is stored as a scaled integer plus its number of decimals, capped at
            // 4. For example, "12.5" gives threshold 125 with decim 1. "0.123456" is capped to 4
            // decimals, giving 1234.56, which the int cast cuts to 1234.
            int prec = GetDecimal(dec_value);
            if (prec > 4)
                prec = 4;
            conf.threshold = (int)(dec_value * (decimal)Math.Pow(10, prec));
            conf.decim = (byte)prec;
            // For CxHy, combo index 0 stores unit 0 and any other index stores 6. Other parameters
            // store the index itself.
            if (conf.param == ChemistStruct.ConfAllarm_PAR_NAME.CxHy)
                conf.unit = (byte)(_cmbUnit.SelectedIndex == 0 ? 0 : 6);
            else
                conf.unit = (byte)(_cmbUnit.SelectedIndex);
        }
        /// <summary>
        /// Counts decimal places by multiplying by 10 until the value has no fraction. For example,
        /// 3.14 → 31.4 → 314 returns 2. Trailing zeros do not count, so 12.50 returns 1, and
        /// negative values work the same way. Recursion depth is bounded by decimal's own scale.
        /// </summary>
        private byte GetDecimal(decimal value)
        {
            byte ret = 0;
            if (Math.Truncate(value) != value)
            {
                ret = (byte)(GetDecimal(value * 10) + 1);
            }
            return ret;
        }

        /// <summary>
        /// Returns true when the caller may proceed without saving: nothing was ever read, or the
        /// user answered No. When the user answered Yes and validation passed, it starts the save
        /// and returns false; failed validation and Cancel also return false.
        /// </summary>
        private bool CheckSaveData()
        {
            if (_original_chemist_data == null)
            {
                return true;
            }
            switch (MessageBox.Show(LanguageManager.GetTextFromID("1059"), LanguageManager.GetTextFromID("1037"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
            {
                case DialogResult.Yes:
                    // A failed fill has already shown its own message, and may have left
                    // `_chemist_data` partly updated.
                    if (!FillDataStruct()) return false;
                    StartSetChemistInfo();
                    return false;
                case DialogResult.No:
                    return true;
                case DialogResult.Cancel:
                    return false;
                default:
                    return true;

            }
        }

        /// <summary>
        /// Writes to the device only the sections that differ from the read copy, so
        /// `_original_chemist_data` must not be null here. `_ret &amp;=` still runs every later
        /// write after a failure, and one summary message reports whether all attempted writes
        /// succeeded.
        /// </summary>
        public bool SaveToChemist()
        {
            bool _ret = true;

            // Verifico che siano stati modificati alcuni dati per evitare upload a vuoto.
            if (CopyStruct<ChemistStruct.ConfigNoOperator>.IsEqual(_chemist_data._ConfigNoOperator, _original_chemist_data._ConfigNoOperator) == false ||
                CopyStruct<ChemistStruct.ConfigOperator>.IsEqual(_chemist_data._ConfigOperator, _original_chemist_data._ConfigOperator) == false)
            {
                _ret &= _chemist_data.ChemistConfigNoOperatorWrite(this._chemist_comm);
                _ret &= _chemist_data.ChemistConfigWrite(this._chemist_comm);
            }
            if (CopyStruct<ChemistStruct.StringHeaderPrint>.IsEqual(_chemist_data._StringHeaderPrint, _original_chemist_data._StringHeaderPrint) == false)
            {
                _ret &= _chemist_data.ChemistStringHeaderPrintWrite(_chemist_comm);
            }
            if (CopyStruct<ChemistStruct.StringOperator>.IsEqual(_chemist_data._StringOperator, _original_chemist_data._StringOperator) == false)
            {
                _ret &= _chemist_data.ChemistStringOperatorWrite(_chemist_comm);
            }
            if (CopyStruct<ChemistStruct.StringService>.IsEqual(_chemist_data._StringService, _original_chemist_data._StringService) == false)
            {
                _ret &= _chemist_data.ChemistStringServiceWrite(_chemist_comm);
            }
            if (CopyStruct<ChemistStruct.StringPresentationNorm>.IsEqual(_chemist_data._StringPresentationNorm, _original_chemist_data._StringPresentationNorm) == false)
            {
                _ret &= _chemist_data.ChemistStringPresentationNormWrite(_chemist_comm);
            }
            if (CopyStruct<ChemistStruct.StringPresentationMagg>.IsEqual(_chemist_data._StringPresentationMagg, _original_chemist_data._StringPresentationMagg) == false)
            {
                _ret &= _chemist_data.ChemistStringPresentationmaggWrite(_chemist_comm);
            }

            // Each fuel slot is compared and written on its own, by index. An unchanged slot
            // causes no traffic.
            for (int _i_fuel = 0; _i_fuel < 32; _i_fuel++)
            {
                if (CopyStruct<ChemistStruct.CoefUNI10389>.IsEqual(_chemist_data._CoefUNI10389[_i_fuel], _original_chemist_data._CoefUNI10389[_i_fuel]) == false)
                {
                    _ret &= _chemist_data.ChemistCoefUNI10389Write(_chemist_comm, _i_fuel);
                }
            }
            if (CopyStruct<ChemistStruct.Maintenance>.IsEqual(_chemist_data._Maintenance, _original_chemist_data._Maintenance) == false)
            {
                _ret &= _chemist_data.ChemistMaintenanceWrite(this._chemist_comm);
            }
            if (CopyStruct<ChemistStruct.ConfAllAllarm>.IsEqual(_chemist_data._ConfAllAllarm, _original_chemist_data._ConfAllAllarm) == false)
            {
                _ret &= _chemist_data.ChemistConfAllarmWrite(this._chemist_comm);
            }

            if (_ret)
                MessageBox.Show(LanguageManager.GetTextFromID("1036"), LanguageManager.GetTextFromID("1037"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show(LanguageManager.GetTextFromID("1060"), LanguageManager.GetTextFromID("1037"), MessageBoxButtons.OK, MessageBoxIcon.Stop);

            return _ret;
        }

        private bool CheckEEPROMVersion()
        {

            // A negative version value is treated as invalid.
            if (_chemist_data.version < 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Enables the UI only for trademark codes in `trademarks`. For an unknown code, guests are
        /// disconnected and the connect button is reset. Other security levels keep the connection
        /// but get a warning and `_trade_mark_ok` set to false. The guest branch does not touch
        /// `_trade_mark_ok`.
        /// </summary>
        private void CheckTradeMark()
        {

            if (!trademarks.Contains(_chemist_data.trademark))
            {
                EnableButtons(false);
                if (_security_level == SECURITYLEVEL.GUEST)
                {
                    MessageBox.Show(LanguageManager.GetTextFromID("1143"), LanguageManager.GetTextFromID("1142"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    this.CloseChemistComm();
                    btnConnect.Value = false;

                }
                else
                {
                    MessageBox.Show(LanguageManager.GetTextFromID("1141"), LanguageManager.GetTextFromID("1142"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _trade_mark_ok = false;

                }
            }
            else
            {
                EnableButtons(true);
                _trade_mark_ok = true;
            }

        }

        /// <summary>
        /// Toggles the buttons and their matching toolbar entries together, so the two stay in
        /// step.
        /// </summary>
        private void EnableButtons(bool value)
        {
            this.toolStrumenti.Enabled = value;
            this.btnConfig.Enabled = value;
            this.btnTesti.Enabled = value;
            this.btnCombustibili.Enabled = value;
            this.btnAllarmi.Enabled = value;
            this.btnAnalisi.Enabled = value;
            this.toolImpostazioni.Enabled = value;
            this.toolTesti.Enabled = value;
            this.toolCombustibili.Enabled = value;
            this.toolAllarmi.Enabled = value;
            this.toolAnalisi.Enabled = value;

        }

        /// <summary>
        /// True only when all eleven section read flags are set, that is, when every section has
        /// been read at least once.
        /// </summary>
        private bool ReadConfigurationOk()
        {
            return _readConfigNoOperator && _readConfigOperator && _readCoefUNI10389 && _readConfAllarm && _readStringHeaderPrint && _readStringOperator && _readStringService && _readStringPresentationNorm && _readStringPresentationMagg && _readMaintenance && _readSensors;
        }

    }
}
