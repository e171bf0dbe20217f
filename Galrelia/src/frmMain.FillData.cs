/*
 * Copies the device configuration held in _chemist_data into the main form's controls after it has
 * been read from the instrument. FillDataFields is the entry point: it moves itself onto the UI
 * thread, loads the configuration, fills every tab, and then stores a snapshot of the data and
 * clears the modified flags. SetGasControlView decides which per-sensor unit combos and
 * O2-reference boxes are shown and tags each one with a gas family from GasTypeTag. FillDataCombo,
 * FillDataText, GetO2TextInput and GetComboUnit then find controls by those tags, so the tags must
 * be set before any of them run. The two convertID helpers translate unit indices between the
 * CONCENTRAZIONE and CONCENTRAZIONE_CxHy lists.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;


namespace Galrelia
{
	public partial class frmMain : System.Windows.Forms.Form
	{
		/// <summary>
		/// Fills all configuration controls from _chemist_data. It can be called from any thread,
		/// returns early after a failed configuration read, and logs any exception without
		/// rethrowing. Controls set before the failure keep their new values, and the snapshot and
		/// flag reset at the end are then skipped.
		/// </summary>
		private void FillDataFields()
		{
			// Invoke blocks until the re-entrant call on the UI thread has finished, so the caller
			// sees a completed fill. The return stops the work from running a second time on the
			// calling thread.
			if (this.InvokeRequired)
			{
				_FillDataFields del = new _FillDataFields(FillDataFields);
				this.Invoke(del);
				return;
			}
			try
			{
				// When the read fails, the user is warned, the communication is closed, and no
				// control is touched.
				if (!ReadConfigurationOk())
				{
					System.Windows.Forms.MessageBox.Show(LanguageManager.GetTextFromID("1001"), LanguageManager.GetTextFromID("1005"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
					CloseChemistComm();
					return;
				}
				this.lblVersioneEEP.Text = string.Format("{0}", _chemist_data.version);
				// The hardware byte is shown as two hex digits, so 10 displays as "0x0A".
				this.lblVersioneHW.Text = string.Format("0x{0:X2}", _chemist_data.hardware);
				this.lblVersioneFW.Text = _chemist_data.firmware;
				this.lblProtocol.Text = _chemist_data.protocol;
				this.txtSeriale.Text = _chemist_data.nseriale;
				this.txtPassword.Text = _chemist_data.password;
				this.cmbModel.Text = _chemist_data.model;
				lblModello.Text = cmbModel.Text;

				this.chkPresentazione.Checked = _chemist_data.PresGalrelia == 1;
				// Both 1 and 255 count as Bluetooth enabled.
				this.chkBluetooth.Checked = ((_chemist_data.bluetooth == 1) || (_chemist_data.bluetooth == 255));

				chkStampaNormative.Checked = _chemist_data._ConfigNoOperator.standard == 1;

				cmbLingua.Items.Clear();
				cmbLingua.Items.AddRange(_lingue_dispositivo.ToArray());

				// A negative language code, or a code that no entry matches, leaves the combo
				// without a selection.
				if (_chemist_data.language >= 0)
				{
					foreach (Communication.LinguaDispositivo l in _lingue_dispositivo)
					{
						if (l.CodiceLingua == _chemist_data.language)
						{
							cmbLingua.SelectedItem = l;
							break;
						}
					}
				}
				string[] operators;
				int sec = 0;
				DateTime Maint = DateTime.MinValue;
				// A day of 0 means no maintenance date is stored, and the text box keeps its
				// previous content.
				if (_chemist_data.Maintenance_LastDay > 0)
				{
					try
					{
						// The stored year is an offset from 2000. An impossible day or month makes
						// the DateTime constructor throw, and the empty catch leaves the text
						// unchanged.
						Maint = new DateTime(2000 + _chemist_data.Maintenance_LastYrs, _chemist_data.Maintenance_LastMth, _chemist_data.Maintenance_LastDay);
						txtManutenzione.Text = Maint.ToShortDateString();
					}
					catch
					{
					}
				}

				try
				{
					// Working time is stored in seconds. TotalHours is not capped at 24, so 9000 s
					// displays as "2h 30min" and 90000 s displays as "25h 0min".
					sec = (int)_chemist_data.Maintenance_WorkSec;
					System.TimeSpan op = new TimeSpan(0, 0, sec);
					txtOreFunzionamento.Text = string.Format("{0}h {1}min", (int)op.TotalHours, op.Minutes);
				}
				catch
				{
				}

				chkDiluitor.Checked = _chemist_data._ConfigNoOperator.diluitor == 1;
				// Only the unchecked case changes Enabled. When the box is checked, the mode and
				// threshold controls keep whatever Enabled state they already had.
				if (!chkDiluitor.Checked)
				{
					cmbDiluitorMode.Enabled = txtDiluitorThres.Enabled = false;
				}
				cmbRetailer.SelectedValue = _chemist_data._ConfigNoOperator.retailer;
				// gas_pos is a bit mask with one bit per sensor position, bit 0 being position 1.
				// For example, 0x05 checks positions 1 and 3.
				this.chkGasPos1.Checked = (_chemist_data._ConfigNoOperator.gas_pos & 0x01) != 0;
				this.chkGasPos2.Checked = (_chemist_data._ConfigNoOperator.gas_pos & 0x02) != 0;
				this.chkGasPos3.Checked = (_chemist_data._ConfigNoOperator.gas_pos & 0x04) != 0;
				this.chkGasPos4.Checked = (_chemist_data._ConfigNoOperator.gas_pos & 0x08) != 0;
				// The value must lie between the track bar's Minimum and Maximum. Otherwise the
				// setter throws, and the outer catch ends the whole fill at this point.
				this.trackContrasto.Value = _chemist_data._ConfigOperator.contrast;
				this.txtContrasto.Text = _chemist_data._ConfigOperator.contrast.ToString();
				if (_chemist_data._ConfigOperator.clock_EU < (uint)this.cmbClockEU.Items.Count)
				{
					this.cmbClockEU.SelectedIndex = (int)_chemist_data._ConfigOperator.clock_EU;
				}
				// A clock_EU value of 0 selects the US time format, and any other value clears it.
				_time_format_US = _chemist_data._ConfigOperator.clock_EU == 0;
				if (_chemist_data._ConfigOperator.buzzer < this.cmbBuzzer.Items.Count)
				{
					this.cmbBuzzer.SelectedIndex = _chemist_data._ConfigOperator.buzzer;
				}
				this.cmbOperatori.Items.Clear();
				// The array is kept for later, because its first three entries fill txtOperatore1
				// to txtOperatore3. It must therefore hold at least three names.
				operators = _chemist_data.GetOperators();
				this.cmbOperatori.Items.AddRange(operators);
				if (_chemist_data._ConfigOperator.operatore < this.cmbOperatori.Items.Count)
				{
					this.cmbOperatori.SelectedIndex = _chemist_data._ConfigOperator.operatore;
				}

				this.cmbCombustibileAttivo.Items.Clear();

				// Empty fuel names are skipped, but index still advances, so each Combustibile
				// keeps its slot number on the device. For example, the names {"A","","B"} give
				// combo items A and B with slots 0 and 2.
				List<string> combustibili = _chemist_data.GetNomiCombustibili();
				_combustibili.Clear();
				if (_combustibili != null)
				{
					int index = 0;
					foreach (string combu in combustibili)
					{
						if (combu != "")
						{
							_combustibili.Add(new Combustibile(combu, index));
							this.cmbCombustibileAttivo.Items.Add(combu);
						}
						index++;
					}
				}
				SetCombustibileAttivo(_chemist_data._ConfigOperator.combustible);

				txtTempoAutozero.Text = _chemist_data.Autozero.ToString();

				// _sensors_type must be filled before SetGasControlView and fillSettingsCmb run,
				// because both read it.
				_sensors_type[0] = (F24.F24TYPE)_chemist_data._ConfigOperator.type_gas1;
				_sensors_type[1] = (F24.F24TYPE)_chemist_data._ConfigOperator.type_gas2;
				_sensors_type[2] = (F24.F24TYPE)_chemist_data._ConfigOperator.type_gas3;
				_sensors_type[3] = (F24.F24TYPE)_chemist_data._ConfigOperator.type_gas4;

				// The order below matters. SetGasControlView sets the Tags that FillDataCombo and
				// FillDataText test, and fillSettingsCmb loads the items that FillDataCombo then
				// selects from.
				SetComboBoxLanguage();
				SetGasControlView(_chemist_data);

				// Memory positions are valid from 1 to 300. Any other value shows "1".
				if (_chemist_data._ConfigOperator.memory > 0 && _chemist_data._ConfigOperator.memory <= 300)
				{
					txtPosMemoria.Text = _chemist_data._ConfigOperator.memory.ToString();
				}
				else
				{
					txtPosMemoria.Text = "1";
				}
				// The last used position is zero-padded to three digits, so 7 shows as "007".
				// Values outside 1 to 300 leave the label unchanged.
				if (_chemist_data._ConfigOperator.memory_last <= 300 && _chemist_data._ConfigOperator.memory_last > 0)
				{
					int ID_CARIC_MAX = _chemist_data._ConfigOperator.memory_last;
					lblUltimaPosizione.Text = ID_CARIC_MAX.ToString("000");
				}

				fillSettingsCmb(cmbUnita1, this._sensors_type[0]);
				fillSettingsCmb(cmbUnita2, this._sensors_type[1]);
				fillSettingsCmb(cmbUnita3, this._sensors_type[2]);
				fillSettingsCmb(cmbUnita4, this._sensors_type[3]);

				FillDataCombo(cmbUnita1, _chemist_data);
				FillDataCombo(cmbUnita2, _chemist_data);
				FillDataCombo(cmbUnita3, _chemist_data);
				FillDataCombo(cmbUnita4, _chemist_data);
				this.cmbPressione.Items.Clear();
				this.cmbPressione.Items.AddRange(new object[] { "hPa", "Pa", "mbar", "mmH2O", "mmHg", "inH2O", "psi" });
				// The guard bound of 7 matches the seven pressure units added just above.
				if (_chemist_data._ConfigOperator.unit_P < 7)
				{
					this.cmbPressione.SelectedIndex = (int)_chemist_data._ConfigOperator.unit_P;
				}
				this.cmbTemperatura.Items.Clear();
				this.cmbTemperatura.Items.AddRange(new object[] { "°C", "°F" });
				if (_chemist_data._ConfigOperator.unit_T < 2)
				{
					this.cmbTemperatura.SelectedIndex = (int)_chemist_data._ConfigOperator.unit_T;
				}
				FillDataText(this.txtO2_Gas2, _chemist_data);
				FillDataText(this.txtO2_Gas3, _chemist_data);
				FillDataText(this.txtO2_Gas4, _chemist_data);
				chkRifO2.Checked = _chemist_data._ConfigOperator.analysis_O2Ref == 1;
				// Only values 0 to 2 change the selection. Any other value leaves the combo as it
				// was.
				switch (_chemist_data._ConfigOperator.auto_analysis)
				{
					case 0: this.cmbAnalisiAutomatica.SelectedIndex = 0; break;
					case 1: this.cmbAnalisiAutomatica.SelectedIndex = 1; break;
					case 2: this.cmbAnalisiAutomatica.SelectedIndex = 2; break;
				}
				this.SetAutoAnalisysFields(_chemist_data);
				// Altitude is stored in hundreds, so a stored value of 12 displays as "1200".
				this.txtAltitudine.Text = string.Format("{0}", _chemist_data._ConfigOperator.altitude * 100);
				this.txtUmidita.Text = _chemist_data._ConfigOperator.rh_air.ToString();
				string[] s_report = new string[] { LanguageManager.GetTextFromID("1165"), LanguageManager.GetTextFromID("1166"), LanguageManager.GetTextFromID("1167") };
				this.cmbModelloScontrino.Items.Clear();
				this.cmbModelloScontrino.Items.AddRange(s_report);
				if (_chemist_data._ConfigOperator.report_model < this.cmbModelloScontrino.Items.Count)
				{
					this.cmbModelloScontrino.SelectedIndex = _chemist_data._ConfigOperator.report_model;
				}
				this.txtNumScontrini.Text = _chemist_data._ConfigOperator.report_number.ToString();
				string[] s_diluitor = new string[] { LanguageManager.GetTextFromID("1176"), LanguageManager.GetTextFromID("1177"), LanguageManager.GetTextFromID("1178") };
				this.cmbDiluitorMode.Items.Clear();
				this.cmbDiluitorMode.Items.AddRange(s_diluitor);
				if (_chemist_data._ConfigOperator.diluitor_mode < this.cmbDiluitorMode.Items.Count)
				{
					this.cmbDiluitorMode.SelectedIndex = _chemist_data._ConfigOperator.diluitor_mode;
				}
				this.txtDiluitorThres.Text = _chemist_data._ConfigOperator.diluitor_thres.ToString();

				// The mode is applied only when it is below 2 and also within the combo's item
				// count. Otherwise the current selection stays.
				if (_chemist_data._ConfigOperator.thermal_pwr_mode >= 0 && _chemist_data._ConfigOperator.thermal_pwr_mode < 2
					&& _chemist_data._ConfigOperator.thermal_pwr_mode < cmbThPowMode.Items.Count)
				{
					cmbThPowMode.SelectedIndex = _chemist_data._ConfigOperator.thermal_pwr_mode;
				}
				if (_chemist_data._ConfigOperator.thermal_pwr_type >= 0 && _chemist_data._ConfigOperator.thermal_pwr_type < 2
					&& _chemist_data._ConfigOperator.thermal_pwr_type < cmbThPowType.Items.Count)
				{
					cmbThPowType.SelectedIndex = _chemist_data._ConfigOperator.thermal_pwr_type;
				}
				txtThPowEla.Text = _chemist_data._ConfigOperator.thermal_pwr_time.ToString();
				try
				{
					// An index outside the combo's items throws, and the empty catch leaves the
					// previous selection.
					cmbDeprimometro.SelectedIndex = (int)_chemist_data._ConfigOperator.DraftExtInlet;
				}
				catch { }
				// The NOx factor is stored in hundredths, so 125 shows as "1.25" using the current
				// culture's decimal separator.
				txtNOx_PERC.Text = string.Format("{0:0.00}", _chemist_data._ConfigOperator.NOx_fact / 100f);

				// Header and info-service lines are requested with numbers starting at 1, while
				// the presentation lines below start at 0.
				this.txtScontrino1.Text = _chemist_data.GetStringHeaderPrint(1);
				this.txtScontrino2.Text = _chemist_data.GetStringHeaderPrint(2);
				this.txtScontrino3.Text = _chemist_data.GetStringHeaderPrint(3);
				this.txtScontrino4.Text = _chemist_data.GetStringHeaderPrint(4);
				this.txtOperatore1.Text = operators[0];
				this.txtOperatore2.Text = operators[1];
				this.txtOperatore3.Text = operators[2];
				this.txtInfoService1.Text = _chemist_data.GetStringInfoService(1);
				this.txtInfoService2.Text = _chemist_data.GetStringInfoService(2);
				this.txtInfoService3.Text = _chemist_data.GetStringInfoService(3);
				this.txtPres1.Text = _chemist_data.GetStringPresentationNorm(0);
				this.txtPres2.Text = _chemist_data.GetStringPresentationNorm(1);
				this.txtPres3.Text = _chemist_data.GetStringPresentationNorm(2);
				this.txtPres4.Text = _chemist_data.GetStringPresentationNorm(3);
				this.txtPres5.Text = _chemist_data.GetStringPresentationNorm(4);
				this.txtPres6.Text = _chemist_data.GetStringPresentationNorm(5);
				this.txtPres7.Text = _chemist_data.GetStringPresentationNorm(6);
				this.txtPres8.Text = _chemist_data.GetStringPresentationNorm(7);
				this.txtPresM1.Text = _chemist_data.GetStringPresentationMagg(0);
				this.txtPresM2.Text = _chemist_data.GetStringPresentationMagg(1);
				this.txtPresM3.Text = _chemist_data.GetStringPresentationMagg(2);
				this.txtPresM4.Text = _chemist_data.GetStringPresentationMagg(3);
				
				//inserisco i dati nei campi comb
				LoadDataFieldsCombustibili();
				
				//inserisco i dati nei campi allarmi
				SetAllarme(cmbAlarm1, cmbStatoAlarm1, txtSogliaAlarm1, cmbUM1, _chemist_data._ConfAllAllarm.Conf_Allarm[0]);
				// Alarm rows 1 to 5 map to Conf_Allarm entries 0 to 4, so that array needs at
				// least five entries.
				SetAllarme(cmbAlarm2, cmbStatoAlarm2, txtSogliaAlarm2, cmbUM2, _chemist_data._ConfAllAllarm.Conf_Allarm[1]);
				SetAllarme(cmbAlarm3, cmbStatoAlarm3, txtSogliaAlarm3, cmbUM3, _chemist_data._ConfAllAllarm.Conf_Allarm[2]);
				SetAllarme(cmbAlarm4, cmbStatoAlarm4, txtSogliaAlarm4, cmbUM4, _chemist_data._ConfAllAllarm.Conf_Allarm[3]);
				SetAllarme(cmbAlarm5, cmbStatoAlarm5, txtSogliaAlarm5, cmbUM5, _chemist_data._ConfAllAllarm.Conf_Allarm[4]);

				// The snapshot is taken after every control has been filled and before
				// ClearFieldModified runs. It therefore matches what the form shows at the moment
				// the modified flags are reset.
				_original_chemist_data = new ChemistStruct();
				_original_chemist_data.CopyFromData(_chemist_data);

				// The handler is called directly with null sender and args, so it must not rely on
				// either.
				btnInfo_Click(null, null);

				CheckTradeMark();

				// A status of 0xFFFF disables the NMI reset button, and any other value enables
				// it.
				if (_chemist_data._Maintenance.status != 0xFFFF)
				{
					SetButtonEnabled(btnResetNMI, true);
				}
				else
				{
					SetButtonEnabled(btnResetNMI, false);
				}

				// This runs last so that every field set by code above ends up marked as
				// unmodified.
				ClearFieldModified(this);
			}
			catch (System.Exception ex)
			{
				Logger.AddLog(true,"FillDataFields", ex.Message);
			}
		}



		/// <summary>
		/// The CxHy sensor gets the CONCENTRAZIONE_CxHy unit list, and every other type gets
		/// CONCENTRAZIONE. Indices stored on the device refer to CONCENTRAZIONE, so the two
		/// convertID helpers translate between the lists.
		/// </summary>
		private void fillSettingsCmb(System.Windows.Forms.ComboBox cmb, F24.F24TYPE sensortype)
		{
			cmb.Items.Clear();
			if (sensortype == F24.F24TYPE.TYPE_CxHy)
				cmb.Items.AddRange(CONCENTRAZIONE_CxHy);
			else
				cmb.Items.AddRange(CONCENTRAZIONE);
		}

		/// <summary>
		/// A sensor counts as present when its type code lies from 4 to 30 inclusive.
		/// </summary>
		private bool SensorPresent(byte gas_type, ChemistStruct data)
		{
			if (gas_type >= 4 && gas_type < 31)
				return true;
			return false;
		}

		/// <summary>
		/// Resets every per-sensor control to greyed, hidden and untagged, then re-enables each
		/// position whose gas_pos bit is set. Present sensors are stacked downward 27 pixels apart,
		/// so hidden positions leave no gaps. For example, if only positions 1 and 3 are present,
		/// unit combo 3 sits one step below combo 1, and O2 box 3 takes the first slot. Position 1
		/// has no O2-reference box.
		/// </summary>
		private void SetGasControlView(ChemistStruct data)
		{
			lblGasSensor1.Text = "";
			lblGasSensor2.Text = "";
			lblGasSensor3.Text = "";
			lblGasSensor4.Text = "";
			lblGasSensor1.ForeColor = System.Drawing.SystemColors.ControlDark;
			lblGasSensor2.ForeColor = System.Drawing.SystemColors.ControlDark;
			lblGasSensor3.ForeColor = System.Drawing.SystemColors.ControlDark;
			lblGasSensor4.ForeColor = System.Drawing.SystemColors.ControlDark;
			labelGasSensor1.ForeColor = System.Drawing.SystemColors.ControlDark;
			labelGasSensor2.ForeColor = System.Drawing.SystemColors.ControlDark;
			labelGasSensor3.ForeColor = System.Drawing.SystemColors.ControlDark;
			labelGasSensor4.ForeColor = System.Drawing.SystemColors.ControlDark;
			labelGasSensor1.Visible = true;
			labelGasSensor2.Visible = true;
			labelGasSensor3.Visible = true;
			labelGasSensor4.Visible = true;
			lblUnita1.Visible = false;
			lblUnita2.Visible = false;
			lblUnita3.Visible = false;
			lblUnita4.Visible = false;
			cmbUnita1.Visible = false;
			cmbUnita2.Visible = false;
			cmbUnita3.Visible = false;
			cmbUnita4.Visible = false;
			lblO2_Gas2.Visible = false;
			lblO2_Gas3.Visible = false;
			lblO2_Gas4.Visible = false;
			txtO2_Gas2.Visible = false;
			txtO2_Gas3.Visible = false;
			txtO2_Gas4.Visible = false;
			// The Tags are cleared so that FillDataCombo, FillDataText and the Get helpers ignore
			// controls for absent sensors.
			txtO2_Gas2.Tag = null;
			txtO2_Gas3.Tag = null;
			txtO2_Gas4.Tag = null;
			cmbUnita1.Tag = null;
			cmbUnita2.Tag = null;
			cmbUnita3.Tag = null;
			cmbUnita4.Tag = null;

			// The unit rows start just below the temperature row, and the O2 rows start just below
			// chkRifO2. Each O2 label is placed 4 pixels lower than its text box.
			int top_label_1 = this.label17.Location.Y + this.label17.Height + 2;
			int top_cmb_1 = this.cmbTemperatura.Location.Y + this.cmbTemperatura.Height + 2;
			int top_label_2 = this.chkRifO2.Location.Y + chkRifO2.Height + 6;
			int top_cmb_2 = this.chkRifO2.Location.Y + chkRifO2.Height + 2;
			int separatore = 27;
			if ((data._ConfigNoOperator.gas_pos & 0x01) != 0)
			{
				this.lblGasSensor1.ForeColor = System.Drawing.SystemColors.ControlText;
				this.labelGasSensor1.ForeColor = System.Drawing.SystemColors.ControlText;
				this.lblGasSensor1.Text = F24.TYPEGasToString((F24.F24TYPE)data._ConfigOperator.type_gas1, LanguageManager);
				if (this.SensorPresent(data._ConfigOperator.type_gas1, data))
				{
					this.lblUnita1.Visible = true;
					this.cmbUnita1.Visible = true;
					// The label text comes from _sensors_type, while the Tag comes from data.
					// FillDataFields fills both from the same configuration.
					this.lblUnita1.Text = LanguageManager.GetTextFromID("0039") + " " + F24.TYPEGasToString(this._sensors_type[0], LanguageManager);
					this.cmbUnita1.Tag = this.GasTypeTag(data._ConfigOperator.type_gas1);
					this.lblUnita1.Top = top_label_1;
					this.cmbUnita1.Top = top_cmb_1;
					top_label_1 = top_label_1 + separatore;
					top_cmb_1 = top_cmb_1 + separatore;
					
				}
			}
			if ((data._ConfigNoOperator.gas_pos & 0x02) != 0)
			{
				this.lblGasSensor2.ForeColor = System.Drawing.SystemColors.ControlText;
				this.labelGasSensor2.ForeColor = System.Drawing.SystemColors.ControlText;
				this.lblGasSensor2.Text = F24.TYPEGasToString((F24.F24TYPE)data._ConfigOperator.type_gas2, LanguageManager);
				if (this.SensorPresent(data._ConfigOperator.type_gas2, data))
				{
					this.lblUnita2.Visible = true;
					this.cmbUnita2.Visible = true;
					this.lblO2_Gas2.Visible = true;
					this.txtO2_Gas2.Visible = true;
					this.lblUnita2.Text = LanguageManager.GetTextFromID("0039") + " " + F24.TYPEGasToString(this._sensors_type[1], LanguageManager);
					this.lblO2_Gas2.Text = F24.TYPEGasToString(this._sensors_type[1], LanguageManager);
					this.cmbUnita2.Tag = this.GasTypeTag(data._ConfigOperator.type_gas2);
                    this.txtO2_Gas2.Tag = this.GasTypeTag(data._ConfigOperator.type_gas2);
					this.lblUnita2.Top = top_label_1;
					this.cmbUnita2.Top = top_cmb_1;
					this.lblO2_Gas2.Top = top_label_2;
					this.txtO2_Gas2.Top = top_cmb_2;
					top_label_1 = top_label_1 + separatore;
					top_cmb_1 = top_cmb_1 + separatore;
					top_label_2 = top_label_2 + separatore;
					top_cmb_2 = top_cmb_2 + separatore;
				}
			}
			if ((data._ConfigNoOperator.gas_pos & 0x04) != 0)
			{
				this.lblGasSensor3.ForeColor = System.Drawing.SystemColors.ControlText;
				this.labelGasSensor3.ForeColor = System.Drawing.SystemColors.ControlText;
				this.lblGasSensor3.Text = F24.TYPEGasToString((F24.F24TYPE)data._ConfigOperator.type_gas3, LanguageManager);
				if (this.SensorPresent(data._ConfigOperator.type_gas3, data))
				{
					this.lblUnita3.Visible = true;
					this.cmbUnita3.Visible = true;
					this.lblO2_Gas3.Visible = true;
					this.txtO2_Gas3.Visible = true;
					this.lblUnita3.Text = LanguageManager.GetTextFromID("0039") + " " + F24.TYPEGasToString(this._sensors_type[2], LanguageManager);
					this.lblO2_Gas3.Text = F24.TYPEGasToString(this._sensors_type[2], LanguageManager);
					this.cmbUnita3.Tag = this.GasTypeTag(data._ConfigOperator.type_gas3);
					this.txtO2_Gas3.Tag = this.GasTypeTag(data._ConfigOperator.type_gas3);
					this.lblUnita3.Top = top_label_1;
					this.cmbUnita3.Top = top_cmb_1;
					this.lblO2_Gas3.Top = top_label_2;
					this.txtO2_Gas3.Top = top_cmb_2;
					top_label_1 = top_label_1 + separatore;
					top_cmb_1 = top_cmb_1 + separatore;
					top_label_2 = top_label_2 + separatore;
					top_cmb_2 = top_cmb_2 + separatore;
				}
			}
			if ((data._ConfigNoOperator.gas_pos & 0x08) != 0)
			{
				this.lblGasSensor4.ForeColor = System.Drawing.SystemColors.ControlText;
				this.labelGasSensor4.ForeColor = System.Drawing.SystemColors.ControlText;
				this.lblGasSensor4.Text = F24.TYPEGasToString((F24.F24TYPE)data._ConfigOperator.type_gas4, LanguageManager);
				if (this.SensorPresent(data._ConfigOperator.type_gas4, data))
				{
					this.lblUnita4.Visible = true;
					this.cmbUnita4.Visible = true;
					this.lblO2_Gas4.Visible = true;
					this.txtO2_Gas4.Visible = true;
					this.lblUnita4.Text = LanguageManager.GetTextFromID("0039") + " " + F24.TYPEGasToString(this._sensors_type[3], LanguageManager);
					this.lblO2_Gas4.Text = F24.TYPEGasToString(this._sensors_type[3], LanguageManager);
					this.cmbUnita4.Tag = this.GasTypeTag(data._ConfigOperator.type_gas4);
					this.txtO2_Gas4.Tag = this.GasTypeTag(data._ConfigOperator.type_gas4);
					this.lblUnita4.Top = top_label_1;
					this.cmbUnita4.Top = top_cmb_1;
					this.lblO2_Gas4.Top = top_label_2;
					this.txtO2_Gas4.Top = top_cmb_2;
					top_label_1 = top_label_1 + separatore;
					top_cmb_1 = top_cmb_1 + separatore;
					top_label_2 = top_label_2 + separatore;
					top_cmb_2 = top_cmb_2 + separatore;
				}
			}
		}

		/// <summary>
		/// Collapses sensor variants to one representative type per family, which is then stored as
		/// a control Tag. For example, TYPE_CO_LOW_DIL becomes TYPE_CO, and every NO and NO2
		/// variant becomes TYPE_NO2. Types not listed map to TYPE_DUMMY.
		/// </summary>
		private F24.F24TYPE GasTypeTag(byte gas)
		{
			switch ((F24.F24TYPE)gas)
			{
				case F24.F24TYPE.TYPE_T_RTD:
				case F24.F24TYPE.TYPE_T_TcK:
					return F24.F24TYPE.TYPE_T_RTD;
				case F24.F24TYPE.TYPE_P_DIFF:
				case F24.F24TYPE.TYPE_P_LOW:
					return F24.F24TYPE.TYPE_P_DIFF;
				case F24.F24TYPE.TYPE_O2:
					return F24.F24TYPE.TYPE_O2;
				case F24.F24TYPE.TYPE_CO:
				case F24.F24TYPE.TYPE_CO_DIL:
				case F24.F24TYPE.TYPE_CO_LOW:
				case F24.F24TYPE.TYPE_CO_LOW_DIL:
				case F24.F24TYPE.TYPE_CO_20000:
				case F24.F24TYPE.TYPE_CO_20000_DIL:
				case F24.F24TYPE.TYPE_CO_100000:
					return F24.F24TYPE.TYPE_CO;
				case F24.F24TYPE.TYPE_NO:
				case F24.F24TYPE.TYPE_NO_LOW:
				case F24.F24TYPE.TYPE_NO2:
				case F24.F24TYPE.TYPE_NO2_LOW:
					return F24.F24TYPE.TYPE_NO2;
				case F24.F24TYPE.TYPE_SO2:
				case F24.F24TYPE.TYPE_SO2_LOW:
					return F24.F24TYPE.TYPE_SO2;
				case F24.F24TYPE.TYPE_CxHy:
					return F24.F24TYPE.TYPE_CxHy;
				case F24.F24TYPE.TYPE_CO2IR:
					return F24.F24TYPE.TYPE_CO2IR;
				case F24.F24TYPE.TYPE_DUMMY:
					return F24.F24TYPE.TYPE_DUMMY;
				default:
					return F24.F24TYPE.TYPE_DUMMY;
			}
		}

		/// <summary>
		/// Scans all four entries of _sensors_type and returns true if any one equals gas.
		/// </summary>
		private bool ExistGas(F24.F24TYPE gas)
		{
			bool exist = false;
			for (int i = 0; i < _sensors_type.Length; i++)
				if (_sensors_type[i] == gas)
					exist = true;
			return exist;
		}

		/// <summary>
		/// Sets the unit selection of one per-sensor combo according to its Tag, and does nothing
		/// for an untagged combo. The O2 and CO2IR combos get their own CONCENTRAZIONE_O2 list with
		/// the first item selected. The other families select the stored unit index when it is
		/// below 7. A tag matching no case, such as TYPE_DUMMY, leaves the combo untouched.
		/// </summary>
		private void FillDataCombo(System.Windows.Forms.ComboBox cmb, ChemistStruct data)
		{
			if (cmb.Tag == null)
				return;
			switch ((F24.F24TYPE)cmb.Tag)
			{
                case F24.F24TYPE.TYPE_CalcNOx:
                case F24.F24TYPE.TYPE_CalcNOx_LOW:
                case F24.F24TYPE.TYPE_TrueNOx:
                case F24.F24TYPE.TYPE_TrueNOx_LOW:
                case F24.F24TYPE.TYPE_SPEED_GAS:
				case F24.F24TYPE.TYPE_Iion:
					break;
				case F24.F24TYPE.TYPE_O2:
				case F24.F24TYPE.TYPE_CO2IR:
					cmb.Items.Clear();
					cmb.Items.AddRange(CONCENTRAZIONE_O2);
					cmb.SelectedIndex = 0;
					break;
				case F24.F24TYPE.TYPE_CO:
				case F24.F24TYPE.TYPE_CO_DIL:
				case F24.F24TYPE.TYPE_CO_LOW:
				case F24.F24TYPE.TYPE_CO_LOW_DIL:
				case F24.F24TYPE.TYPE_CO_20000:
				case F24.F24TYPE.TYPE_CO_20000_DIL:
				case F24.F24TYPE.TYPE_CO_100000:
					// The guard reads _chemist_data, but the index comes from data. FillDataFields
					// passes the same object for both.
					if (_chemist_data._ConfigOperator.unit_CO < 7)
						cmb.SelectedIndex = (int)data._ConfigOperator.unit_CO;
					break;
				case F24.F24TYPE.TYPE_NO:
				case F24.F24TYPE.TYPE_NO_LOW:
				case F24.F24TYPE.TYPE_NO2:
				case F24.F24TYPE.TYPE_NO2_LOW:
					if (_chemist_data._ConfigOperator.unit_NO2 < 7)
						cmb.SelectedIndex = (int)data._ConfigOperator.unit_NO2;
					break;
				case F24.F24TYPE.TYPE_SO2:
				case F24.F24TYPE.TYPE_SO2_LOW:
					if (_chemist_data._ConfigOperator.unit_SO2 < 7)
						cmb.SelectedIndex = (int)data._ConfigOperator.unit_SO2;
					break;
				case F24.F24TYPE.TYPE_CxHy:
					if (_chemist_data._ConfigOperator.unit_CxHy < 7)
						cmb.SelectedIndex = convertIDForCONCENTRAZIONE_CxHy(data._ConfigOperator.unit_CxHy);
					break;
			}
		}

		/// <summary>
		/// Shows the O2 reference for the family in the box's Tag. Values are stored in tenths of a
		/// percent, so 60 shows as "6.0". An untagged box, or a tag with no case, is left
		/// unchanged.
		/// </summary>
		private void FillDataText(TextInput txt, ChemistStruct data)
		{
			if (txt.Tag == null)
				return;
			switch ((F24.F24TYPE)txt.Tag)
			{
				case F24.F24TYPE.TYPE_CO:
				case F24.F24TYPE.TYPE_CO_DIL:
				case F24.F24TYPE.TYPE_CO_LOW:
				case F24.F24TYPE.TYPE_CO_LOW_DIL:
				case F24.F24TYPE.TYPE_CO_20000:
				case F24.F24TYPE.TYPE_CO_20000_DIL:
				case F24.F24TYPE.TYPE_CO_100000:
					txt.Text = string.Format("{0:0.0}", data._ConfigOperator.O2ref_CO / 10f);
					break;
				case F24.F24TYPE.TYPE_NO:
				case F24.F24TYPE.TYPE_NO_LOW:
				case F24.F24TYPE.TYPE_NO2:
				case F24.F24TYPE.TYPE_NO2_LOW:
					txt.Text = string.Format("{0:0.0}", data._ConfigOperator.O2ref_NO2 / 10f);
					break;
				case F24.F24TYPE.TYPE_SO2:
				case F24.F24TYPE.TYPE_SO2_LOW:
					txt.Text = string.Format("{0:0.0}", data._ConfigOperator.O2ref_SO2 / 10f);
					break;
				case F24.F24TYPE.TYPE_CxHy:
					txt.Text = string.Format("{0:0.0}", data._ConfigOperator.O2ref_CxHy / 10f);
					break;
				case F24.F24TYPE.TYPE_CO2IR:
					txt.Text = string.Format("{0:0.0}", data._ConfigOperator.O2ref_CO2IR / 10f);
					break;
			}
		}

		/// <summary>
		/// Takes an index into CONCENTRAZIONE and returns the position of the same string in
		/// CONCENTRAZIONE_CxHy. For example, if CONCENTRAZIONE[3] equals CONCENTRAZIONE_CxHy[1], 3
		/// returns 1. The result is 0 when the index is out of range or no string matches.
		/// </summary>
		private int convertIDForCONCENTRAZIONE_CxHy(int toConvert)
		{
			int ID_Found = 0;
			if (toConvert < CONCENTRAZIONE.Length && toConvert > -1) {
				string ConcFound = CONCENTRAZIONE[toConvert];
				for (int i = 0; i < CONCENTRAZIONE_CxHy.Length; i++) {
					if (ConcFound.CompareTo(CONCENTRAZIONE_CxHy[i])==0) {
						ID_Found = i;
						break;
					}
				}
			}
			return ID_Found;
		}

		/// <summary>
		/// Does the reverse of convertIDForCONCENTRAZIONE_CxHy, taking a CxHy-list position to the
		/// index of the same string in CONCENTRAZIONE. The result is 0 when no string matches.
		/// </summary>
		private int convertIDForCONCENTRAZIONE(int toConvert)
		{
			int ID_Found = 0;
			if (toConvert < CONCENTRAZIONE.Length && toConvert > -1) {
				string ConcFound = CONCENTRAZIONE_CxHy[toConvert];
				for (int i = 0; i < CONCENTRAZIONE.Length; i++) {
					if (ConcFound.CompareTo(CONCENTRAZIONE[i])==0) {
						ID_Found = i;
						break;
					}
				}
			}
			return ID_Found;
		}

		/// <summary>
		/// Parses every O2 box whose Tag equals type and stores the value in tenths, so "6.5"
		/// becomes 65 and "6.55" truncates to 65. When several boxes match, the later one
		/// overwrites the earlier. The method returns false at the first matching box that fails to
		/// parse. If no box matches, ret_value is unchanged and the result is true. A value above
		/// 25.5 makes the decimal-to-byte conversion throw OverflowException.
		/// </summary>
		private bool GetO2TextInput(F24.F24TYPE type, ref byte ret_value)
		{
			decimal tmp_v;
			tmp_v = 0;
			if (this.txtO2_Gas2.Tag != null && (F24.F24TYPE)this.txtO2_Gas2.Tag == type)
			{
				if (decimal.TryParse(this.txtO2_Gas2.Text, out tmp_v))
					ret_value = (byte)(tmp_v * 10);
				else
					return false;
			}
			if (this.txtO2_Gas3.Tag != null && (F24.F24TYPE)this.txtO2_Gas3.Tag == type)
			{
				if (decimal.TryParse(this.txtO2_Gas3.Text, out tmp_v))
					ret_value = (byte)(tmp_v * 10);
				else
					return false;
			}
			if (this.txtO2_Gas4.Tag != null && (F24.F24TYPE)this.txtO2_Gas4.Tag == type)
			{
				if (decimal.TryParse(this.txtO2_Gas4.Text, out tmp_v))
					ret_value = (byte)(tmp_v * 10);
				else
					return false;
			}
			return true;
		}

		/// <summary>
		/// Reads the unit selection from whichever unit combo is tagged with type, and the last
		/// matching combo wins. idx starts at 255, so value changes only if a match gives an index
		/// below CONCENTRAZIONE.Length. That condition also excludes an unselected non-CxHy combo,
		/// whose -1 becomes 255, as long as the list has fewer than 255 entries.
		/// </summary>
		private void GetComboUnit(F24.F24TYPE type, ref byte value)
		{
			byte idx = 0xFF;
			if (this.cmbUnita1.Tag != null && (F24.F24TYPE)this.cmbUnita1.Tag == type)
			{
				idx = getCMBIndex(cmbUnita1, type, value);
			}
			if (this.cmbUnita2.Tag != null && (F24.F24TYPE)this.cmbUnita2.Tag == type)
			{
				idx = getCMBIndex(cmbUnita2, type, value);
			}
			if (this.cmbUnita3.Tag != null && (F24.F24TYPE)this.cmbUnita3.Tag == type)
			{
				idx = getCMBIndex(cmbUnita3, type, value);
			}
			if (this.cmbUnita4.Tag != null && (F24.F24TYPE)this.cmbUnita4.Tag == type)
			{
				idx = getCMBIndex(cmbUnita4, type, value);
			}
			if (idx < CONCENTRAZIONE.Length && idx > -1)
				value = idx;
		}

		/// <summary>
		/// For CxHy, the combo position is converted back to a CONCENTRAZIONE index, and the
		/// incoming value is kept when nothing is selected. For all other types, SelectedIndex is
		/// returned directly, with -1 wrapping to 255.
		/// </summary>
		private byte getCMBIndex(System.Windows.Forms.ComboBox cmb, F24.F24TYPE type, byte value)
		{
			byte idx = 0;

			if (type == F24.F24TYPE.TYPE_CxHy)
			{
				if (cmb.SelectedIndex != -1)
				{
					idx = (byte)convertIDForCONCENTRAZIONE(cmb.SelectedIndex);
				}
				else
					idx = value;
			}
			else
				idx = (byte)cmb.SelectedIndex;

			return (idx);
		}
		
		/// <summary>
		/// Returns true only when the first UNI10389 coefficient entry has pattern 162, a number
		/// other than 255 and a version of at least 1. A null object or a null array gives false.
		/// An exception, such as indexing an empty array, is swallowed and also gives false.
		/// </summary>
		private bool ShowGasDry(ChemistStruct data)
		{
			bool gas_dry = false;
			try
			{
				if (data != null && data._CoefUNI10389 != null && data._CoefUNI10389[0].pattern == 162 && data._CoefUNI10389[0].number != 255 && data._CoefUNI10389[0].version >= 1)
					gas_dry = true;
			}
			catch (System.Exception)
			{
			}
			return gas_dry;
		}
	}
}
