using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Galrelia
{
    /// <summary>
    /// Gestore delle lingue: i testi, per ID, vengono dal file di risorsa della lingua scelta
    /// (LanguageList, una riga "ID tab testo"); i controlli registrati con AddControl prendono il
    /// testo del loro ID a ogni SetLanguage. Un ID senza testo viene mostrato come [ID].
    /// </summary>
    public class LangID : Component
    {
        /// <summary>
        /// Testi gia letti, per file di risorsa
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> _files = new Dictionary<string, Dictionary<string, string>>();

        private List<KeyValuePair<object, string>> _controls = new List<KeyValuePair<object, string>>();
        private Dictionary<string, string> _texts;
        private int _language = 0;

        public LangID()
        {
        }

        public LangID(IContainer container)
        {
            container.Add(this);
        }

        /// <summary>
        /// ID della lingua in LanguageList; i testi cambiano con SetLanguage
        /// </summary>
        public int Language
        {
            get { return _language; }
            set { _language = value; }
        }

        /// <summary>
        /// Registra un controllo, una voce di menu o una colonna, il cui testo segue la lingua
        /// </summary>
        public void AddControl(object control, string id)
        {
            _controls.Add(new KeyValuePair<object, string>(control, id));
            SetText(control, GetTextFromID(id));
        }

        /// <summary>
        /// Carica i testi della lingua corrente e li assegna a tutti i controlli registrati
        /// </summary>
        public void SetLanguage()
        {
            _texts = null;
            foreach (KeyValuePair<object, string> c in _controls)
                SetText(c.Key, GetTextFromID(c.Value));
        }

        public string GetTextFromID(string id)
        {
            if (_texts == null && LanguageList.Language(_language) != null)
                _texts = Load(LanguageList.Language(_language));
            string text;
            if (_texts != null && _texts.TryGetValue(id, out text))
                return text;
            return "[" + id + "]";
        }

        private static Dictionary<string, string> Load(Language language)
        {
            lock (_files)
            {
                Dictionary<string, string> texts;
                if (_files.TryGetValue(language.FileResource, out texts))
                    return texts;
                texts = new Dictionary<string, string>();
                try
                {
                    foreach (string line in File.ReadAllLines(language.FileResource, Encoding.UTF8))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0)
                            texts[line.Substring(0, tab)] = line.Substring(tab + 1).Replace("\\n", "\n");
                    }
                }
                catch (Exception e)
                {
                    Logger.AddLog(true, "LangID.Load", e.Message);
                }
                _files[language.FileResource] = texts;
                return texts;
            }
        }

        private static void SetText(object control, string text)
        {
            if (control is Control)
                ((Control)control).Text = text;
            else if (control is ToolStripItem)
                ((ToolStripItem)control).Text = text;
            else if (control is ColumnHeader)
                ((ColumnHeader)control).Text = text;
        }
    }
}
