/*
 * Builds the main window in code: a menu, a left panel of page buttons with a connection-state
 * box, and six GroupBox pages that fill the window and start hidden. Controls come from small Add
 * helpers. These place each control, give inputs and combos a rising FocusIndex, and register
 * language IDs with LanguageManager. LanguageManager sets each registered text at once and again
 * on every language change. For this reason the constructor loads LanguageList before
 * InitializeComponent. SetLanguageTexts then fills the fixed-choice lists through Fill, which
 * keeps existing selections when it is called again after a language change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Galrelia.Data;

namespace Galrelia
{
    /// <summary>
    /// Costruttore, campi e controlli della finestra principale: menu, pulsanti delle pagine e le
    /// sei pagine (informazioni, impostazioni, testi, combustibili, allarmi, analisi)
    /// </summary>
    public partial class frmMain
    {
        /// <summary>
        /// Windows shell function from shell32.dll that opens a file with its associated program,
        /// with the window state given as ShowCommands.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, ShowCommands nShowCmd);

        #region Costanti
        /// <summary>
        /// Marchi degli strumenti riconosciuti (ConfigNoOperator.trademark)
        /// </summary>
        private readonly List<byte> trademarks = new List<byte> { 127 };

        // unità di misura, nell'ordine dei codici dello strumento (le tabelle di Conversion)
        private readonly string[] CONCENTRAZIONE = { "ppm", "mg/m3", "mg/kWh", "mg/MJ", "g/m3", "g/kWh", "%" };
        /// <summary>
        /// O2 and current offer a single unit, and CxHy only ppm or percent. CxHy indexes therefore
        /// differ from CONCENTRAZIONE: percent is 1 here and 6 there.
        /// </summary>
        private readonly string[] CONCENTRAZIONE_O2 = { "%" };
        private readonly string[] CONCENTRAZIONE_CxHy = { "ppm", "%" };
        private readonly string[] TEMPERATURA = { "°C", "°F" };
        private readonly string[] PRESSIONE = { "hPa", "Pa", "mbar", "mmH2O", "mmHg", "inH2O", "psi" };
        private readonly string[] CORRENTE = { "µA" };

        /// <summary>
        /// Indici di cmbDiluitorMode
        /// </summary>
        private enum DiluitorModeStruct { Normal = 0, DifferentialVolume = 1, Fixed = 2 }

        /// <summary>
        /// Indici di cmbThPowMode (THERMAL_PWR_MODE_ENUM)
        /// </summary>
        private enum ConstThPowMode { MANUAL = 0, AUTO = 1 }

        /// <summary>
        /// Indici di cmbThPowType: la misura con flussimetro non usa il tempo di stabilizzazione
        /// </summary>
        private enum ConstThPowType { NO_USE = 0, COUNT = 1 }
        #endregion

        #region Campi
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Created in InitializeComponent inside components. The other dialogs read their texts
        /// from it through the frmMain they receive.
        /// </summary>
        internal LangID LanguageManager;
        /// <summary>
        /// Full path of Models.xml in the executable's folder.
        /// </summary>
        internal string _db_name = Path.Combine(Application.StartupPath, "Models.xml");
        private Models _db_models;
        private Communication _chemist_comm = new Communication();
        private ChemistStruct _chemist_data = new ChemistStruct();
        private ChemistStruct _file_data = new ChemistStruct();
        /// <summary>
        /// This field has no initial value, so it is null at startup. SetLanguageTexts treats null
        /// as no sensor data to relabel yet.
        /// </summary>
        private ChemistStruct _original_chemist_data;
        private System.Timers.Timer _read_chemist_timer;
        private int _read_chemist_state = 1000;
        private int _read_chemist_retry;
        private int _read_page_combustibile;
        private int _write_page_combustibile;
        private int _read_page_analisi_combustibile;
        private int _write_page_analisi_combustibile;
        private frmWait _form_read;
        private frmWait _form_wait;
        private SECURITYLEVEL _security_level = SECURITYLEVEL.CLIENTE;
        private string _license;
        private string _modalita = "";
        private string _port_name;
        private int _baud_rate;
        private bool _auto_connect;
        private bool _auto_sync_time;
        private bool _time_format_US;
        private bool _time_modified;
        private bool _disconnecting;
        private bool _changing_trademark;
        private bool _trade_mark_ok = true;
        private bool _old_com_state;
        private bool _abort_analysis_read;
        private bool _abort_analysis_write;
        private bool _abort_all_analysis_read;
        private bool _show_report_after_save;
        private int _report_index = -1;
        /// <summary>
        /// Counter shared by AddText and AddCombo. Each call takes the next value, so FocusIndex
        /// values start at 1 and follow the order in which input controls are created, across all
        /// pages.
        /// </summary>
        private int _focus_index;
        private bool _readConfigNoOperator, _readConfigOperator, _readCoefUNI10389, _readConfAllarm, _readStringHeaderPrint,
            _readStringOperator, _readStringService, _readStringPresentationNorm, _readStringPresentationMagg, _readMaintenance, _readSensors;
        private List<Combustibile> _combustibili = new List<Combustibile>();
        private List<Communication.LinguaDispositivo> _lingue_dispositivo = new List<Communication.LinguaDispositivo>();
        private List<string> _nomi_clienti_analisi = new List<string>();
        /// <summary>
        /// Four entries, as many as the gas positions built on the information page.
        /// </summary>
        private F24.F24TYPE[] _sensors_type = new F24.F24TYPE[4];
        private TextInput _selected_comb;
        private Update _update;
        #endregion

        #region Controlli
        private MenuStrip menuStrip;
        private ToolStripMenuItem fileToolStripMenuItem, toolReadConfig, toolSalvaModifiche, toolReadFromFile, toolSaveToFile, toolClose;
        private ToolStripMenuItem toolComunication, toolOpenCommunication, toolCloseComunication, toolOptionsComunication;
        private ToolStripMenuItem finestreToolStripMenuItem, toolInformazioni, toolImpostazioni, toolTesti, toolCombustibili, toolAllarmi, toolAnalisi;
        private ToolStripMenuItem toolStrumenti, toolScaricaAnalisi, toolUpdateName, toolOpzioni, toolModelli, toolDatiSensori, datiManutenzioneToolStripMenuItem, toolResetFactory, toolLingua, toolOpzioniGenerali;
        private ToolStripMenuItem toolAiuto, toolGuida, toolUnlock, toolInfo;
        private Panel panelButtons;
        private UserButton btnConnect, btnInfo, btnConfig, btnTesti, btnCombustibili, btnAllarmi, btnAnalisi, btnSalva;
        private TextInput txtState;
        private System.Windows.Forms.Timer timerConnessione;

        private GroupBox groupInfoDispositivo;
        private Label lblModello, lblVersioneFW, lblVersioneHW, lblVersioneEEP, lblProtocol;
        private UserCombo cmbModel, cmbRetailer;
        private TextInput txtMarchioGalrelia, txtSeriale, txtPassword, txtManutenzione, txtOreFunzionamento;
        private Button btnUpdateManutenzione, btnUpdateManutenzioneTime, btnResetNMI;
        private UserCheck chkPresentazione, chkBluetooth, chkStampaNormative, chkDiluitor, chkGasPos1, chkGasPos2, chkGasPos3, chkGasPos4;
        private Label labelGasSensor1, labelGasSensor2, labelGasSensor3, labelGasSensor4, lblGasSensor1, lblGasSensor2, lblGasSensor3, lblGasSensor4;

        private GroupBox groupConfigurazione;
        private TabControl tabConfigurazione;
        private UserCombo cmbLingua, cmbOperatori, cmbCombustibileAttivo, cmbBuzzer, cmbClockEU, cmbDeprimometro;
        private TextInput txtContrasto, txtTempoAutozero, txtPosMemoria;
        private TrackBar trackContrasto;
        private Label lblUltimaPosizione, label17, lblUnita1, lblUnita2, lblUnita3, lblUnita4, lblO2_Gas2, lblO2_Gas3, lblO2_Gas4, label62, label86;
        private UserCombo cmbPressione, cmbTemperatura, cmbUnita1, cmbUnita2, cmbUnita3, cmbUnita4;
        private UserCheck chkRifO2, chkStampaAnalisi;
        private TextInput txtO2_Gas2, txtO2_Gas3, txtO2_Gas4, txtNOx_PERC, txtAltitudine, txtUmidita;
        private UserCombo cmbAnalisiAutomatica, cmbModelloScontrino, cmbDiluitorMode, cmbThPowMode, cmbThPowType;
        private TextInput txtIntervalloAnalisi, txtNumScontrini, txtDiluitorThres, txtThPowEla;

        private GroupBox groupTesti, groupBox8;
        private TextInput txtScontrino1, txtScontrino2, txtScontrino3, txtScontrino4, txtOperatore1, txtOperatore2, txtOperatore3;
        private TextInput txtInfoService1, txtInfoService2, txtInfoService3;
        private TextInput txtPres1, txtPres2, txtPres3, txtPres4, txtPres5, txtPres6, txtPres7, txtPres8, txtPresM1, txtPresM2, txtPresM3, txtPresM4;

        private GroupBox groupCombustibili;
        private TabControl tabCombustibili;
        private TabPage tabPageFixedFuels, tabPageUserFuels;
        private Label lblVGD, lblVGD2;

        private GroupBox groupAllarmi;
        private UserCombo cmbAlarm1, cmbAlarm2, cmbAlarm3, cmbAlarm4, cmbAlarm5, cmbStatoAlarm1, cmbStatoAlarm2, cmbStatoAlarm3, cmbStatoAlarm4, cmbStatoAlarm5;
        private UserCombo cmbUM1, cmbUM2, cmbUM3, cmbUM4, cmbUM5;
        private TextInput txtSogliaAlarm1, txtSogliaAlarm2, txtSogliaAlarm3, txtSogliaAlarm4, txtSogliaAlarm5;

        private GroupBox groupAnalisi;
        private ToolStrip toolStripAnalisi;
        private ToolStripButton btnScaricaAnalisi, btnEliminaAnalisi, btnReport;
        private EditableListView listAnalisi;
        private ColumnHeader colMemoria, colStato, colDataOraAnalisi, colCliente, colNumero;
        #endregion

        public frmMain()
        {
            // LanguageList is static and shared, so only the first window that finds it empty
            // loads it. It must be ready before InitializeComponent, because AddControl asks
            // LangID for each text immediately.
            if (LanguageList.Items.Count == 0)
                LanguageList.Load();
            InitializeComponent();

            // These steps use LanguageManager and the controls made by InitializeComponent, so
            // they must come after it.
            SetOtherCtrlLanguageID();
            CreateTextInputCombustible();
            AddCombustibleSelection();
            SetLanguageTexts();
            SetFuelsLabels(new Font("Arial", 8));

            // A System.Timers.Timer raises Elapsed on a thread-pool thread, not on the UI thread.
            // It is created here but not started.
            _read_chemist_timer = new System.Timers.Timer(1000);
            _read_chemist_timer.Elapsed += new System.Timers.ElapsedEventHandler(_read_chemist_timer_Elapsed);
            // controllo silenzioso degli aggiornamenti, una volta all'avvio
            Shown += delegate { if (Properties.Settings.Default.Autoupdate) SearchUpdate(true); };
        }

        #region Costruzione dei controlli
        /// <summary>
        /// Labels sit 3 pixels lower than the 23-pixel inputs at the same y, so their text lines up
        /// with the input text. With a null id no text is registered, and the label is left for
        /// value text set by code.
        /// </summary>
        private Label AddLabel(Control parent, string id, int x, int y, int width)
        {
            Label label = new Label { Location = new Point(x, y + 3), Size = new Size(width, 20) };
            parent.Controls.Add(label);
            if (id != null)
                LanguageManager.AddControl(label, id);
            return label;
        }

        private TextInput AddText(Control parent, string name, int x, int y, int width)
        {
            TextInput text = new TextInput { Name = name, Location = new Point(x, y), Size = new Size(width, 23) };
            text.LanguageManager = LanguageManager;
            text.FocusBox = parent;
            // Pre-increment makes the first FocusIndex 1. The count continues across pages and
            // across both text inputs and combos.
            text.FocusIndex = ++_focus_index;
            parent.Controls.Add(text);
            return text;
        }

        private TextInput AddNumber(Control parent, string name, int x, int y, int width, decimal min, decimal max)
        {
            TextInput text = AddText(parent, name, x, y, width);
            // The range bounds the accepted number, for example 0 to 10 for the contrast and 1 to
            // 300 for the memory position.
            text.MinValue = min;
            text.MaxValue = max;
            return text;
        }

        private TextInput AddString(Control parent, string name, int x, int y, int width, int length)
        {
            TextInput text = AddText(parent, name, x, y, width);
            text.IsNumeric = false;
            // MaxLength caps the text, for example at 8 characters for the serial number and 4 for
            // the password.
            text.MaxLength = length;
            return text;
        }

        private UserCombo AddCombo(Control parent, string name, int x, int y, int width)
        {
            // Combos default to a fixed list. cmbModel is switched to DropDown after creation so
            // model names can be typed.
            UserCombo combo = new UserCombo { Name = name, Location = new Point(x, y), Size = new Size(width, 21), DropDownStyle = ComboBoxStyle.DropDownList };
            combo.FocusBox = parent;
            combo.FocusIndex = ++_focus_index;
            parent.Controls.Add(combo);
            return combo;
        }

        private UserCheck AddCheck(Control parent, string name, string id, int x, int y, int width)
        {
            UserCheck check = new UserCheck { Name = name, Location = new Point(x, y), Size = new Size(width, 25) };
            parent.Controls.Add(check);
            if (id != null)
                LanguageManager.AddControl(check, id);
            return check;
        }

        private Button AddButton(Control parent, string id, int x, int y, int width, EventHandler click)
        {
            // Buttons get no FocusIndex, unlike inputs and combos, and every button is registered
            // with a language ID.
            Button button = new Button { Location = new Point(x, y), Size = new Size(width, 25) };
            button.Click += click;
            parent.Controls.Add(button);
            LanguageManager.AddControl(button, id);
            return button;
        }

        private GroupBox AddPage(string name, string id)
        {
            // le pagine stanno direttamente nella finestra: CheckFieldModified cerca nei GroupBox
            GroupBox page = new GroupBox { Name = name, Dock = DockStyle.Fill, Visible = false };
            Controls.Add(page);
            LanguageManager.AddControl(page, id);
            return page;
        }

        /// <summary>
        /// Una voce di menu; il suo testo lo registra in LangID SetOtherCtrlLanguageID
        /// </summary>
        private ToolStripMenuItem AddMenu(ToolStripItemCollection items, EventHandler click)
        {
            ToolStripMenuItem item = new ToolStripMenuItem();
            // A null click leaves the item without a handler, as for the top menus that only open
            // a drop-down.
            if (click != null)
                item.Click += click;
            items.Add(item);
            return item;
        }

        private UserButton AddPageButton(string id, int y, EventHandler click)
        {
            // An x of 8 and a width of 144 centre the button in the 160-pixel panel: 8 + 144 + 8 =
            // 160.
            UserButton button = new UserButton { Location = new Point(8, y), Size = new Size(144, 40) };
            button.Click += click;
            panelButtons.Controls.Add(button);
            LanguageManager.AddControl(button, id);
            return button;
        }

        /// <summary>
        /// Creates LanguageManager first, inside components, because every helper below registers
        /// texts with it. The pages are added to Controls before the button panel and the menu.
        /// Windows Forms docks the last-added control first, so the menu takes the top, the panel
        /// the left, and the Fill pages the rest. btnConnect is bistable, and its two state texts
        /// come from SetLanguageTexts. datiManutenzioneToolStripMenuItem is the only menu item
        /// given a language ID here. timerConnessione ticks every second from the moment it is
        /// built.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            LanguageManager = new LangID(components);
            SuspendLayout();
            Text = "Galrelia";
            ClientSize = new Size(1180, 720);
            StartPosition = FormStartPosition.CenterScreen;
            Load += new EventHandler(frmMain_Load);
            Resize += new EventHandler(frmMain_Resize);
            FormClosing += new FormClosingEventHandler(frmMain_FormClosing);
            FormClosed += new FormClosedEventHandler(frmMain_FormClosed);

            // menu
            menuStrip = new MenuStrip();
            fileToolStripMenuItem = AddMenu(menuStrip.Items, null);
            toolReadConfig = AddMenu(fileToolStripMenuItem.DropDownItems, leggiConfigurazioneDelloStrumentoToolStripMenuItem_Click);
            toolSalvaModifiche = AddMenu(fileToolStripMenuItem.DropDownItems, toolSalvaModifiche_Click);
            fileToolStripMenuItem.DropDownItems.Add(new ToolStripSeparator());
            toolReadFromFile = AddMenu(fileToolStripMenuItem.DropDownItems, leggiConfigurazioneDaFileToolStripMenuItem_Click);
            toolSaveToFile = AddMenu(fileToolStripMenuItem.DropDownItems, salvaConfigurazioneSuFileToolStripMenuItem_Click);
            fileToolStripMenuItem.DropDownItems.Add(new ToolStripSeparator());
            toolClose = AddMenu(fileToolStripMenuItem.DropDownItems, chiudiToolStripMenuItem1_Click);
            toolComunication = AddMenu(menuStrip.Items, null);
            toolOpenCommunication = AddMenu(toolComunication.DropDownItems, apriComunicazioneToolStripMenuItem_Click);
            toolCloseComunication = AddMenu(toolComunication.DropDownItems, chiudiComunicazioneToolStripMenuItem_Click);
            toolOptionsComunication = AddMenu(toolComunication.DropDownItems, opzioniToolStripMenuItem1_Click);
            finestreToolStripMenuItem = AddMenu(menuStrip.Items, null);
            toolInformazioni = AddMenu(finestreToolStripMenuItem.DropDownItems, toolInformazioni_Click);
            toolImpostazioni = AddMenu(finestreToolStripMenuItem.DropDownItems, toolImpostazioni_Click);
            toolTesti = AddMenu(finestreToolStripMenuItem.DropDownItems, toolTesti_Click);
            toolCombustibili = AddMenu(finestreToolStripMenuItem.DropDownItems, toolCombustibili_Click);
            toolAllarmi = AddMenu(finestreToolStripMenuItem.DropDownItems, toolAllarmi_Click);
            toolAnalisi = AddMenu(finestreToolStripMenuItem.DropDownItems, toolAnalisi_Click);
            toolStrumenti = AddMenu(menuStrip.Items, toolStrumenti_Click);
            toolScaricaAnalisi = AddMenu(toolStrumenti.DropDownItems, toolScaricaAnalisi_Click);
            toolUpdateName = AddMenu(toolStrumenti.DropDownItems, toolUpdateName_Click);
            toolStrumenti.DropDownItems.Add(new ToolStripSeparator());
            toolOpzioni = AddMenu(toolStrumenti.DropDownItems, toolOpzioni_Click);
            toolDatiSensori = AddMenu(toolStrumenti.DropDownItems, datiSensoriToolStripMenuItem_Click);
            datiManutenzioneToolStripMenuItem = AddMenu(toolStrumenti.DropDownItems, datiManutenzioneToolStripMenuItem_Click);
            LanguageManager.AddControl(datiManutenzioneToolStripMenuItem, "2040");
            toolResetFactory = AddMenu(toolStrumenti.DropDownItems, toolResetFactory_Click);
            toolStrumenti.DropDownItems.Add(new ToolStripSeparator());
            toolModelli = AddMenu(toolStrumenti.DropDownItems, gestioneModelliToolStripMenuItem_Click);
            toolLingua = AddMenu(toolStrumenti.DropDownItems, toolLingua_Click);
            toolOpzioniGenerali = AddMenu(toolStrumenti.DropDownItems, toolOpzioniGenerali_Click);
            toolAiuto = AddMenu(menuStrip.Items, null);
            toolGuida = AddMenu(toolAiuto.DropDownItems, toolGuida_Click);
            toolUnlock = AddMenu(toolAiuto.DropDownItems, sbloccaApplicazioneToolStripMenuItem_Click);
            toolInfo = AddMenu(toolAiuto.DropDownItems, informazioniToolStripMenuItem_Click);

            // pulsanti delle pagine e stato della comunicazione
            panelButtons = new Panel { Dock = DockStyle.Left, Width = 160 };
            btnConnect = AddPageButton("2200", 10, btnConnect_Click);
            btnConnect.Bistable = true;
            btnInfo = AddPageButton("0173", 70, btnInfo_Click);
            btnConfig = AddPageButton("0174", 115, btnConfig_Click);
            btnTesti = AddPageButton("0175", 160, btnTesti_Click);
            btnCombustibili = AddPageButton("0176", 205, btnCombustibili_Click);
            btnAllarmi = AddPageButton("0177", 250, btnAllarmi_Click);
            btnAnalisi = AddPageButton("0178", 295, btnAnalisi_Click);
            btnSalva = AddPageButton("0164", 355, btnSalva_Click);
            txtState = AddString(panelButtons, "txtState", 8, 420, 144, 40);
            txtState.TextEnabled = false;

            InitializePageInfo();
            InitializePageConfigurazione();
            InitializePageTesti();
            InitializePageCombustibili();
            InitializePageAllarmi();
            InitializePageAnalisi();

            timerConnessione = new System.Windows.Forms.Timer(components) { Interval = 1000, Enabled = true };
            timerConnessione.Tick += new EventHandler(timerConnessione_Tick);

            Controls.Add(panelButtons);
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;
            ResumeLayout(false);
            PerformLayout();
        }

        private void InitializePageInfo()
        {
            // g is a short alias for the page, which is also stored in groupInfoDispositivo.
            GroupBox g = groupInfoDispositivo = AddPage("groupInfoDispositivo", "0173");
            // Built directly and not through AddLabel because it needs a larger bold font. It has
            // no language ID.
            lblModello = new Label { Location = new Point(20, 24), Size = new Size(420, 28), Font = new Font("Arial", 14, FontStyle.Bold) };
            g.Controls.Add(lblModello);
            AddLabel(g, "2100", 20, 60, 160);
            cmbModel = AddCombo(g, "cmbModel", 190, 60, 200);
            // DropDown lets a model name be typed as well as picked from the list.
            cmbModel.DropDownStyle = ComboBoxStyle.DropDown;
            cmbModel.SelectedIndexChanged += new EventHandler(cmbModel_SelectedIndexChanged);
            AddLabel(g, "2070", 20, 90, 160);
            cmbRetailer = AddCombo(g, "cmbRetailer", 190, 90, 200);
            AddLabel(g, "1142", 20, 120, 160);
            txtMarchioGalrelia = AddString(g, "txtMarchioGalrelia", 190, 120, 200, 20);
            AddLabel(g, "1079", 20, 150, 160);
            txtSeriale = AddString(g, "txtSeriale", 190, 150, 200, 8);
            AddLabel(g, "2101", 20, 180, 160);
            txtPassword = AddString(g, "txtPassword", 190, 180, 200, 4);
            AddLabel(g, "2041", 20, 210, 160);
            // These value labels get null IDs, so LangID never overwrites the versions shown in
            // them.
            lblVersioneFW = AddLabel(g, null, 190, 210, 200);
            AddLabel(g, "2042", 20, 235, 160);
            lblVersioneHW = AddLabel(g, null, 190, 235, 200);
            AddLabel(g, "2102", 20, 260, 160);
            lblVersioneEEP = AddLabel(g, null, 190, 260, 200);
            AddLabel(g, "2103", 20, 285, 160);
            lblProtocol = AddLabel(g, null, 190, 285, 200);
            AddLabel(g, "2044", 20, 315, 160);
            txtManutenzione = AddString(g, "txtManutenzione", 190, 315, 200, 10);
            btnUpdateManutenzione = AddButton(g, "2104", 400, 314, 100, btnUpdateManutenzione_Click);
            AddLabel(g, "2043", 20, 345, 160);
            txtOreFunzionamento = AddString(g, "txtOreFunzionamento", 190, 345, 200, 16);
            btnUpdateManutenzioneTime = AddButton(g, "2105", 400, 344, 100, btnUpdateManutenzioneTime_Click);
            btnResetNMI = AddButton(g, "2106", 190, 385, 200, btnResetNMI_Click);

            chkPresentazione = AddCheck(g, "chkPresentazione", "2107", 560, 60, 260);
            chkBluetooth = AddCheck(g, "chkBluetooth", "2108", 560, 90, 260);
            chkStampaNormative = AddCheck(g, "chkStampaNormative", "2109", 560, 120, 260);
            chkDiluitor = AddCheck(g, "chkDiluitor", "2110", 560, 150, 260);
            // UserCheck raises its own CheckedChange delegate, not an EventHandler.
            chkDiluitor.CheckedChange += new UserCheck._checkedchanged(chkDiluitor_CheckedChange);
            AddLabel(g, "2111", 560, 195, 260);
            // The four gas positions are built in a loop and copied into the named fields
            // afterwards.
            UserCheck[] pos = new UserCheck[4];
            Label[] names = new Label[4], gases = new Label[4];
            for (int i = 0; i < 4; i++)
            {
                pos[i] = AddCheck(g, "chkGasPos" + (i + 1), null, 560, 225 + 30 * i, 30);
                // All four position boxes share one handler.
                pos[i].CheckedChange += new UserCheck._checkedchanged(chkGasPos_CheckedChange);
                // The IDs are "211" + (3 + i), that is 2113 to 2116, on rows at y 225, 255, 285
                // and 315.
                names[i] = AddLabel(g, "211" + (3 + i), 595, 225 + 30 * i, 90);
                gases[i] = AddLabel(g, null, 690, 225 + 30 * i, 180);
            }
            chkGasPos1 = pos[0]; chkGasPos2 = pos[1]; chkGasPos3 = pos[2]; chkGasPos4 = pos[3];
            labelGasSensor1 = names[0]; labelGasSensor2 = names[1]; labelGasSensor3 = names[2]; labelGasSensor4 = names[3];
            lblGasSensor1 = gases[0]; lblGasSensor2 = gases[1]; lblGasSensor3 = gases[2]; lblGasSensor4 = gases[3];
        }

        private void InitializePageConfigurazione()
        {
            groupConfigurazione = AddPage("groupConfigurazione", "0174");
            // Three TabPages follow, each titled by its own language ID.
            tabConfigurazione = new TabControl { Dock = DockStyle.Fill };
            groupConfigurazione.Controls.Add(tabConfigurazione);
            TabPage t = new TabPage();
            LanguageManager.AddControl(t, "2120");
            tabConfigurazione.TabPages.Add(t);
            AddLabel(t, "2127", 20, 20, 200);
            cmbLingua = AddCombo(t, "cmbLingua", 230, 20, 180);
            cmbLingua.SelectedIndexChanged += new EventHandler(cmbLingua_SelectedIndexChanged);
            AddLabel(t, "1077", 20, 50, 200);
            cmbOperatori = AddCombo(t, "cmbOperatori", 230, 50, 180);
            AddLabel(t, "1084", 20, 80, 200);
            cmbCombustibileAttivo = AddCombo(t, "cmbCombustibileAttivo", 230, 80, 180);
            AddLabel(t, "2121", 20, 110, 200);
            // The 0 to 10 range matches the TrackBar beside it, whose Maximum is also 10. Each of
            // the two controls has its own change handler.
            txtContrasto = AddNumber(t, "txtContrasto", 230, 110, 50, 0, 10);
            txtContrasto.TextChanged += new TextInput._TextChanged(txtContrasto_TextChanged);
            trackContrasto = new TrackBar { Location = new Point(290, 105), Size = new Size(150, 30), Maximum = 10 };
            trackContrasto.Scroll += new EventHandler(trackContrasto_Scroll);
            t.Controls.Add(trackContrasto);
            AddLabel(t, "2122", 20, 140, 200);
            cmbBuzzer = AddCombo(t, "cmbBuzzer", 230, 140, 180);
            AddLabel(t, "2123", 20, 170, 200);
            cmbClockEU = AddCombo(t, "cmbClockEU", 230, 170, 180);
            AddLabel(t, "2124", 20, 200, 200);
            // Autozero time accepts 30 to 600, and the memory position below accepts 1 to 300.
            txtTempoAutozero = AddNumber(t, "txtTempoAutozero", 230, 200, 80, 30, 600);
            AddLabel(t, "2125", 20, 230, 200);
            txtPosMemoria = AddNumber(t, "txtPosMemoria", 230, 230, 80, 1, 300);
            AddLabel(t, "2126", 20, 260, 200);
            lblUltimaPosizione = AddLabel(t, null, 230, 260, 80);
            AddLabel(t, "2128", 20, 290, 200);
            cmbDeprimometro = AddCombo(t, "cmbDeprimometro", 230, 290, 180);

            t = new TabPage();
            LanguageManager.AddControl(t, "2130");
            tabConfigurazione.TabPages.Add(t);
            AddLabel(t, "2131", 20, 20, 200);
            cmbPressione = AddCombo(t, "cmbPressione", 230, 20, 120);
            label17 = AddLabel(t, "2132", 20, 50, 200);
            cmbTemperatura = AddCombo(t, "cmbTemperatura", 230, 50, 120);
            // le unità dei sensori si impilano sotto la temperatura (SetGasControlView)
            Label[] units = new Label[4];
            UserCombo[] combos = new UserCombo[4];
            // Rows sit 27 pixels apart at y 77, 104, 131 and 158, so chkRifO2 at 195 comes below
            // the last one.
            for (int i = 0; i < 4; i++)
            {
                units[i] = AddLabel(t, null, 20, 77 + 27 * i, 200);
                combos[i] = AddCombo(t, "cmbUnita" + (i + 1), 230, 77 + 27 * i, 120);
                combos[i].SelectedIndexChanged += new EventHandler(cmbUnita_SelectedIndexChanged);
            }
            lblUnita1 = units[0]; lblUnita2 = units[1]; lblUnita3 = units[2]; lblUnita4 = units[3];
            cmbUnita1 = combos[0]; cmbUnita2 = combos[1]; cmbUnita3 = combos[2]; cmbUnita4 = combos[3];
            // The pressure and temperature handlers are attached after the loop. All four unit
            // combos share cmbUnita_SelectedIndexChanged.
            cmbPressione.SelectedIndexChanged += new EventHandler(cmbPressione_SelectedIndexChanged);
            cmbTemperatura.SelectedIndexChanged += new EventHandler(cmbTemperatura_SelectedIndexChanged);
            chkRifO2 = AddCheck(t, "chkRifO2", "2133", 20, 195, 330);
            // i riferimenti di O2 si impilano sotto chkRifO2
            Label[] o2 = new Label[3];
            TextInput[] o2Text = new TextInput[3];
            for (int i = 0; i < 3; i++)
            {
                o2[i] = AddLabel(t, null, 20, 222 + 27 * i, 200);
                // The names run from txtO2_Gas2 to txtO2_Gas4 (i + 2), at y 222, 249 and 276, and
                // each accepts 0 to 21.
                o2Text[i] = AddNumber(t, "txtO2_Gas" + (i + 2), 230, 222 + 27 * i, 80, 0, 21);
            }
            lblO2_Gas2 = o2[0]; lblO2_Gas3 = o2[1]; lblO2_Gas4 = o2[2];
            txtO2_Gas2 = o2Text[0]; txtO2_Gas3 = o2Text[1]; txtO2_Gas4 = o2Text[2];
            AddLabel(t, "2134", 420, 20, 200);
            txtNOx_PERC = AddNumber(t, "txtNOx_PERC", 630, 20, 80, 0, 100);
            AddLabel(t, "1085", 420, 50, 200);
            // Altitude accepts 0 to 25500. NOx percentage and humidity accept 0 to 100.
            txtAltitudine = AddNumber(t, "txtAltitudine", 630, 50, 80, 0, 25500);
            AddLabel(t, "1086", 420, 80, 200);
            txtUmidita = AddNumber(t, "txtUmidita", 630, 80, 80, 0, 100);

            t = new TabPage();
            LanguageManager.AddControl(t, "2140");
            tabConfigurazione.TabPages.Add(t);
            AddLabel(t, "2141", 20, 20, 200);
            cmbAnalisiAutomatica = AddCombo(t, "cmbAnalisiAutomatica", 230, 20, 180);
            cmbAnalisiAutomatica.SelectedIndexChanged += new EventHandler(cmbAnalisiAutomatica_SelectedIndexChanged);
            AddLabel(t, "2142", 20, 50, 200);
            // The analysis interval accepts 1 to 65535, and the receipt count further down accepts
            // 1 to 9.
            txtIntervalloAnalisi = AddNumber(t, "txtIntervalloAnalisi", 230, 50, 80, 1, 65535);
            chkStampaAnalisi = AddCheck(t, "chkStampaAnalisi", "2143", 20, 80, 390);
            AddLabel(t, "2144", 20, 115, 200);
            cmbModelloScontrino = AddCombo(t, "cmbModelloScontrino", 230, 115, 180);
            AddLabel(t, "2145", 20, 145, 200);
            txtNumScontrini = AddNumber(t, "txtNumScontrini", 230, 145, 80, 1, 9);
            AddLabel(t, "2146", 20, 175, 200);
            cmbDiluitorMode = AddCombo(t, "cmbDiluitorMode", 230, 175, 180);
            cmbDiluitorMode.SelectedIndexChanged += new EventHandler(cmbDiluitorMode_SelectedIndexChanged);
            AddLabel(t, "2147", 20, 205, 200);
            txtDiluitorThres = AddNumber(t, "txtDiluitorThres", 230, 205, 80, 100, 20000);
            // Besides the 100 to 20000 range, the threshold has a Leave handler that runs when
            // focus leaves it.
            txtDiluitorThres.Leave += new EventHandler(txtDiluitorThres_Leave);
            AddLabel(t, "2148", 20, 235, 200);
            cmbThPowMode = AddCombo(t, "cmbThPowMode", 230, 235, 180);
            cmbThPowMode.SelectedIndexChanged += new EventHandler(cmbThPowMode_SelectedIndexChanged);
            // label86 and label62 are the captions of the two rows under cmbThPowMode, kept in
            // fields like their inputs.
            label86 = AddLabel(t, "2149", 20, 265, 200);
            cmbThPowType = AddCombo(t, "cmbThPowType", 230, 265, 180);
            cmbThPowType.SelectedIndexChanged += new EventHandler(cmbThPowType_SelectedIndexChanged);
            label62 = AddLabel(t, "2150", 20, 295, 200);
            txtThPowEla = AddNumber(t, "txtThPowEla", 230, 295, 80, 0, 65535);
        }

        private void InitializePageTesti()
        {
            GroupBox g = groupTesti = AddPage("groupTesti", "0175");
            AddLabel(g, "2160", 20, 25, 260);
            TextInput[] header = new TextInput[4];
            for (int i = 0; i < 4; i++)
                header[i] = AddString(g, "txtScontrino" + (i + 1), 20, 50 + 28 * i, 260, 24);
            txtScontrino1 = header[0]; txtScontrino2 = header[1]; txtScontrino3 = header[2]; txtScontrino4 = header[3];
            AddLabel(g, "2161", 20, 170, 260);
            TextInput[] op = new TextInput[3];
            for (int i = 0; i < 3; i++)
                op[i] = AddString(g, "txtOperatore" + (i + 1), 20, 195 + 28 * i, 260, 16);
            txtOperatore1 = op[0]; txtOperatore2 = op[1]; txtOperatore3 = op[2];

            // testi di assistenza e presentazione: visibili ma non modificabili dal cliente
            groupBox8 = new GroupBox { Location = new Point(310, 20), Size = new Size(560, 420), Tag = "1011" };
            LanguageManager.AddControl(groupBox8, "2162");
            g.Controls.Add(groupBox8);
            AddLabel(groupBox8, "2163", 15, 20, 240);
            TextInput[] service = new TextInput[3];
            for (int i = 0; i < 3; i++)
                service[i] = AddString(groupBox8, "txtInfoService" + (i + 1), 15, 45 + 28 * i, 240, 19);
            txtInfoService1 = service[0]; txtInfoService2 = service[1]; txtInfoService3 = service[2];
            AddLabel(groupBox8, "2165", 15, 140, 240);
            TextInput[] magg = new TextInput[4];
            for (int i = 0; i < 4; i++)
                magg[i] = AddString(groupBox8, "txtPresM" + (i + 1), 15, 165 + 28 * i, 240, 14);
            txtPresM1 = magg[0]; txtPresM2 = magg[1]; txtPresM3 = magg[2]; txtPresM4 = magg[3];
            AddLabel(groupBox8, "2164", 290, 20, 250);
            TextInput[] pres = new TextInput[8];
            for (int i = 0; i < 8; i++)
                pres[i] = AddString(groupBox8, "txtPres" + (i + 1), 290, 45 + 28 * i, 250, 21);
            txtPres1 = pres[0]; txtPres2 = pres[1]; txtPres3 = pres[2]; txtPres4 = pres[3];
            txtPres5 = pres[4]; txtPres6 = pres[5]; txtPres7 = pres[6]; txtPres8 = pres[7];
        }

        private void InitializePageCombustibili()
        {
            groupCombustibili = AddPage("groupCombustibili", "0176");
            tabCombustibili = new TabControl { Dock = DockStyle.Fill };
            groupCombustibili.Controls.Add(tabCombustibili);
            // AutoScroll lets a page scroll when its header row, which ends at x 1009, is wider
            // than the visible area.
            tabPageFixedFuels = new TabPage { AutoScroll = true };
            tabPageUserFuels = new TabPage { AutoScroll = true };
            LanguageManager.AddControl(tabPageFixedFuels, "2170");
            LanguageManager.AddControl(tabPageUserFuels, "2171");
            tabCombustibili.TabPages.Add(tabPageFixedFuels);
            tabCombustibili.TabPages.Add(tabPageUserFuels);
            // intestazioni delle colonne create da CreateTextInputCombustible
            string[] columns = { null, "CO2 max", "A1", "A2", "B", "CO conv", "NO conv", "NO2 conv", "SO2 conv", "PCI", "PCS", "m H2O", "m aria", "V gas dry", "rho" };
            // x holds 16 positions and columns holds 15 names. Indexes 0 and 15 take language IDs
            // instead, so columns[0] is never read and index 15 never reaches columns.
            int[] x = { 37, 142, 200, 258, 316, 374, 432, 490, 548, 606, 664, 722, 780, 838, 896, 954 };
            foreach (TabPage page in new[] { tabPageFixedFuels, tabPageUserFuels })
            {
                // The fixed-fuel page shows 14 headers, ending at "V gas dry". The user page adds
                // "rho" and a sixteenth header with ID 2173.
                int count = page == tabPageFixedFuels ? 14 : 16;
                for (int i = 0; i < count; i++)
                {
                    // The first header is 95 pixels wide. The others are 55 wide on a 58-pixel
                    // step: the second at 142, the third at 200.
                    Label header = new Label { Location = new Point(x[i], 20), Size = new Size(i == 0 ? 95 : 55, 30), TextAlign = ContentAlignment.BottomCenter };
                    page.Controls.Add(header);
                    if (i == 0)
                        LanguageManager.AddControl(header, "2172");
                    else if (i == 15)
                        LanguageManager.AddControl(header, "2173");
                    else
                        header.Text = columns[i];
                    // Header 13, "V gas dry", is kept in lblVGD for the fixed page and in lblVGD2
                    // for the user page.
                    if (i == 13)
                    {
                        if (page == tabPageFixedFuels) lblVGD = header; else lblVGD2 = header;
                    }
                }
            }
        }

        private void InitializePageAllarmi()
        {
            GroupBox g = groupAllarmi = AddPage("groupAllarmi", "0177");
            AddLabel(g, "2180", 20, 25, 180);
            AddLabel(g, "2181", 210, 25, 120);
            AddLabel(g, "2182", 340, 25, 100);
            AddLabel(g, "0039", 450, 25, 120);
            UserCombo[] alarm = new UserCombo[5], state = new UserCombo[5], unit = new UserCombo[5];
            TextInput[] threshold = new TextInput[5];
            // Each row gets its own handler, taken from this array by the row index.
            EventHandler[] changed = { cmbAlarm1_SelectedIndexChanged, cmbAlarm2_SelectedIndexChanged, cmbAlarm3_SelectedIndexChanged, cmbAlarm4_SelectedIndexChanged, cmbAlarm5_SelectedIndexChanged };
            // Five rows 32 pixels apart from y 55. Thresholds accept 0 to 100000.
            for (int i = 0; i < 5; i++)
            {
                alarm[i] = AddCombo(g, "cmbAlarm" + (i + 1), 20, 55 + 32 * i, 180);
                alarm[i].SelectedIndexChanged += changed[i];
                state[i] = AddCombo(g, "cmbStatoAlarm" + (i + 1), 210, 55 + 32 * i, 120);
                threshold[i] = AddNumber(g, "txtSogliaAlarm" + (i + 1), 340, 55 + 32 * i, 100, 0, 100000);
                unit[i] = AddCombo(g, "cmbUM" + (i + 1), 450, 55 + 32 * i, 120);
            }
            cmbAlarm1 = alarm[0]; cmbAlarm2 = alarm[1]; cmbAlarm3 = alarm[2]; cmbAlarm4 = alarm[3]; cmbAlarm5 = alarm[4];
            cmbStatoAlarm1 = state[0]; cmbStatoAlarm2 = state[1]; cmbStatoAlarm3 = state[2]; cmbStatoAlarm4 = state[3]; cmbStatoAlarm5 = state[4];
            txtSogliaAlarm1 = threshold[0]; txtSogliaAlarm2 = threshold[1]; txtSogliaAlarm3 = threshold[2]; txtSogliaAlarm4 = threshold[3]; txtSogliaAlarm5 = threshold[4];
            cmbUM1 = unit[0]; cmbUM2 = unit[1]; cmbUM3 = unit[2]; cmbUM4 = unit[3]; cmbUM5 = unit[4];
        }

        private void InitializePageAnalisi()
        {
            groupAnalisi = AddPage("groupAnalisi", "0178");
            toolStripAnalisi = new ToolStrip { Dock = DockStyle.Top };
            btnScaricaAnalisi = new ToolStripButton();
            btnScaricaAnalisi.Click += new EventHandler(btnScaricaAnalisi_Click);
            btnEliminaAnalisi = new ToolStripButton();
            btnEliminaAnalisi.Click += new EventHandler(btnEliminaAnalisi_Click);
            btnReport = new ToolStripButton();
            btnReport.Click += new EventHandler(btnReport_Click);
            toolStripAnalisi.Items.AddRange(new ToolStripItem[] { btnScaricaAnalisi, btnEliminaAnalisi, btnReport });
            // With HideSelection off, the selected rows stay highlighted when focus moves to the
            // toolbar.
            listAnalisi = new EditableListView { Name = "listAnalisi", Dock = DockStyle.Fill, HideSelection = false };
            colMemoria = listAnalisi.Columns.Add("", 90);
            colStato = listAnalisi.Columns.Add("", 30);
            colDataOraAnalisi = listAnalisi.Columns.Add("", 180);
            colCliente = listAnalisi.Columns.Add("", 260);
            colNumero = listAnalisi.Columns.Add("", 80);
            // Only colNumero gets a language ID here, and the other headers start empty.
            LanguageManager.AddControl(colNumero, "1081");
            listAnalisi.MouseDoubleClick += new MouseEventHandler(listAnalisi_MouseDoubleClick);
            listAnalisi.SelectedIndexChanged += new EventHandler(listAnalisi_SelectedIndexChanged);
            // The toolbar is added after the list, so it docks first at the top and the Fill list
            // takes the rest.
            groupAnalisi.Controls.Add(listAnalisi);
            groupAnalisi.Controls.Add(toolStripAnalisi);
        }

        /// <summary>
        /// Riempie, nella lingua del programma, le liste a scelta fissa; la scelta fatta resta
        /// </summary>
        private void SetComboBoxLanguage()
        {
            // IDs are passed in index order, so a given index picks the same entry in every
            // language.
            Fill(cmbBuzzer, "2190", "2191", "2192");
            Fill(cmbClockEU, "2024", "2025");
            Fill(cmbAnalisiAutomatica, "2193", "2194", "2195");
            Fill(cmbDeprimometro, "2196", "2197");
            Fill(cmbThPowMode, "2198", "2199");
            Fill(cmbThPowType, "2201", "2202");
            Fill(cmbModelloScontrino, "1165", "1166", "1167");
            Fill(cmbDiluitorMode, "1176", "1177", "1178");
            // All five status combos get the same two entries.
            foreach (UserCombo state in new[] { cmbStatoAlarm1, cmbStatoAlarm2, cmbStatoAlarm3, cmbStatoAlarm4, cmbStatoAlarm5 })
                Fill(state, "2203", "2204");
            // fase dei combustibili utente, nell'ordine di COMB_PHASE_ENUM
            for (int i = 17; i <= 32; i++)
            {
                // Indexes 17 to 32 cover 16 user-fuel phase combos, and a null result is skipped.
                UserCombo phase = FindUserCombo("txtPhaseUser", i);
                if (phase != null)
                    Fill(phase, "2206", "2207", "2208");
            }
            // Nine alarm quantities: six gas names from F24, then three texts by ID.
            string[] names = { F24.TYPEtoString(F24.F24TYPE.TYPE_O2, LanguageManager), F24.TYPEtoString(F24.F24TYPE.TYPE_CO, LanguageManager),
                F24.TYPEtoString(F24.F24TYPE.TYPE_NO, LanguageManager), F24.TYPEtoString(F24.F24TYPE.TYPE_NO2, LanguageManager),
                F24.TYPEtoString(F24.F24TYPE.TYPE_SO2, LanguageManager), F24.TYPEtoString(F24.F24TYPE.TYPE_CxHy, LanguageManager),
                LanguageManager.GetTextFromID("1089"), LanguageManager.GetTextFromID("1087"), LanguageManager.GetTextFromID("1088") };
            object[] alarms = new object[names.Length];
            for (int i = 0; i < names.Length; i++)
                alarms[i] = new AlarmItem(names[i], (byte)i);
            // All five alarm combos receive the same nine item objects.
            foreach (UserCombo alarm in new[] { cmbAlarm1, cmbAlarm2, cmbAlarm3, cmbAlarm4, cmbAlarm5 })
                Fill(alarm, alarms);
        }

        /// <summary>
        /// All'avvio e dopo un cambio di lingua (frmLingua), i testi che LangID.SetLanguage non
        /// assegna: il pulsante Connetti/Disconnetti, le liste a scelta fissa e i nomi dei sensori letti
        /// </summary>
        internal void SetLanguageTexts()
        {
            // btnConnect is also registered with ID 2200, but LangID sets only Text, so its two
            // state texts are set here.
            btnConnect.OffText = LanguageManager.GetTextFromID("2200");
            btnConnect.OnText = LanguageManager.GetTextFromID("2205");
            SetComboBoxLanguage();
            // At startup the field is still null, so sensor names are relabelled only after that
            // data has been set.
            if (_original_chemist_data != null)
                SetGasControlView(_chemist_data);
        }

        private void Fill(ComboBox combo, params string[] ids)
        {
            object[] texts = new object[ids.Length];
            for (int i = 0; i < ids.Length; i++)
                texts[i] = LanguageManager.GetTextFromID(ids[i]);
            Fill(combo, texts);
        }

        /// <summary>
        /// Le voci di una lista; se ci sono già, ognuna cambia al suo posto: la scelta resta, senza
        /// SelectedIndexChanged, e non conta come modifica
        /// </summary>
        private static void Fill(ComboBox combo, object[] items)
        {
            // On the first call cmbBuzzer has 0 items against 3 texts, so it is filled by
            // AddRange. After a language change 3 equals 3, and each entry is swapped in place.
            if (combo.Items.Count == items.Length)
            {
                for (int i = 0; i < items.Length; i++)
                    combo.Items[i] = items[i];
                return;
            }
            // Clear drops any selection, so a list whose length changes starts with nothing
            // selected.
            combo.Items.Clear();
            combo.Items.AddRange(items);
        }
        #endregion
    }
}
