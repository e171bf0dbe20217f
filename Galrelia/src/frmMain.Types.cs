using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Rebex.Net;
using System.Drawing.Imaging;
using Microsoft.Win32;

namespace Galrelia
{ 
    /// <summary>
    /// Form di avvio di produzione
    /// </summary>
    public partial class frmMain : Form
    {
        #region Private enums, delegates and classes

        // used to permit the close of the form
        public enum ShowCommands
        {
            SW_HIDE = 0,
            SW_SHOWNORMAL = 1,
            SW_NORMAL = 1,
            SW_SHOWMINIMIZED = 2,
            SW_SHOWMAXIMIZED = 3,
            SW_MAXIMIZE = 3,
            SW_SHOWNOACTIVATE = 4,
            SW_SHOW = 5,
            SW_MINIMIZE = 6,
            SW_SHOWMINNOACTIVE = 7,
            SW_SHOWNA = 8,
            SW_RESTORE = 9,
            SW_SHOWDEFAULT = 10,
            SW_FORCEMINIMIZE = 11,
            SW_MAX = 11
        }


        // used by chemist error callback
        private delegate bool _CloseChemistComm();

        // used to show the report
        private delegate void _ShowReport(int index);

        // used to close the form during the check of the probe
        private delegate void _CloseFormWait();

        // used to close the form during reading analysis
        private delegate void _CloseFormRead();

        // used to fill the text fields in data page from a separate thread
        private delegate void _FillDataFields();

        // used to set if an item id enabled during the initialization
        private delegate void _EnableToolStripButton(ToolStripButton btn, bool value);

        // used to set if an item id enabled during the initialization
        private delegate void _EnableToolStripMenu(ToolStripMenuItem btn, bool value);

        // used to enable (not visible) the push button in the form thread
        private delegate void _SetButtonEnabled(Button ctrl, bool value);

        // used to start the get chemist info from the form thread
        private delegate void _StartGetChemistInfo();

        // used to stop the get chemist info from the form thread
        private delegate void _StopGetChemistInfo();

        // used to error messages from probe 
        private delegate void _ChemistError(string error, string source);

        private delegate void _SetConfigVersion();

        // used to add an analasys in analysis list view from another thread
        private delegate void _AddAnalisiListView();
        //messagebox opzionale
        private delegate void _messagebox(String msg, string header);

        // identifica il combustibile e l'associazione dell'indice con il descrittore dello stesso
        class Combustibile
        {
            public string Nome = "";
            public int Index;

            public Combustibile(string _nome, int _index)
            {
                Nome = _nome;
                Index = _index;
            }
        }


        public enum SECURITYLEVEL { CLIENTE = 0, DISTRIBUTORE, PRODUTTORE, NONE, GUEST };
        #endregion

        #region Classe utilizzata per caricare i combobox per scegliere il tipo di allarme
        private class AlarmItem
        {
            public string Descrizione { get; set; }
            public byte Value { get; set; }

            public AlarmItem(string desc, byte value)
            {
                Descrizione = desc;
                Value = value;
            }

            public override string ToString()
            {
                return Descrizione;
            }
        }
        #endregion

        #region Private fields

        // used to export the analysis
        private class ExportAnalysis
        {
            public List<ExportField> Fields;
            public bool[] ShowColumn = new bool[4];
            public ExportAnalysis()
            {
                Fields = new List<ExportField>();
            }

            public void AddField(string descrizione, string um, params object[] values)
            {
                Fields.Add(new ExportField(descrizione, um, values));
            }

            public void AddField(string descrizione, string um, object value)
            {
                Fields.Add(new ExportField(descrizione, um, new object[]{value,value,value,value}));
            }

            public void AddField(ExportField f)
            {
                Fields.Add(f);
            }
        }

        private class ExportField
        { 
            public string UM;
            public string Descrizione;
            public object[] Values;

            public ExportField(string descrizione, string um, params object[] values)
            {
                UM = um;
                Descrizione = descrizione;
                Values = values;
            }

            public ExportField(string descrizione, string um, object value)
            {
                UM = um;
                Descrizione = descrizione;
                Values = new object[] { value, value, value, value };
            }
        }

        private class GasAnalysis
        {
            public bool trueNOx;
            public F24.F24TYPE TYPE = F24.F24TYPE.TYPE_DUMMY;
            public int[] gas = new int[4];
            public int[] gas_ref0 = new int[4];
            public int[] gas_refO2 = new int[4];

        }

        #endregion

    }
}
