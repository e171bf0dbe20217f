/*
 * Form logic that connects the window's controls to the instrument link, the saved settings and
 * the models XML file. On load it copies the port and time options from settings and may open the
 * connection. It then loads the models and sets an access level from a registry license, which
 * shows, hides or locks controls by their four-character Tag. Menu handlers swap the group panel
 * that fills the window, open dialogs, and start read or write jobs on the instrument. These jobs
 * share _read_chemist_state: 1000 is idle, the Start methods that show the wait form proceed only
 * from 1000 and claim 1001 while preparing it, and StopGetSetChemistInfo returns the state to
 * 1000.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Ports;
using Galrelia.Properties;
using System.Reflection;
using Galrelia.Data;
using LicenseClass;
using System.Management;
using System.IO;


namespace Galrelia
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Registers each menu item, button and column with LanguageManager under a text ID so
        /// their captions follow the selected language. TextInput controls in the group panels are
        /// not registered one by one; they are given the manager itself through
        /// SetTextInputLanguageID.
        /// </summary>
        private void SetOtherCtrlLanguageID()
        {
            LanguageManager.AddControl(txtState, "0160");
            LanguageManager.AddControl(fileToolStripMenuItem, "0162");
            LanguageManager.AddControl(toolReadConfig, "0163");
            LanguageManager.AddControl(toolSalvaModifiche, "0164");
            LanguageManager.AddControl(toolReadFromFile, "0165");
            LanguageManager.AddControl(toolSaveToFile, "0166");
            LanguageManager.AddControl(toolClose, "0167");
            LanguageManager.AddControl(toolComunication, "0168");
            LanguageManager.AddControl(toolOpenCommunication, "0169");
            LanguageManager.AddControl(toolCloseComunication, "0170");
            LanguageManager.AddControl(toolOptionsComunication, "0171");
            LanguageManager.AddControl(finestreToolStripMenuItem, "0172");
            LanguageManager.AddControl(toolInformazioni, "0173");
            LanguageManager.AddControl(toolImpostazioni, "0174");
            LanguageManager.AddControl(toolTesti, "0175");
            LanguageManager.AddControl(toolCombustibili, "0176");
            LanguageManager.AddControl(toolAllarmi, "0177");
            LanguageManager.AddControl(toolAnalisi, "0178");
            LanguageManager.AddControl(toolStrumenti, "0179");
            LanguageManager.AddControl(toolScaricaAnalisi, "0180");
            LanguageManager.AddControl(toolOpzioni, "0181");
            LanguageManager.AddControl(toolModelli, "0182");
            LanguageManager.AddControl(toolDatiSensori, "0183");
            LanguageManager.AddControl(toolLingua, "0194");
            LanguageManager.AddControl(toolOpzioniGenerali, "0197");
            LanguageManager.AddControl(toolAiuto, "0184");
            LanguageManager.AddControl(toolInfo, "0185");
            LanguageManager.AddControl(toolUnlock, "0186");
            LanguageManager.AddControl(toolResetFactory, "0195");
            LanguageManager.AddControl(toolGuida, "0196");

            LanguageManager.AddControl(btnScaricaAnalisi, "0187");
            LanguageManager.AddControl(btnEliminaAnalisi, "0188");
            LanguageManager.AddControl(btnReport, "0189");
            LanguageManager.AddControl(toolUpdateName, "0190");

            LanguageManager.AddControl(colMemoria, "0191");
            LanguageManager.AddControl(colDataOraAnalisi, "0192");
            LanguageManager.AddControl(colCliente, "0193");

            // Each of these four groups is walked recursively, so TextInputs inside nested
            // GroupBoxes are reached too.
            SetTextInputLanguageID(groupInfoDispositivo);
            SetTextInputLanguageID(groupCombustibili);
            SetTextInputLanguageID(groupConfigurazione);
            SetTextInputLanguageID(groupAllarmi);
        }

        /// <summary>
        /// Recursion follows only GroupBox children, so a TextInput inside another container type,
        /// such as a Panel, is not visited. The two type checks are independent, so a GroupBox is
        /// descended into and never treated as a TextInput.
        /// </summary>
        private void SetTextInputLanguageID(GroupBox grp)
        {
            foreach (Control c in grp.Controls)
            {
                if (c is GroupBox)
                    SetTextInputLanguageID((GroupBox)c);
                if (c is TextInput)
                {
                    ((TextInput)c).LanguageManager = LanguageManager;
                }
            }
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            // These fields are the working copy of the connection and time options; the
            // communication and clock dialogs compare against them and write changes back to
            // Settings.Default.
            _port_name = Settings.Default.ComPort;
            _baud_rate = Settings.Default.BaudRate;
            _auto_connect = Settings.Default.AutoConnect;
            _auto_sync_time = Settings.Default.AutoSyncTime;
            _time_format_US = Settings.Default.TimeUS;

            if (_auto_connect)
            {
                OpenChemistComm();
            }

            // _chemist_comm is dereferenced whether or not auto-connect ran, so it must already
            // exist here. The handler is attached once for the life of the form.
            _chemist_comm.OnChemistError += new Communication.ChemistError(_chemist_OnChemistError);

            // LoadDBModels queues its combo binding with BeginInvoke, so the binding actually runs
            // after this Load handler has returned.
            LoadDBModels();
            CheckLicense();

            // The info group is the default panel: docked to fill and brought in front of the
            // other docked groups, the same way toolInformazioni_Click does it.
            btnResetNMI.Enabled = false;
            groupInfoDispositivo.Visible = true;
            groupInfoDispositivo.Dock = DockStyle.Fill;
            groupInfoDispositivo.BringToFront();
            this.AutoScaleMode = AutoScaleMode.Font;
        }

        private void chiudiToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Reads the license string from the current user's registry key, creating the key when it
        /// is missing, and maps it to an access level. The string is tested against two fixed
        /// feature strings. If both tests pass, PRODUTTORE wins because it is applied last. If
        /// neither passes, the level is CLIENTE. When no value is stored, the level is CLIENTE and
        /// the window title is left unchanged.
        /// </summary>
        public void CheckLicense()
        {
            // _modalita starts as the unlicensed mode text, so frmLicense receives a value even
            // when no license is stored.
            _modalita = LanguageManager.GetTextFromID("1103");
            LicenseClass.LicenseClass l = new LicenseClass.LicenseClass();

            Microsoft.Win32.RegistryKey rk_key;
            rk_key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Galrelia\MOD400");
            if (rk_key == null)
            {
                rk_key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Galrelia\MOD400");
            }
            // GetValue returns null when the value is absent, which sends control to the else
            // branch.
            _license = (string)rk_key.GetValue("License");
            rk_key.Close();
            if (_license != null)
            {
                bool dis = l.CheckLicense(_license, "SE2.00.00_DIS");
                bool prod = l.CheckLicense(_license, "SE2.00.00_PRO");
                if (dis == true)
                {
                    SetSecurity(SECURITYLEVEL.DISTRIBUTORE);
                    _modalita = LanguageManager.GetTextFromID("1101");
                }
                if (prod == true)
                {
                    SetSecurity(SECURITYLEVEL.PRODUTTORE);
                    _modalita = LanguageManager.GetTextFromID("1102");
                }
                if (dis == false && prod == false)
                {
                    SetSecurity(SECURITYLEVEL.CLIENTE);
                    _modalita = LanguageManager.GetTextFromID("1103");
                }

                // The mode text comes from the language table; if the lookup gives an empty
                // string, the title keeps its current text.
                if (_modalita != String.Empty)
                {
                    Text += " ["+ LanguageManager.GetTextFromID("1104") +" " + _modalita + "]";
                }
            }
            else
            {
                SetSecurity(SECURITYLEVEL.CLIENTE);
            }
        }

        /// <summary>
        /// LoadDBModels assigns a new Models instance on each call, so a caller holding an earlier
        /// result of this property keeps the old data after a reload.
        /// </summary>
        public Models ModelsDB { get { return _db_models; } }
        /// <summary>
        /// Builds a fresh dataset and fills it from _db_name when that file exists; a missing file
        /// leaves it empty. A read error is logged and returns before the combos are rebound, so
        /// they keep their previous data source.
        /// </summary>
        private void LoadDBModels()
        {
            _db_models = new Models();
            if (System.IO.File.Exists(_db_name))
            {
                try
                {
                    _db_models.ReadXml(_db_name);
                }
                catch (Exception ex)
                {
                    Logger.AddLog(true, "LoadModels", ex.Message);
                    return;
                }
            }

            // The UI update is queued rather than run inline. Any code that adjusts the combos
            // after a reload must queue its change as well so it runs after this binding.
            this.BeginInvoke
            (
                new MethodInvoker
                (
                    delegate
                    {
                        txtMarchioGalrelia.Text = "Galrelia";

                        // Select with no filter returns every row. The typed table creates the
                        // array with its own row type, which is why the cast to the typed array
                        // succeeds.
                        Models.ModelliRow[] models = (Models.ModelliRow[])_db_models.Modelli.Select();
                        cmbModel.DisplayMember = "Nome";
                        // DisplayMember is set before DataSource so the first display already uses
                        // the Nome column.
                        cmbModel.DataSource = models;

                        Models.RetailersRow[] retailers = (Models.RetailersRow[])_db_models.Retailers.Select();
                        cmbRetailer.DisplayMember = "Nome";
                        // With ValueMember set to ID, SelectedValue yields the retailer's ID
                        // rather than the row.
                        cmbRetailer.ValueMember = "ID";
                        cmbRetailer.DataSource = retailers;
                        
                        lblModello.Text = "";
                    }
                )
            );

        }

        private void frmMain_Resize(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// The connection is closed only here and not in FormClosing, because FormClosing may still
        /// cancel the close.
        /// </summary>
        private void frmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            CloseChemistComm();
        }
        /// <summary>
        /// The unsaved-changes check runs only once instrument data has been read and the link is
        /// up. A false result from CheckSaveData cancels the close, so FormClosed does not run and
        /// the connection stays open.
        /// </summary>
        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            if ((_original_chemist_data != null) && (_chemist_comm.IsConnected) )
            {
                if (CheckFieldModified(this))
                {
                    e.Cancel = !CheckSaveData();
                }
            }
        }

        /// <summary>
        /// The button is disabled again after the reset, so the reset runs once per enable; Load
        /// starts it disabled.
        /// </summary>
        private void btnResetNMI_Click(object sender, EventArgs e)
        {
            if (_chemist_comm.IsConnected)
            {
                _chemist_data.ResetErroriNMICKS(_chemist_comm);
                btnResetNMI.Enabled = false;
            }
        }

        private void OpenCommunication_Click(object sender, EventArgs e)
        {
            frmWait f = new frmWait(this);
            f.AutoProgress = true;
            f.ShowDialog();
        }

        private void btnUpdateManutenzione_Click(object sender, EventArgs e)
        {
            // The date string uses the current culture's short date format.
            txtManutenzione.Text = DateTime.Now.ToShortDateString();
        }

        private void btnUpdateManutenzioneTime_Click(object sender, EventArgs e)
        {
            // Resets the working-time text to zero in the same "00h 00min" form used for this
            // field.
            txtOreFunzionamento.Text = "00h 00min";
        }

        /// <summary>
        /// Stores the level so it can later be passed to frmModelli, then applies the Tag rules to
        /// the info and texts groups. The switch below hides the models menu only at level NONE.
        /// </summary>
        internal void SetSecurity(SECURITYLEVEL level)
        {
            _security_level = level;
            
            SetSecurityGroup(groupInfoDispositivo, level);            
            SetSecurityGroup(groupTesti, level);            
            

            switch (level)
            {
                case SECURITYLEVEL.NONE:
                    toolModelli.Visible = false;
                    break;
                default:
                    toolModelli.Visible = true;

                    break;
            }
        }

        /// <summary>
        /// Tag format is four characters where '1' means yes: positions 0 and 1 are client visible
        /// and editable, positions 2 and 3 are distributor visible and editable. For example, Tag
        /// "1011" lets a client see but not edit the control, and lets a distributor see and edit
        /// it. Untagged controls, tags of another length and level NONE leave the control
        /// unchanged. Only direct children are visited.
        /// </summary>
        private void SetSecurityGroup(Control group, SECURITYLEVEL level)
        {
            foreach (Control c in group.Controls)
            {
                if (c.Tag != null)
                {
                    // Tag is cast directly, so any non-null Tag on a child of these groups must be
                    // a string or the cast throws.
                    string sec_field = (string)c.Tag;
                    if (sec_field.Length == 4)
                    {
                        bool cli_v = (sec_field[0] == '1');
                        bool cli_e = (sec_field[1] == '1');
                        bool dis_v = (sec_field[2] == '1');
                        bool dis_e = (sec_field[3] == '1');
                        switch (level)
                        {
                            case SECURITYLEVEL.CLIENTE:
                                c.Visible = cli_v;
                                // TextInput is locked through TextEnabled rather than Enabled. A
                                // Label only takes visibility, so it stays enabled and readable
                                // whenever it is shown.
                                if (c is TextInput)
                                {
                                    ((TextInput)c).TextEnabled = cli_e;
                                }
                                else
                                {
                                    if (c is Label)
                                    {
                                    }
                                    else
                                    {
                                        c.Enabled = cli_e;
                                    }
                                }
                                break;
                            case SECURITYLEVEL.DISTRIBUTORE:
                                c.Visible = dis_v;
                                if (c is TextInput)
                                {
                                    ((TextInput)c).TextEnabled = dis_e;
                                }
                                else
                                {
                                    if (c is Label)
                                    {
                                    }
                                    else
                                    {
                                        c.Enabled = dis_e;
                                    }
                                }
                                break;
                            // At PRODUTTORE the digits are ignored: every tagged control is shown
                            // and enabled, and a TextInput also gets TextEnabled.
                            case SECURITYLEVEL.PRODUTTORE:
                                {
                                    c.Visible = true;
                                    c.Enabled = true;
                                    if (c is TextInput)
                                    {
                                        ((TextInput)c).TextEnabled = true;
                                    }
                                }
                                break;
                            default: break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needs both a live link and previously read data. When connected but nothing has been
        /// read yet, the click does nothing and shows no message.
        /// </summary>
        private void datiSensoriToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (_chemist_comm.IsConnected)
            { 
                if (_original_chemist_data != null)
                {
                    frmSensori f = new frmSensori(this);
                    f.ShowDialog();
                }
            }
            else
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1000"), LanguageManager.GetTextFromID("1001"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void gestioneModelliToolStripMenuItem_Click(object sender, EventArgs e)
        {
            frmModelli f = new frmModelli(this, _security_level);
            if (f.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The index is saved before reloading the data, because rebinding the DataSource
                // resets the selection. LoadDBModels rebinds through BeginInvoke, so the index is
                // restored the same way, after it, and only while it is still in range.
                int index_prec = cmbModel.SelectedIndex;
                _db_models.Clear();
                _db_models.ReadXml(_db_name);
                LoadDBModels();

                this.BeginInvoke(new MethodInvoker(delegate
                {
                    if (index_prec < cmbModel.Items.Count)
                    {
                        cmbModel.SelectedIndex = index_prec;
                    }
                }));
            }
        }

        /// <summary>
        /// If FillDataStruct returns false, the save stops before any dialog opens. Otherwise the
        /// file name offered defaults to the selected model's name.
        /// </summary>
        private void salvaConfigurazioneSuFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!FillDataStruct())
            {
                return;
            }

            SaveFileDialog f = new SaveFileDialog();
            f.Filter = "Config file (*.cfg)|*.cfg";
            f.FileName = cmbModel.Text;

            if (f.ShowDialog() == DialogResult.OK)
            {
                // The two time options are written into the file along with _chemist_data.
                _chemist_data.SaveConfigToFile(f.FileName, _time_format_US, _auto_sync_time);
                MessageBox.Show(LanguageManager.GetTextFromID("1002"));
            }
        }

        private void leggiConfigurazioneDaFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OpenFileDialog f = new OpenFileDialog();
            f.Filter = "Config file (*.cfg)|*.cfg";

            if (f.ShowDialog() == DialogResult.OK)
            {
                // The file is read into _file_data, not _chemist_data. The two time fields are
                // passed by ref, so the file's values can replace the current options before
                // FillDataFieldsFile shows the data.
                if(_file_data.ReadConfigFromFile(f.FileName, ref _time_format_US, ref _auto_sync_time))
                {
                    FillDataFieldsFile();
                }
                else
                {
                    MessageBox.Show(LanguageManager.GetTextFromID("1120"));
                }
            }
        }

        /// <summary>
        /// When not connected, the click opens the connection instead of reading. When connected
        /// with read data that has been edited, Yes validates and writes the edits, No discards
        /// them and rereads, and Cancel does nothing. In every other connected case the
        /// configuration is reread directly.
        /// </summary>
        private void leggiConfigurazioneDelloStrumentoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (_chemist_comm.IsConnected)
            {
                if (_original_chemist_data != null)
                {
                    if (CheckFieldModified(this))
                    {
                        DialogResult res = MessageBox.Show(LanguageManager.GetTextFromID("1004"), LanguageManager.GetTextFromID("1005"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                        switch (res)
                        {
                            case DialogResult.Yes:
                                if (!FillDataStruct())
                                {
                                    return;
                                }
                                StartSetChemistInfo();
                                break;
                            case DialogResult.No:
                                StartGetChemistInfo();
                                break;
                            case DialogResult.Cancel:
                                break;
                        }
                        // Return here so that the unconditional reread below does not run after a
                        // Yes, No or Cancel choice.
                        return;
                    }
                    StartGetChemistInfo();
                }
                else
                {
                    StartGetChemistInfo();
                }
            }
            else
            {
                OpenChemistComm();
            }
        }

        private void toolSalvaModifiche_Click(object sender, EventArgs e)
        {
            if (_chemist_comm.IsConnected)
            {
                // Cleared here, in contrast to the disconnect handler, which sets it before its
                // own save prompt.
                _disconnecting = false;
                if (!FillDataStruct())
                {
                    return;
                }
                StartSetChemistInfo();
            }
            else
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1006"), LanguageManager.GetTextFromID("1007"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        private void toolLingua_Click(object sender, EventArgs e)
        {
            try
            {
                frmLingua f = new frmLingua(this);
                f.ShowDialog();
            }

            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void toolOpzioni_Click(object sender, EventArgs e)
        {
            if (_chemist_comm.IsConnected)
            {
                // The current field is pushed into Settings before the dialog opens. After OK, the
                // new values are read back from Settings. Any difference from the fields sets
                // _time_modified, and then the fields are updated.
                Settings.Default.AutoSyncTime = _auto_sync_time;
                frmOrologio f = new frmOrologio(this, _time_format_US);
                if (f.ShowDialog() == DialogResult.OK)
                {
                    if (_auto_sync_time != Settings.Default.AutoSyncTime)
                        _time_modified = true;
                    if (_time_format_US != Settings.Default.TimeUS)
                        _time_modified = true;
                    _auto_sync_time = Settings.Default.AutoSyncTime;
                    _time_format_US = Settings.Default.TimeUS;

                    // US format maps to 0 and any other choice to 1. The combo follows only when
                    // that index exists among its items.
                    _chemist_data._ConfigOperator.clock_EU = (byte)((f.FormatUS == true) ? 0 : 1);

                    if (_chemist_data._ConfigOperator.clock_EU < cmbClockEU.Items.Count)
                    {
                        cmbClockEU.SelectedIndex = _chemist_data._ConfigOperator.clock_EU;
                    }

                    // Persists the clock choices so the next Load reads them back.
                    Settings.Default.Save();
                }
            }
            else
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1000"), LanguageManager.GetTextFromID("1001"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void toolOpzioniGenerali_Click(object sender, EventArgs e)
        {
            frmOpzioni f = new frmOpzioni(this);
            f.ShowDialog();
        }

        private void datiManutenzioneToolStripMenuItem_Click(object sender, EventArgs e)
        {
            int wtime_sec = 0;
            DateTime last_maintenance = DateTime.MinValue;

            // A day of 0 means no maintenance date is stored, and DateTime.MinValue is passed on
            // instead. The stored year is an offset from 2000. A month or day outside the calendar
            // range makes the DateTime constructor throw.
            if (_chemist_data.Maintenance_LastDay > 0)
            {
                last_maintenance = new DateTime(2000 + _chemist_data.Maintenance_LastYrs, _chemist_data.Maintenance_LastMth, _chemist_data.Maintenance_LastDay);
            }
            wtime_sec = _chemist_data.Maintenance_WorkSec;

            frmManutenzione f = new frmManutenzione(cmbModel.Text, txtSeriale.Text, lblVersioneFW.Text, lblVersioneHW.Text, wtime_sec, last_maintenance);
            f.ShowDialog();
        }

        private void sbloccaApplicazioneToolStripMenuItem_Click(object sender, EventArgs e)
        {
            frmLicense f = new frmLicense(this, _license, _modalita);
            f.ShowDialog();
        }

        private void informazioniToolStripMenuItem_Click(object sender, EventArgs e)
        {
            frmInfo f = new frmInfo(this);
            f.ShowDialog();
        }

        /// <summary>
        /// The new values are stored and saved in every case. The port is closed only when the port
        /// name or the baud rate changed, and it is reopened only if auto-connect is also on. For
        /// example, with auto-connect on, changing only the baud rate closes and reopens the link.
        /// With auto-connect off, the same change just closes it. Toggling auto-connect alone does
        /// not touch the link.
        /// </summary>
        private void opzioniToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            frmComm f = new frmComm(this);
            if (f.ShowDialog() == DialogResult.OK)
            {
                bool reset_port = false;
                if (f.ComPort != _port_name || f.BaudRate != _baud_rate)
                {
                    reset_port = true;
                }

                _port_name = f.ComPort;
                _baud_rate = f.BaudRate;
                _auto_connect = f.AutoConnect;

                Settings.Default.AutoConnect = _auto_connect;
                Settings.Default.ComPort = _port_name;
                Settings.Default.BaudRate = _baud_rate;
                Settings.Default.Save();

                if (reset_port)
                {
                    CloseChemistComm();
                }

                if (_auto_connect & reset_port)
                {
                    OpenChemistComm();
                }
            }
        }

        private void apriComunicazioneToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OpenChemistComm();
        }

        private void chiudiComunicazioneToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The flag is set before the save prompt. If the prompt is cancelled, the method
            // returns and the flag stays set.
            _disconnecting = true;
            if (CheckFieldModified(this))
            {
                if (!CheckSaveData())
                {
                    return;
                }                
            }
            CloseChemistComm();
        }

        /// <summary>
        /// Each panel handler docks its group to fill and brings it to the front. Previously shown
        /// groups stay visible underneath, hidden only by z-order.
        /// </summary>
        private void toolInformazioni_Click(object sender, EventArgs e)
        {
            groupInfoDispositivo.Visible = true;
            groupInfoDispositivo.Dock = DockStyle.Fill;
            groupInfoDispositivo.BringToFront();
        }

        private void toolImpostazioni_Click(object sender, EventArgs e)
        {
            groupConfigurazione.Visible = true;
            groupConfigurazione.Dock = DockStyle.Fill;
            groupConfigurazione.BringToFront();
        }

        private void toolTesti_Click(object sender, EventArgs e)
        {
            groupTesti.Visible = true;
            groupTesti.Dock = DockStyle.Fill;
            groupTesti.BringToFront();
        }

        private void toolCombustibili_Click(object sender, EventArgs e)
        {
            groupCombustibili.Visible = true;
            groupCombustibili.Dock = DockStyle.Fill;
            groupCombustibili.BringToFront();
        }

        private void toolAllarmi_Click(object sender, EventArgs e)
        {
            groupAllarmi.Visible = true;
            groupAllarmi.Dock = DockStyle.Fill;
            groupAllarmi.BringToFront();
        }

        private void toolAnalisi_Click(object sender, EventArgs e)
        {
            groupAnalisi.Visible = true;
            groupAnalisi.Dock = DockStyle.Fill;
            groupAnalisi.BringToFront();
        }

        private void toolResetFactory_Click(object sender, EventArgs e)
        {
            if (_chemist_comm.IsConnected)
            {
                if (MessageBox.Show(LanguageManager.GetTextFromID("1149"), LanguageManager.GetTextFromID("1148"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    // The wait form is shown modelessly. Refresh and DoEvents make it paint before
                    // ResetToDefault runs on the UI thread, which stops the form from repainting
                    // until that call returns.
                    frmWait f = new frmWait(this);
                    f.AutoProgress = true;
                    f.Message = LanguageManager.GetTextFromID("1152");
                    f.Title = LanguageManager.GetTextFromID("1148");
                    f.SearchingDevice = true;
                    f.Show();
                    f.Refresh();
                    Application.DoEvents();

                    // On success the configuration is reread. On failure the wait form is simply
                    // closed, with no message.
                    if (_chemist_comm.ResetToDefault())
                    {
                        f.Close();
                        StartGetChemistInfo();
                    }
                    else
                    {
                        f.Close();
                        return;
                    }
                }
            }
            else
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1147"), LanguageManager.GetTextFromID("1148"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void toolGuida_Click(object sender, EventArgs e)
        {
            LaunchHelpFile();
        }

        /// <summary>
        /// Starts the configuration read. A call from another thread is marshalled with Invoke,
        /// which waits for the UI thread. The analysis list is cleared on every call, even when a
        /// job is already running.
        /// </summary>
        private void StartGetChemistInfo()
        {
            if (this.InvokeRequired)
            {
                _StartGetChemistInfo f = new _StartGetChemistInfo(StartGetChemistInfo);
                this.Invoke(f);
            }
            else
            {
                //Codice che esegue la sincronizzazione del client con lo strumento
                try
                {
                    listAnalisi.Items.Clear();
                    listAnalisi.ClearCustomCell();
                    
                    // Only an idle state starts a job. 1001 marks the job as claimed while all
                    // per-section read flags are reset and the wait form is prepared.
                    if (_read_chemist_state == 1000)
                    {
                        _read_chemist_state = 1001;
                        _readConfigNoOperator = false;
                        _readConfigOperator = false;
                        _readCoefUNI10389 = false;
                        _readConfAllarm = false;
                        _readStringHeaderPrint = false;
                        _readStringOperator = false;
                        _readStringService = false;
                        _readStringPresentationNorm = false;
                        _readStringPresentationMagg = false;
                        _readMaintenance = false;
                        _readSensors = false;

                        // The wait form is reused while it exists, and CloseFormRead sets it back
                        // to null. Only this method attaches OnAbort; the other Start methods
                        // attach just FormClosed.
                        if (_form_read == null)
                        {
                            _form_read = new frmWait(this);
                            _form_read.OnAbort += new frmWait._on_abort(_form_read_OnAbort);
                            _form_read.FormClosed += new FormClosedEventHandler(_form_read_FormClosed);
                         }
                        _form_read.AutoProgress = false;
                        _form_read.Message = LanguageManager.GetTextFromID("1005");
                        _form_read.Title = LanguageManager.GetTextFromID("1130");
                        _form_read.SearchingDevice = false;
                        _form_read.Show();

                        // State 0 is the first step of the read. Of the Start methods, only this
                        // one enables the timer here; the others only set their starting state.
                        _read_chemist_state = 0;
                        _read_chemist_retry = 0;

                        _read_chemist_timer.Enabled = true;
                        Application.DoEvents();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The handler detaches itself first, so a second abort from the same form does not close
        /// the link again.
        /// </summary>
        void _form_read_OnAbort()
        {
            _form_read.OnAbort -= _form_read_OnAbort;
            CloseChemistComm();
        }
        /// <summary>
        /// Runs for any close of the wait form other than through CloseFormRead, which detaches
        /// this handler first.
        /// </summary>
        void _form_read_FormClosed(object sender, FormClosedEventArgs e)
        {
            _read_chemist_state = 18; //Operazione interrotta
        }
        /// <summary>
        /// Refuses with a warning when not connected. When the trademark is being changed,
        /// trademark and version are both set to 255 before the write. If either assignment throws,
        /// a message is shown and nothing is written. From idle, the write job starts at state 30
        /// with its retry counter reset.
        /// </summary>
        private void StartSetChemistInfo()
        {
            if (!_chemist_comm.IsConnected)
            {
                MessageBox.Show(LanguageManager.GetTextFromID("1000"), LanguageManager.GetTextFromID("1008"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (_changing_trademark)
            {
                try
                {
                    _chemist_data.trademark = 255;
                    _chemist_data.version = 255;
                }
                catch
                {
                    MessageBox.Show(LanguageManager.GetTextFromID("1171"));
                    return;
                }
            }

            if (_read_chemist_state == 1000)
            {
                _read_chemist_state = 1001; //Setto lo stato per poter iniziare un nuovo processo.

                if (_form_read == null)
                {
                    _form_read = new frmWait(this);
                    _form_read.FormClosed += new FormClosedEventHandler(_form_read_FormClosed);
                }
                _form_read.AutoProgress = false;
                _form_read.Message = LanguageManager.GetTextFromID("1009");
                _form_read.Title = LanguageManager.GetTextFromID("1010");
                _form_read.SearchingDevice = false;
                _form_read.Show();

                _read_chemist_state = 30;
                _read_chemist_retry = 0;
                Application.DoEvents();
            }
        }

        /// <summary>
        /// From idle, this shows the wait form and starts the analysis read at state 20, with the
        /// page counter reset to 0.
        /// </summary>
        private void StartGetChemistAnalisi()
        {
            if (_read_chemist_state == 1000)
            {
                _read_chemist_state = 1001; //Setto lo stato per poter iniziare un nuovo processo.

                if (_form_read == null)
                {
                    _form_read = new frmWait(this);
                    _form_read.FormClosed += new FormClosedEventHandler(_form_read_FormClosed);
                }
                _form_read.AutoProgress = false;
                _form_read.Message = LanguageManager.GetTextFromID("1005");
                _form_read.Title = LanguageManager.GetTextFromID("1130");
                _form_read.SearchingDevice = false;
                _form_read.Show();

                _read_chemist_state = 20; //Occorre leggere la pagina analisi combustibile
                _read_chemist_retry = 0;
                _read_page_analisi_combustibile = 0;
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Collects each row's customer name and calls WriteAnalisiThread directly. It neither
        /// claims state 1001 nor shows the wait form, but it still requires the idle state and at
        /// least one row.
        /// </summary>
        private void StartWriteNamesThread()
        {
            if (listAnalisi.Items.Count == 0) { return; }

            if (_read_chemist_state == 1000)
            {
                _nomi_clienti_analisi = new List<string>();
                for (int i = 0; i < listAnalisi.Items.Count; i++)
                {
                    // SubItems[3] is the fourth column, so every row must have at least four
                    // subitems or the index throws.
                    _nomi_clienti_analisi.Add(listAnalisi.Items[i].SubItems[3].Text);
                }

                WriteAnalisiThread();
            }
        }

        /// <summary>
        /// Same name collection as StartWriteNamesThread, but it runs as a state job: page counter
        /// 1, wait form shown, starting state 50.
        /// </summary>
        private void StartWriteNames()
        {
            if (listAnalisi.Items.Count == 0) { return; }

            if (_read_chemist_state == 1000)
            {
                _nomi_clienti_analisi = new List<string>();
                for (int i = 0; i < listAnalisi.Items.Count; i++)
                {
                    _nomi_clienti_analisi.Add(listAnalisi.Items[i].SubItems[3].Text);
                }

                _write_page_analisi_combustibile = 1; //Numero di pagina
                _read_chemist_state = 1001; //Setto lo stato per poter iniziare un nuovo processo.
                
                if (_form_read == null)
                {
                    _form_read = new frmWait(this);
                    _form_read.FormClosed += new FormClosedEventHandler(_form_read_FormClosed);
                }
                _form_read.AutoProgress = false;
                _form_read.Message = LanguageManager.GetTextFromID("1005");
                _form_read.Title = LanguageManager.GetTextFromID("1131");
                _form_read.SearchingDevice = false;
                _form_read.Show();

                _read_chemist_state = 50;
                _read_chemist_retry = 0;
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Marshals to the UI thread when needed. FormClosed is detached before Close, so this
        /// deliberate close does not set state 18. Setting the field to null makes the next Start
        /// method build a new wait form.
        /// </summary>
        private void CloseFormRead()
        {
            if (this.InvokeRequired)
            {
                _CloseFormRead f = new _CloseFormRead(CloseFormRead);
                this.Invoke(f);
            }
            else
            {
                if (_form_read != null)
                {
                    _form_read.FormClosed -= _form_read_FormClosed;
                    _form_read.Close();
                    _form_read = null;
                }
            }
        }

        /// <summary>
        /// Returns the shared state to idle so a new job can start. The timer is left enabled, and
        /// the state is changed only when the timer object exists.
        /// </summary>
        private void StopGetSetChemistInfo()
        {
            if (this.InvokeRequired)
            {
                _StopGetChemistInfo f = new _StopGetChemistInfo(StopGetSetChemistInfo);
                this.Invoke(f);
            }
            else
            {
                if (_read_chemist_timer != null)
                {
                    _read_chemist_state = 1000;
                }
            }
        }
    }
}
