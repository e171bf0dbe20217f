/*
 * Handles part of the main form's option settings: checkbox and combo-box handlers enable, disable
 * or hide dependent controls for the Diluitor, automatic analysis and ThPow settings. The
 * auto-analysis handler first writes the chosen mode into the shared _chemist_data and then
 * refreshes the controls from that data. SetConfigVersion reads the device's version, pattern and
 * firmware string from _chemist_data and sets the global Config flags CASPER, PITOT and
 * SHOW_PITOT. It moves itself onto the UI thread when called from another thread. The file also
 * converts the device DATE struct to a DateTime and disposes the form's components.
 */
namespace Galrelia
{
    using System;
    using System.Windows.Forms;
    using System.Management;
    using Rebex.Net;

    public partial class frmMain : Form
    {
        #region private

        /// <summary>
        /// Adds 2000 to the two-digit year and uses zero seconds, so a value of 25 becomes 2025. An
        /// out-of-range field, such as month 13 or day 0, makes the DateTime constructor throw. In
        /// that case the catch returns the default DateTime, which is January 1 of year 1 at
        /// midnight, rather than passing the error on.
        /// </summary>
        private System.DateTime DATEtoDate(ChemistStruct.DATE dt)
        {
            try
            {
                return new System.DateTime(dt.yer + 2000, dt.mth, dt.day, dt.hrs, dt.min, 0);
            }
            catch (Exception)
            {
                return new DateTime();
            }
        }

        void chkGasPos_CheckedChange()
        {
            UpdateGasPos();
            SetComboBoxLanguage();
            SetGasControlView(_chemist_data);
        }

        //メニューバー「オプション設定」->「分析器」->「希釈器」
        private void cmbDiluitorMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The threshold box is only changed while the Diluitor is checked. When it is
            // unchecked, chkDiluitor_CheckedChange has already disabled the box, and changing the
            // mode leaves it disabled.
            if (this.chkDiluitor.Checked == true)
            {
                if (this.cmbDiluitorMode.SelectedIndex == (int)DiluitorModeStruct.DifferentialVolume)
                {//差分測定の場合のみ
                    this.txtDiluitorThres.Enabled = true;			//差分測定プレート上限可変
                }
                else//通常測定の場合
                {
                    this.txtDiluitorThres.Enabled = false;		//差分測定プレート上限変更
                }
            }
        }

        private void cmbAnalisiAutomatica_SelectedIndexChanged(object sender, EventArgs e)
        {
            switch (this.cmbAnalisiAutomatica.SelectedIndex)
            {
                // The combo index maps straight to an AUTO_ANALYSIS value. Any other index, such
                // as -1 when nothing is selected, leaves auto_analysis unchanged, but the fields
                // are still refreshed from the stored value.
                case 0:
                    _chemist_data._ConfigOperator.auto_analysis = (byte)ChemistStruct.AUTO_ANALYSIS.NOT_USE;
                    break;
                case 1:
                    _chemist_data._ConfigOperator.auto_analysis = (byte)ChemistStruct.AUTO_ANALYSIS.INTERVAL;
                    break;
                case 2:
                    _chemist_data._ConfigOperator.auto_analysis = (byte)ChemistStruct.AUTO_ANALYSIS.TIME_AT_SET;
                    break;
            }
            SetAutoAnalisysFields(_chemist_data);
        }
        /// <summary>
        /// Sets the controls only from data. NOT_USE disables printing and the interval box and
        /// resets its text to 120. INTERVAL shows the editable interval. TIME_AT_SET shows
        /// auto_time_bim with text editing off while the box itself stays enabled. Any other stored
        /// value leaves the controls as they were.
        /// </summary>
        private void SetAutoAnalisysFields(ChemistStruct data)
        {
            switch (data._ConfigOperator.auto_analysis)
            {
                case (int)ChemistStruct.AUTO_ANALYSIS.NOT_USE:
                    this.chkStampaAnalisi.Enabled = false;
                    this.txtIntervalloAnalisi.TextEnabled = false;
                    this.txtIntervalloAnalisi.Text = "120";
                    this.txtIntervalloAnalisi.Enabled = false;
                    break;
                case (int)ChemistStruct.AUTO_ANALYSIS.INTERVAL:
                    this.chkStampaAnalisi.Enabled = true;
                    // The print box is checked only when auto_printer equals ANA.YES; any other
                    // value unchecks it.
                    this.chkStampaAnalisi.Checked = (data._ConfigOperator.auto_printer == (int)ChemistStruct.ANA.YES);
                    this.txtIntervalloAnalisi.TextEnabled = true;
                    this.txtIntervalloAnalisi.Text = data.IntervalloAutoanalisi.ToString();
                    this.txtIntervalloAnalisi.Enabled = true;
                    break;
                case (int)ChemistStruct.AUTO_ANALYSIS.TIME_AT_SET://バッチ測定
                    {
                        this.chkStampaAnalisi.Enabled = true;
                        this.chkStampaAnalisi.Checked = (data._ConfigOperator.auto_printer == (int)ChemistStruct.ANA.YES);
                        this.txtIntervalloAnalisi.TextEnabled = false;
                        this.txtIntervalloAnalisi.Text = data._ConfigOperator.auto_time_bim.ToString();
                        this.txtIntervalloAnalisi.Enabled = true;
                    }
                    break;
            }
        }

        private void toolStrumenti_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Read-only pass-through of the port reported by _chemist_comm.
        /// </summary>
        public string CurrentComPort
        {
            get { return _chemist_comm.CurrentComPort; }
        }


        #endregion
        private void cmbThPowMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            // In AUTO mode only the type selector and its label appear; txtThPowEla stays hidden
            // until cmbThPowType picks something other than NO_USE. Any other mode hides all four
            // controls.
            if (this.cmbThPowMode.SelectedIndex == (int)ConstThPowMode.AUTO)
            {
                label86.Visible = cmbThPowType.Visible = true;
                label62.Visible = txtThPowEla.Visible = false;
            }
            else
            {
                label86.Visible = cmbThPowType.Visible = false;
                label62.Visible = txtThPowEla.Visible = false;
            }
        }
        private void cmbThPowType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.cmbThPowType.SelectedIndex == (int)ConstThPowType.NO_USE)
            {
                label62.Visible = txtThPowEla.Visible = false;
            }
            else
            {
                label62.Visible = txtThPowEla.Visible = true;
            }
        }

        #region delegate

        /// <summary>
        /// Off the UI thread it re-runs itself through Invoke, which waits until the UI thread has
        /// finished, so the Config flags are already set when the caller continues.
        /// </summary>
        private void SetConfigVersion()
        {
            if (this.InvokeRequired == true)
            {//受信データ処理スレッドから操作する場合
                _SetConfigVersion _DelegateFunc = new _SetConfigVersion(SetConfigVersion);
                this.Invoke(_DelegateFunc, null);
            }
            else
            {//コネクトスレッドから操作する場合
             // 機器バージョンの設定
                byte version = this._chemist_data._ConfigNoOperator.version;
                byte pattern = this._chemist_data._ConfigNoOperator.pattern;
                // The firmware string must have exactly two hexadecimal parts split by a dot. For
                // example, "1.08" gives major 1 and minor 8, so device_version_now is 1*256+8 =
                // 264. Any other shape, or a part that is not hex, leaves device_version_now at 0,
                // because it is only assigned after both parts parse.
                string[] str_firm = this._chemist_data.firmware.Split('.');
                int device_version_minor = 0;
                int device_version_major = 0;
                int device_version_now = 0;
                if (str_firm.Length == 2)
                {//形式でチェックしている
                    try
                    {
                        device_version_major = Convert.ToInt32(str_firm[0], 16);
                        device_version_minor = Convert.ToInt32(str_firm[1], 16);
                        device_version_now = (device_version_major * 256) + device_version_minor;
                    }
                    catch (Exception)
                    {
                    }
                }

                // The pattern ranges 160–175 and 176–191 do not overlap. A pattern in neither
                // range leaves all three Config flags unchanged.
                if ((pattern >= 160) && (pattern <= 175))
                {//ETG2.4
                    Config.CASPER = false;
                    Config.PITOT = false;
                    Config.SHOW_PITOT = false;

                    // In this range PITOT needs version 4 or higher, any pattern except 160, and
                    // firmware 264 (hex "1.08") or newer. A firmware value of 0 from a failed
                    // parse never passes.
                    if ((version >= 4) && (pattern >= 161) && (device_version_now >= 264))
                    {
                        Config.PITOT = true;
                        Config.SHOW_PITOT = true;
                    }
                }
                if ((pattern >= 176) && (pattern <= 191))
                {//ETG2.8
                    Config.CASPER = true;
                    Config.PITOT = false;
                    Config.SHOW_PITOT = false;

                    // In this range version 2 or higher is enough; firmware is not checked.
                    if (version >= 2)
                    {
                        Config.PITOT = true;
                        Config.SHOW_PITOT = true;
                    }
                }

                SetUIVersion();
            }
        }

        private void SetUIVersion()
        {
        }

        #endregion
        private void chkDiluitor_CheckedChange()
        {
            if (this.chkDiluitor.Checked == true)
            {//has checked
                cmbDiluitorMode.Enabled = true;

                // On checking, the threshold is enabled only in DifferentialVolume mode.
                // Unchecking always disables both controls.
                if (cmbDiluitorMode.SelectedIndex == (int)DiluitorModeStruct.DifferentialVolume)
                {
                    this.txtDiluitorThres.Enabled = true;
                }
            }
            else
            {//no checked
                cmbDiluitorMode.Enabled = false;
                this.txtDiluitorThres.Enabled = false;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components is null when the designer created none; base.Dispose runs in either case.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
