using System;
using System.IO;
using System.Windows.Forms;
using Rebex.Net;
using System.Diagnostics;
using System.Timers;

namespace Galrelia
{
    /// <summary>
    /// Classe per aggiornamento applicazione via ftp
    /// </summary>
    public class Update
    { 
        /// <summary>
        /// Client ftp
        /// </summary>
        private Ftp _ftp;

        #region Parametri per aggiornamento dell'applicazione
        /// <summary>
        /// Hostname (da file di configurazione)
        /// </summary>
        private string _host_name;

        /// <summary>
        /// Nome utente (da file di configurazione)
        /// </summary>
        private string _user;

        /// <summary>
        /// Password (da file di configurazione)
        /// </summary>
        private string _password;

        /// <summary>
        /// Cartella remota da controllare (da file di configurazione)
        /// </summary>
        private string _remote_path;

        /// <summary>
        /// Versione corrente (dell'applicazione che si sta lanciando)
        /// </summary>
        private int _current_version = 0;
        #endregion

        /// <summary>
        /// Manager delle lingue
        /// </summary>
        private LangID _language_manager;

        /// <summary>
        /// Timer per gestione connessione Ftp e download aggiornamento
        /// </summary>
        private System.Timers.Timer _timer;

        /// <summary>
        /// Permetto la gestione dei messaggiper la GUI del Main
        /// </summary>
        private frmMain _frm_main;

        /// <summary>
        /// Check di aggiornamento silente. Se true non dà alcun messaggio
        /// </summary>
        private bool _silent;

        /// <summary>
        /// Elemento da aggiornare
        /// </summary>
        private FtpItem _itemtoupdate;

        /// <summary>
        /// Ultima versione trovata sul server ftp
        /// </summary>
        private int _last_ftp_version = 0;

        /// <summary>
        /// Stato sistema del trasferimento ftp
        /// </summary>
        private int _state = 0;

        /// <summary>
        /// Timeout per la connessione
        /// </summary>
        private int _timeout = 2000;

        /// <summary>
        /// Finestra di progresso del download
        /// </summary>
        private frmUpdate _frmUpdate;

        /// <summary>
        /// Evento di fine rilevamento aggiornamento
        /// </summary>
        public event _end_update EndUpdate;

        /// <summary>
        /// Dimensione del file remoto
        /// </summary>
        private long _fileSize = -1;

        /// <summary>
        /// Inizializzazione dell'oggetto update
        /// </summary>
        /// <param name="language_manager">Classe con i testi in lingua</param>
        /// <param name="frm">GUI principale</param>
        public Update(LangID language_manager,frmMain frm)
        { 
            // aggiorno la variabile dei testi in lingua
            _language_manager = language_manager;

            //aggiorno la variabile per i messaggi
            _frm_main = frm;

            // inizializzazione della classe ftp
            _ftp = new Ftp();
            _ftp.TransferProgress += new FtpTransferProgressEventHandler(TransferProgress);
        }

        /// <summary>
        /// Avvio aggiornamento
        /// </summary>
        /// <param name="silent">Check di aggiornamento silente. Se true non dà alcun messaggio</param>
        public void StartUpdate(bool silent)
        {
            //controllo se il sistema è in update per altri motiuvi
            if (_state != 0)
            {
                // Only runs from state 0. After a cycle ends through 101, the state stays 101.
                ShowMessage(_language_manager.GetTextFromID("1204"), _language_manager.GetTextFromID("1200")); 
                return;
            }
 
            // visualizzo la finestra di attesa per verifica aggiornamento
            if (!silent)
            {
                _frmUpdate = new frmUpdate(_frm_main,this);
                _frmUpdate.FormClosed += new FormClosedEventHandler(_frmUpdate_FormClosed);
                _frmUpdate.Show();
                _frmUpdate.TopMost = true;

                _frmUpdate.SetMessage(_language_manager.GetTextFromID("1225"));
            }

            // carico le impostazioni di aggiornamento
            if (!LoadUpdateSettings(silent))
            {
                CloseProgressForm();
                return;
            }

            // fisso il check silente
            _silent = silent;

            // avvio della routine di aggiornamento
            _ftp.Timeout = _timeout;
            // The timer and its handler are created once and reused by later checks.
            if (_timer == null)
            {
                _timer = new System.Timers.Timer(1000);
                _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
            }
            _timer.Start();
            // This is set after Start, but the first tick only comes after 1000 ms.
            _state = 1;
        }

        /// <summary>
        /// Gestione del timer per la connessione ftp
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            //fermo temporaneamente il timer
            _timer.Enabled = false;

            //gestisco i vari eventi del trasferimento ftp automatico
            switch (_state)
            {
                // Steps, one per tick: 1 connect, 2 enter folder, 3 list, 4 ask and start
                // download, 0 idle while downloading, 5 launch updater, 100 no update found, 101
                // disconnect and finish. The timer is stopped during each step, so a slow connect
                // or prompt never overlaps the next tick.
                case 1: //connessione al server ftp
                    // A connection left over from an earlier check is reused.
                    if (_ftp.State == FtpState.Ready)
                    {
                        _state++;
                        break;
                    }
                    try
                    {
                        _ftp.Connect(_host_name, 21);
                        _ftp.Login(_user, _password);

                        // _last_ftp_version is not reset, so a later check only picks versions
                        // above the highest already seen.
                        _itemtoupdate = null;

                        _state++;
                    }
                    catch (FtpException ex)
                    {
                        if (!_silent)
                            ShowMessage(_language_manager.GetTextFromID("1203"), _language_manager.GetTextFromID("1200"));
                        Logger.AddLog(true, "_timer_Elapsed", ex.Message);
                        _state = 101;
                    }
                    break;
                case 2:
                    try
                    {
                        // The path is split on backslashes. Blank segments are skipped, and each
                        // folder is entered in turn starting from the login folder.
                        string[] paths = _remote_path.Split('\\');

                        foreach (string subpath in paths)
                        {
                            if (subpath.Trim() != "")
                                _ftp.ChangeDirectory(subpath.Trim());
                        }
                        _state++;
                    }
                    catch (FtpException ex)
                    { 
                        if (!_silent)
                            ShowMessage(_language_manager.GetTextFromID("1213"), _language_manager.GetTextFromID("1200"));

                        Logger.AddLog(true, "_timer_Elapsed", ex.Message);
                        _state = 101;
                    }
                    break;
                case 3: //listo cartella

                    try
                    {
                        FtpList items = _ftp.GetList();

                        for (int i = 0; i < items.Count; i++)
                            CheckFileToUpdate(items[i]);

                        if (_itemtoupdate == null)
                            _state = 100;
                        else
                            _state++;
                    }
                    catch (FtpException ex)
                    {
                        if (!_silent)
                             ShowMessage(_language_manager.GetTextFromID("1207"), _language_manager.GetTextFromID("1200"));

                        Logger.AddLog(true, "_timer_Elapsed", ex.Message);
                        _state = 101;
                    }
                    break;
                case 4:
                    // This is also false when the user answers No, which ends the cycle without a
                    // message.
                    if (StartDownload())
                    { 
                        // passo in modalità di attesa update
                        _state = 0;
                    }
                    else
                        _state = 101;
                    break;
                case 5:
                    LaunchUpdate();
                    _state = 0; 
                    break;
                case 100:
                    CloseProgressForm();

                    if (!_silent)
                        ShowMessage(_language_manager.GetTextFromID("1206"), _language_manager.GetTextFromID("1205"));
                    _state++;
                    break;
                case 101: //timeout connessione
                    CloseProgressForm();
                    if (_ftp != null)
                    {
                        _ftp.Disconnect();
                        _ftp = null;
                    }

                    if (EndUpdate != null)
                        EndUpdate();
                    // Returning skips re-enabling the timer, so the cycle stops here. EndUpdate is
                    // raised only on this path.
                    return;
                case 0:
                default:
                    break;
            }

            //riattivo il timer
            _timer.Enabled = true;
        }

        /// <summary>
        /// Controllo se il file in questione dev'essere aggiornato
        /// </summary>
        /// <param name="item"></param>
        private void CheckFileToUpdate(FtpItem item)
        {
            if (!item.IsFile)//non è un file
                return;

            // controllo l'estensione
            string file = Path.GetFileNameWithoutExtension(item.Name);

            //10 è il numero di caratteri fissi per la versione (formato 0000000000)
            if (file.Length < 10)                
                return;

            // The version is the last 10 characters of the name without extension; for example
            // "app0000000123.zip" gives 123.
            string ver = file.Substring(file.Length - 10, 10);

            int ii = 0;

            // Values above 2147483647 fail to parse, and the file is ignored.
            if (int.TryParse(ver, out ii))
            {
                // A file must beat both the running version and the best found so far. On a tie
                // the first listed file wins.
                if ((ii > _last_ftp_version) && (ii > _current_version))
                {
                    _itemtoupdate = item;
                    _last_ftp_version = ii;
                }
            }
        }

        /// <summary>
        /// visualizza un messaggio da un thread esterno
        /// </summary>
        /// <param name="text"></param>
        /// <param name="caption"></param>
        private void ShowMessage(string text, string caption)
        {
            if (_frm_main.InvokeRequired)
            {
                _show_message OPT = new _show_message(ShowMessage);
                // Invoke runs the message box on the UI thread and blocks the timer thread until
                // the box is closed.
                _frm_main.Invoke (OPT,  new object[] { text, caption });
                return;
            }

            MessageBox.Show(_frm_main, text, caption);
        }

        private delegate void _show_message(string text, string caption);


        /// <summary>
        /// visualizza un messaggio da un thread esterno
        /// </summary>
        /// <param name="text"></param>
        /// <param name="caption"></param>
        private DialogResult ShowMessageBtn(string text, string caption, MessageBoxButtons buttons)
        {
            if (_frm_main.InvokeRequired)
            {
                _show_message_btn OPT = new _show_message_btn(ShowMessageBtn);
                // Invoke returns an object, so the button pressed is cast back to DialogResult.
                return (DialogResult)_frm_main.Invoke(OPT, new object[] { text, caption, buttons });
            }

            return MessageBox.Show(_frm_main, text, caption, buttons);
        }

        private delegate DialogResult _show_message_btn(string text, string caption, MessageBoxButtons buttons);

        /// <summary>
        /// Caricamento delle impostazioni dal file di configurazione
        /// </summary>
        /// <param name="silent"></param>
        /// <returns></returns>
        private bool LoadUpdateSettings(bool silent)
        {
            string filename = Path.Combine( Application.StartupPath, "update.info");

            // se il file non esiste do errore
            if (!File.Exists(filename))
            {
                if (!silent) 
                    MessageBox.Show(_frm_main, _language_manager.GetTextFromID("1201"), _language_manager.GetTextFromID("1200"));
                return false;
            }

            TextReader tr = new StreamReader(filename);

            // Expected lines are host, user, password, remote folder, timeout and version file
            // name. A missing line makes ReadLine return null and Trim throw, which is caught and
            // returns false.
            try
            {
                // carico le impostazioni
                _host_name = tr.ReadLine().Trim();
                _user = tr.ReadLine().Trim();
                _password = tr.ReadLine().Trim();
                _remote_path = tr.ReadLine().Trim();

                // When parsing fails, TryParse sets _timeout to 0.
                int.TryParse(tr.ReadLine().Trim(), out _timeout);

                string s_version = tr.ReadLine().Trim();
                s_version = Path.GetFileNameWithoutExtension(s_version);

                // A name shorter than 10 characters leaves the current version unchanged
                // (initially 0), so any server version counts as newer.
                if (s_version.Length >= 10)
                {
                    if (!int.TryParse(s_version.Substring(s_version.Length - 10, 10), out _current_version))
                    {
                        if (!silent)
                            MessageBox.Show(_frm_main, _language_manager.GetTextFromID("1202"), _language_manager.GetTextFromID("1200"));
                        tr.Close();
                        return false;
                    }
                }
                tr.Close();
         
            }
            catch (Exception ex)
            {
                if (!silent)
                        MessageBox.Show(_frm_main, _language_manager.GetTextFromID("1202"), _language_manager.GetTextFromID("1200"));
                Logger.AddLog(true, "LoadUpdateSettings", ex.Message);
                tr.Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check se la procedura di aggiornamento può essere lanciata
        /// </summary>
        /// <returns></returns>
        private bool IsFtpReady()
        {
            if ((_ftp == null) || (_ftp.State != FtpState.Ready))
                return false;
            return true;
        }

        /// <summary>
        /// Inizio la procedura di download
        /// </summary>
        /// <returns></returns>
        private bool StartDownload()
        { 
            //controllo se il download deve essere avviato
            if (ShowMessageBtn(_language_manager.GetTextFromID("1209") + "\r\n" + 
                                _language_manager.GetTextFromID("1210") + " " + _last_ftp_version.ToString(),
                                _language_manager.GetTextFromID("1211"),
                                MessageBoxButtons.YesNo) != DialogResult.Yes)
                return false;

            // visualizzo la finestra di attesa per aggiornamento
            if (_frmUpdate == null)
            {
                // The download question is asked even in silent mode. In that mode, or when the
                // user closed the first window, the progress window is created here.
                _frmUpdate = new frmUpdate(_frm_main, this);
                _frmUpdate.FormClosed += new FormClosedEventHandler(_frmUpdate_FormClosed);
                _frmUpdate.Show();
                _frmUpdate.TopMost = true; 
            }

            _frmUpdate.SetMessage(_language_manager.GetTextFromID("1226"));

            // avvio la fase di download
            if (_itemtoupdate != null)
            {
                // Binary mode keeps the bytes free of line-ending conversion.
                _ftp.SetTransferType(FtpTransferType.Binary);
                try
                {
                    // The temporary folder is emptied before each download. A delete failure is
                    // only logged, and CreateDirectory accepts an existing folder.
                    string path = Application.StartupPath + "\\$TMPUPD";

                    try
                    {
                        if (Directory.Exists(path))
                            Directory.Delete(path, true);
                    }
                    catch (Exception ex)
                    {
                        Logger.AddLog(true, "StartUpdate", ex.Message);
                    }
                    Directory.CreateDirectory(path);

                    path += "\\update.dat";

                    // The download is asynchronous, and completion is handled in DownloadCallback.
                    // Until _fileSize is set, progress events see -1 and are skipped.
                    _ftp.BeginGetFile(_itemtoupdate.Name, path, new AsyncCallback(DownloadCallback), null);
                    _fileSize = _itemtoupdate.Size;

                }
                catch (Exception ex)
                {
                    if (!_silent)
                        ShowMessage(_language_manager.GetTextFromID("1208"), _language_manager.GetTextFromID("1200"));

                    Logger.AddLog(true, "StartUpdate", ex.Message);
                    return false;
                }
            }
            return true;
        }

        void _frmUpdate_FormClosed(object sender, FormClosedEventArgs e)
        {
            _frmUpdate = null;
        }

        /// <summary>
        /// Callback per gestire la conclusione del download del file
        /// </summary>
        /// <param name="asyncResult"></param>
        public void DownloadCallback(IAsyncResult asyncResult)
        {
            asyncResult.AsyncWaitHandle.WaitOne();
            try
            {
                // The byte count must equal the size from the listing, otherwise the update is
                // dropped.
                if (_ftp.EndGetFile(asyncResult) == _fileSize)
                {
                    _state = 5;
                }
                else
                {
                    ShowMessage(_language_manager.GetTextFromID("1208"), _language_manager.GetTextFromID("1200"));
                    _state = 101;
                }
            }
            catch (FtpException ex)
            {
                ShowMessage(_language_manager.GetTextFromID("1208"), _language_manager.GetTextFromID("1200"));
                Logger.AddLog(true, "DownloadCallback", ex.Message);

                if (_ftp != null)
                    _ftp.Flush(1000);
            }
            catch (Exception ex)
            {
                ShowMessage(_language_manager.GetTextFromID("1208"), _language_manager.GetTextFromID("1200"));
                Logger.AddLog(true, "DownloadCallback", ex.Message);
                _state = 101;
            }

            CloseProgressForm();

            // Setting -1 stops further progress updates.
            _fileSize = -1;
        }

        private delegate void _CloseForm();

        /// <summary>
        /// Chiudo la finestra di progresso del download
        /// </summary>
        private void CloseProgressForm()
        {
            if (_frmUpdate != null)
            {
                if (_frmUpdate.InvokeRequired)
                {
                    _CloseForm OPT = new _CloseForm(CloseProgressForm);
                    // This runs on the window's thread, and FormClosed then clears _frmUpdate.
                    _frmUpdate.Invoke(OPT);
                    return;
                }

                _frmUpdate.Close();
            }
        }

        /// <summary>
        /// Gestione trasferimento e passaggio dati
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void TransferProgress(object sender, FtpTransferProgressEventArgs e)
        {
            if (e.State != FtpTransferState.None)
            {
                if (_fileSize > 0)
                {
                    // Decimal keeps the fraction; for example, 512000 of 2048000 bytes gives 25.
                    decimal percentage = ((decimal)e.BytesTransfered / _fileSize) * 100.0M;
                    if (_frmUpdate != null)
                        _frmUpdate.SetValue((int)percentage);
                }
            }
        }

        /// <summary>
        /// Operazione di abort
        /// </summary>
        public void Abort()
        {
            if (_frmUpdate != null)
            {
                _frmUpdate.Close();
                _frmUpdate = null;
            }

            if (_ftp != null)
            {
                _ftp.Abort();
            }
            _fileSize = -1;

            // The next tick disconnects and raises EndUpdate.
            _state = 101;
        }

        /// <summary>
        /// Update vero e proprio
        /// </summary>
        public void LaunchUpdate()
        {
            _ftp.Disconnect();
            string ex_name = Path.Combine(Application.StartupPath, "update.exe");
            // The updater gets a path relative to the working folder and the program name as its
            // arguments.
            StartProcess(ex_name, Path.Combine("$TMPUPD", "update.dat") + " EJ.exe");
        }

        /// <summary>
        /// Start e close del processo di update
        /// </summary>
        /// <param name="filename">Nome applicazione dell'update</param>
        /// <param name="arguments">Parametri</param>
        private void StartProcess(string filename, string arguments)
        {
            if (File.Exists(filename))
            {
                // creazione processo
                Process pr = new Process();
                pr.StartInfo.FileName = filename;
                // Without the shell, FileName must be an executable.
                pr.StartInfo.UseShellExecute = false;
                pr.StartInfo.Arguments = arguments;
                // The updater is not waited for, and the main window closes right away.
                pr.Start();

                // Chiusura applicazioni
                CloseMain();
            }
            else
            {
                ShowMessage(_language_manager.GetTextFromID("1212"), _language_manager.GetTextFromID("1200"));
                Logger.AddLog(true, "StartProcess", "File update.exe mancante");
            }
        }

        private void CloseMain()
        {
            if (_frm_main.InvokeRequired)
            {
                _CloseForm OPT = new _CloseForm(CloseMain);
                _frm_main.Invoke(OPT);
                return;
            }

            // Mono ignora la chiusura della finestra principale mentre una finestra modale (le
            // opzioni da cui parte "Controlla ora") la disabilita: si chiude prima quella, poi
            // la principale, quando il ciclo modale è finito (ShowDialog ne distrugge l'handle)
            foreach (Form form in Application.OpenForms)
            {
                if (form.Modal)
                {
                    // After the modal loop ends, CloseMain runs again to close any other modal
                    // window, then the main one.
                    form.HandleDestroyed += delegate { _frm_main.BeginInvoke(new _CloseForm(CloseMain)); };
                    form.Close();
                    return;
                }
            }

            _frm_main.Close();
        }

        public delegate void _end_update();

    }
}
