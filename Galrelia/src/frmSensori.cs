/*
 * Fills a read-only details list with one row for each of the instrument's four measuring cells,
 * which main.Sensore takes as indexes 0 to 3 and the list numbers 1 to 4. Each row shows the firm
 * string, gas type, serial number, production and calibration dates, and revisions.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Galrelia
{
    /// <summary>
    /// Dati delle quattro celle di misura lette dallo strumento
    /// </summary>
    public class frmSensori : Form
    {
        public frmSensori(frmMain main)
        {
            LangID lang = main.LanguageManager;
            Text = lang.GetTextFromID("0183");
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ClientSize = new Size(640, 170);
            ListView list = new ListView { Name = "listSensori", View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill };
            // Seven column headers, each 88 px wide, in the same order as the subitems added
            // below.
            foreach (string id in new[] { "2060", "2061", "2062", "1079", "2063", "2064", "2065" })
                list.Columns.Add(lang.GetTextFromID(id), 88);
            for (int i = 0; i < 4; i++)
            {
                ChemistStruct.Sensori s = main.Sensore(i);
                ListViewItem item = list.Items.Add((i + 1).ToString());
                item.SubItems.Add(ChemistStruct.GetString(s.firm));
                // A known gas code shows its enum name without the SENS_GAS_NAME_ prefix
                // (SENS_GAS_NAME_CO gives "CO"); an undefined code shows as its raw number.
                item.SubItems.Add(Enum.IsDefined(typeof(ChemistStruct.SENSOR_GAS_TYPE), (int)s.gas_type) ? ((ChemistStruct.SENSOR_GAS_TYPE)s.gas_type).ToString().Replace("SENS_GAS_NAME_", "") : s.gas_type.ToString());
                item.SubItems.Add(s.sernum.ToString());
                // Each part is printed as two digits without any check, so day 2, month 4, year 26
                // gives "02/04/26".
                item.SubItems.Add(string.Format("{0:00}/{1:00}/{2:00}", s.prd_day, s.prd_month, s.prd_year));
                item.SubItems.Add(string.Format("{0:00}/{1:00}/{2:00}", s.cal_day, s.cal_month, s.cal_year));
                // Sensor revision then hardware revision, for example 3 and 2 give "3/2".
                item.SubItems.Add(s.sensor_revision + "/" + s.hw_revision);
            }
            Controls.Add(list);
        }
    }
}
