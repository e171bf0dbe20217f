using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Galrelia.Data;

namespace Galrelia
{
    /// <summary>
    /// Gestione dei modelli e dei rivenditori del file Models.xml: si aggiungono, rinominano e
    /// tolgono nelle due griglie; OK salva il file. I rivenditori si modificano dal livello
    /// distributore in su. Le griglie non sono legate alle tabelle (con Mono l'aggiunta di una
    /// riga in una griglia legata a una DataTable va in errore): si riempiono all'apertura e con OK
    /// le tabelle si riscrivono dalle righe delle griglie.
    /// </summary>
    public class frmModelli : Form
    {
        private Models _models = new Models();

        public frmModelli(frmMain main, frmMain.SECURITYLEVEL level)
        {
            LangID lang = main.LanguageManager;
            if (File.Exists(main._db_name))
                _models.ReadXml(main._db_name);
            Text = lang.GetTextFromID("0182");
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ClientSize = new Size(520, 320);
            DataGridView gridModelli = CreateGrid("gridModelli", _models.Modelli, new Rectangle(12, 32, 240, 236));
            DataGridView gridRetailers = CreateGrid("gridRetailers", _models.Retailers, new Rectangle(268, 32, 240, 236));
            gridRetailers.ReadOnly = level != frmMain.SECURITYLEVEL.DISTRIBUTORE && level != frmMain.SECURITYLEVEL.PRODUTTORE;
            gridRetailers.AllowUserToAddRows = gridRetailers.AllowUserToDeleteRows = !gridRetailers.ReadOnly;
            Label lblModelli = new Label { Text = lang.GetTextFromID("1078"), Bounds = new Rectangle(12, 10, 240, 20) };
            Label lblRetailers = new Label { Text = lang.GetTextFromID("2070"), Bounds = new Rectangle(268, 10, 240, 20) };
            Button btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(336, 280, 80, 28) };
            Button btnCancel = new Button { Text = lang.GetTextFromID("2002"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(428, 280, 80, 28) };
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lblModelli, gridModelli, lblRetailers, gridRetailers, btnOk, btnCancel });
            FormClosing += delegate
            {
                if (DialogResult == DialogResult.OK)
                {
                    SaveGrid(gridModelli, _models.Modelli);
                    SaveGrid(gridRetailers, _models.Retailers);
                    _models.AcceptChanges();
                    _models.WriteXml(main._db_name);
                }
            };
        }

        private static DataGridView CreateGrid(string name, DataTable table, Rectangle bounds)
        {
            DataGridView grid = new DataGridView { Name = name, Bounds = bounds };
            foreach (DataColumn column in table.Columns)
            {
                grid.Columns[grid.Columns.Add(column.ColumnName, column.ColumnName)].ValueType = column.DataType;
            }
            foreach (DataRow row in table.Rows)
            {
                grid.Rows.Add(row.ItemArray);
            }
            return grid;
        }

        private static void SaveGrid(DataGridView grid, DataTable table)
        {
            grid.EndEdit();
            table.Clear();
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (!row.IsNewRow)
                {
                    table.Rows.Add(row.Cells.Cast<DataGridViewCell>().Select(c => c.Value ?? DBNull.Value).ToArray());
                }
            }
        }
    }
}
