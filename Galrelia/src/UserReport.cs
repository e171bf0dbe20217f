/*
 * Draws a printable combustion-analysis report entirely in its Paint handler from public fields
 * that the caller fills in beforehand. Each row's label comes from LanguageManager.GetTextFromID.
 * Each row is drawn by a DS overload (or DSS for the smoke row), which moves the shared y cursor
 * down one row. Fields left null or marked "-" skip their rows, so the row order stays fixed but
 * its length varies. When drawing ends, the control's height is set to fit the rows just drawn.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Galrelia
{
    public partial class UserReport : UserControl
    {
        /// <summary>
        /// Visibility flags for the four value columns that DS draws at x 140, 340, 540 and 740.
        /// They start false, so DS draws only header and unit until the caller sets them. DSS
        /// ignores these flags.
        /// </summary>
        public bool[] ShowColumn = new bool[4];
        public bool tiraggio_esterno = false;

        /// <summary>
        /// Column captions for the four columns. On every paint, index 3 is overwritten with text
        /// 1075, or the whole array is replaced when AnalisiBImSchV is set.
        /// </summary>
        public string[] Analisi = new string[] { "1", "2", "3", "" };
        public string Operatore;
        public string Cliente;
        public string Modello;
        public string Seriale;
        public string Memoria;
        /// <summary>
        /// The array overloads of DS read indices 0 to 3, so any array passed to them must have at
        /// least four elements.
        /// </summary>
        public string[] Data = new string[4];
        public string[] Ora = new string[4];
        public string Combustibile;
        public string Altitudine;
        public string Umidita;
        public string[] TFumi = new string[4];
        public string UMT = "°C";
        public string UMCO = "ppm";
        public string UMNO = "ppm";
        public string UMP = "Pa";
        public string UMC = "uA";

        public string[] TAria = new string[4];

        public string SpeedGas = "";
        public string UMS = "m/s";

        /// <summary>
        /// Each gas has a value array, a unit and a Type string that is used as the row header. A
        /// null array means that gas has no row in the report.
        /// </summary>
        public string[] Gas_O2 = null;
        public string Gas_O2_UM = "";
        public string Gas_O2_Type = "";

        /// <summary>
        /// When a refO2 array is non-null, paint draws two rows: the matching single reference O2
        /// value, then this array with the gas's unit.
        /// </summary>
        public string[] Gas_O2_refO2 = null;

        public string[] Gas_CO = null;
        public string Gas_CO_UM = "";
        public string Gas_CO_Type = "";

        public string[] Gas_CO_refO2 = null;

        public string[] Gas_NO = null;
        public string Gas_NO_UM = "";
        public string Gas_NO_Type = "";

        public string[] Gas_NO_refO2 = null;

        public string[] Gas_NO2 = null;
        public string Gas_NO2_UM = "";
        public string Gas_NO2_Type = "";

        public string[] Gas_NO2_refO2 = null;

        public string[] Gas_SO2 = null;
        public string Gas_SO2_UM = "";
        public string Gas_SO2_Type = "";

        public string[] Gas_SO2_refO2 = null;

        public string[] Gas_CxHy = null;
        public string Gas_CxHy_UM = "";
        public string Gas_CxHy_Type = "";

        public string[] Gas_CxHy_refO2 = null;

        public string ion;
        public string ion_sn;

        /// <summary>
        /// Chooses where the NOx row appears. When true, it appears among the measured gases. When
        /// false, it appears after the ΔT row, preceded by NOxPerc.
        /// </summary>
        public bool TrueNOx = false;
        public string[] Gas_NOx = null;
        public string Gas_NOx_UM = "";
        public string Gas_NOx_Type = "";

        public string[] Gas_NOx_refO2 = null;

        public string[] CO2 = null;

        public string[] Gas_CO2IR = null;
        public string Gas_CO2IR_UM = "";
        public string Gas_CO2IR_Type = "";

        public string[] Gas_CO2IR_refO2 = null;

        public bool AnalisiBImSchV = false;

        public string[] Lambda = new string[4];
        /// <summary>
        /// Single-string fields like these go through the one-value DS overloads, which repeat the
        /// same text in every visible column.
        /// </summary>
        public string NOxPerc;
        public string O2refCO;
        public string O2refNO2;
        public string O2refSO2;
        public string O2refCxHy;
        public string O2refCO2IR;
        public string tiraggio;
        public string tiraggio_temp;
        public string tiraggio_sn;
        public string[] RendEs = new string[4];
        public string[] RendEc = new string[4];
        public string[] RendEt = new string[4];
        public string[] PCSQt = new string[4];
        public string[] DT = new string[4];

        public string COAmb;
        public string NOAmb;
        public string[] Nerofumo = new string[4];

        /// <summary>
        /// Parsed as a double when painting. A positive value is shown in KW, while zero, a
        /// negative value, null or unparsable text shows "-".
        /// </summary>
        public string thermalPower;
        /// <summary>
        /// When true, the air temperature header gets a trailing "*".
        /// </summary>
        public bool tBoiler;

        /// <summary>
        /// Shared fonts: fb for headers, fi for units, fn for values and fB for the title. They are
        /// created once per control, not per paint.
        /// </summary>
        private System.Drawing.Font fb = new System.Drawing.Font("Arial", 10, System.Drawing.FontStyle.Bold);
        private System.Drawing.Font fi = new System.Drawing.Font("Arial", 10, System.Drawing.FontStyle.Italic);
        private System.Drawing.Font fn = new System.Drawing.Font("Arial", 10);
        private System.Drawing.Font fB = new System.Drawing.Font("Arial", 14, System.Drawing.FontStyle.Bold);
        private System.Drawing.SolidBrush br = new System.Drawing.SolidBrush(System.Drawing.Color.Black);


        /// <summary>
        /// Created by InitializeComponent with language 0. Only SetLanguage changes it afterwards.
        /// </summary>
        LangID LanguageManager;

        /// <summary>
        /// The Paint handler is attached only after InitializeComponent has created
        /// LanguageManager, which the handler needs for every label.
        /// </summary>
        public UserReport()
        {
            InitializeComponent();

            this.Paint += new PaintEventHandler(this.UserReport_Paint);
        }

        /// <summary>
        /// Redraws the whole report on each paint. The title comes first, then the fixed
        /// identification rows, temperatures, present gases, efficiency rows, O2-referenced rows,
        /// draught, ionisation, smoke, ambient gases and thermal power.
        /// </summary>
        private void UserReport_Paint(object sender, PaintEventArgs e)
        {
            if (AnalisiBImSchV)
            {
                Analisi = new string[] { "BImSchV", "", "", "BImSchV"};

            }
            else
            {
                Analisi[3] = LanguageManager.GetTextFromID("1075");
            }
            
            


            // Translating by (10, 10) gives a margin, so all coordinates below start from 0 rather
            // than 10.
            Graphics g = e.Graphics;
            System.Drawing.Drawing2D.Matrix m = new System.Drawing.Drawing2D.Matrix();
            m.Translate(10, 10);
            g.Transform = m;
            m.Dispose();
            
            g.DrawString(LanguageManager.GetTextFromID("1113"), fB, br, 0, 0);

            // The 14-point title sits at y 0, and the first data row starts at 40.
            int y = 40;
            DS(g, ref y, LanguageManager.GetTextFromID("1077"), Operatore);
            DS(g, ref y, LanguageManager.GetTextFromID("1076"), Cliente);
            DS(g, ref y, LanguageManager.GetTextFromID("1078"), Modello);
            DS(g, ref y, LanguageManager.GetTextFromID("1079"), Seriale);
            DS(g, ref y, LanguageManager.GetTextFromID("1080"), Memoria);
            DS(g, ref y, LanguageManager.GetTextFromID("1081"), Analisi);
            DS(g, ref y, LanguageManager.GetTextFromID("1082"), Data);
            DS(g, ref y, LanguageManager.GetTextFromID("1083"), Ora);
            DS(g, ref y, LanguageManager.GetTextFromID("1084"), Combustibile);
            DS(g, ref y, LanguageManager.GetTextFromID("1085"), "m", Altitudine);
            DS(g, ref y, LanguageManager.GetTextFromID("1086"), "%", Umidita);
            DS(g, ref y, LanguageManager.GetTextFromID("1087"), UMT, TFumi);
            // The same air temperature values are drawn in both branches; only the header text
            // differs.
            if (!tBoiler)
            {
                DS(g, ref y, LanguageManager.GetTextFromID("1088"), UMT, TAria);
            }
            else
            {
                DS(g, ref y, LanguageManager.GetTextFromID("1088")+"*", UMT, TAria);
            }

            if (Gas_O2 != null)
            {
                DS(g, ref y, Gas_O2_Type, Gas_O2_UM, Gas_O2);
            }
        
            if (Gas_CO != null)
            {
                DS(g, ref y, Gas_CO_Type, Gas_CO_UM, Gas_CO);
            }

            if (Gas_NO != null)
            {
                DS(g, ref y, Gas_NO_Type, Gas_NO_UM, Gas_NO);
            }

            if (Gas_NO2 != null)
            {
                DS(g, ref y, Gas_NO2_Type, Gas_NO2_UM, Gas_NO2);
            }

            if (Gas_SO2 != null)
            {
                DS(g, ref y, Gas_SO2_Type, Gas_SO2_UM, Gas_SO2);
            }

            // NOx appears here only when TrueNOx is set. The !TrueNOx case further down draws it
            // in the other position, so NOx is never drawn twice.
            if (TrueNOx && Gas_NOx != null)
            {
                DS(g, ref y, Gas_NOx_Type, Gas_NOx_UM, Gas_NOx);
            }

            if (CO2 != null)
            {
                DS(g, ref y, LanguageManager.GetTextFromID("1197"), "%", CO2);
            }

            if (Gas_CO2IR != null)
            {
                DS(g, ref y, LanguageManager.GetTextFromID("1312"), "%", Gas_CO2IR);
            }

            if (Gas_CxHy != null)
            {
                DS(g, ref y, Gas_CxHy_Type, Gas_CxHy_UM, Gas_CxHy);
            }

            // An empty unit leaves the unit column blank for lambda.
            DS(g, ref y, LanguageManager.GetTextFromID("1154"), "", Lambda);

            DS(g, ref y, LanguageManager.GetTextFromID("1157"), "%", PCSQt);
            DS(g, ref y, LanguageManager.GetTextFromID("1155"), "%", RendEs);
            DS(g, ref y, LanguageManager.GetTextFromID("1194"), "%", RendEc);
            DS(g, ref y, LanguageManager.GetTextFromID("1156"), "%", RendEt);

            DS(g, ref y, "ΔT", UMT, DT);

            if (!TrueNOx && Gas_NOx != null)
            {
                DS(g, ref y, LanguageManager.GetTextFromID("1158"), "%", NOxPerc);
                DS(g, ref y, Gas_NOx_Type, Gas_NOx_UM, Gas_NOx);
            }

            if (Gas_CO_refO2 != null)
            {
                DS(g, ref y, LanguageManager.GetTextFromID("1125"), "%", O2refCO);
                DS(g, ref y, LanguageManager.GetTextFromID("1184"), Gas_CO_UM, Gas_CO_refO2);
            }

            if (Gas_NO_refO2 != null)
            {
                DS(g, ref y, LanguageManager.GetTextFromID("1126"), "%", O2refNO2);
                DS(g, ref y, LanguageManager.GetTextFromID("1185"), Gas_NO_UM, Gas_NO_refO2);
            }

            if (Gas_NO2_refO2 != null)
            {
                DS(g, ref y, LanguageManager.GetTextFromID("1127"), "%", O2refNO2);
                DS(g, ref y, LanguageManager.GetTextFromID("1186"), Gas_NO2_UM, Gas_NO2_refO2);
            }

            if (Gas_SO2_refO2 != null)
            {
                DS(g, ref y, LanguageManager.GetTextFromID("1128"), "%", O2refSO2);
                DS(g, ref y, LanguageManager.GetTextFromID("1187"), Gas_SO2_UM, Gas_SO2_refO2);
            }

            if (Gas_NOx_refO2 != null)
            {
                DS(g, ref y, LanguageManager.GetTextFromID("1129"), "%", O2refNO2);
                DS(g, ref y, LanguageManager.GetTextFromID("1188"), Gas_NOx_UM, Gas_NOx_refO2);
            }

            if (Gas_CO2IR_refO2 != null)
            {
                DS(g, ref y, LanguageManager.GetTextFromID("1310"), "%", O2refCO2IR);
                DS(g, ref y, LanguageManager.GetTextFromID("1311"), "%", Gas_CO2IR_refO2);
            }

            if (Gas_CxHy_refO2 != null)
            {
                DS(g, ref y, LanguageManager.GetTextFromID("1304"), "%", O2refCxHy);
                DS(g, ref y, LanguageManager.GetTextFromID("1305"), Gas_CxHy_UM, Gas_CxHy_refO2);
            }

            DS(g, ref y, LanguageManager.GetTextFromID("1089"), UMP, tiraggio);

            // "-" is treated like an empty value, so the draught temperature row is omitted. The
            // draught serial below is checked only for null or empty.
            if (!string.IsNullOrEmpty(tiraggio_temp) && tiraggio_temp.CompareTo("-") != 0)
            {
                DS(g, ref y, LanguageManager.GetTextFromID("1306"), UMT, tiraggio_temp);
            }

            if (!string.IsNullOrEmpty(tiraggio_sn))
            {
                DS(g, ref y, LanguageManager.GetTextFromID("1307"), "", tiraggio_sn);
            }

            // The ionisation serial is considered only when an ionisation value exists, and it is
            // skipped on its own "-" too.
            if (!string.IsNullOrEmpty(ion) && ion.CompareTo("-") != 0)
            {
                DS(g, ref y, LanguageManager.GetTextFromID("1308"), UMC, ion);
                
                if (!string.IsNullOrEmpty(ion_sn) && ion_sn.CompareTo("-")!=0)
                {
                    DS(g, ref y, LanguageManager.GetTextFromID("1309"), "", ion_sn);
                }
                
            }

            // DSS draws the smoke row in all four columns, whatever ShowColumn says.
            DSS(g, ref y, LanguageManager.GetTextFromID("1094"), Nerofumo);

            DS(g, ref y, LanguageManager.GetTextFromID("1095"), "ppm", COAmb);
            DS(g, ref y, LanguageManager.GetTextFromID("1096"), "ppm", NOAmb);
            // The catch covers both a null thermalPower and text that does not parse, falling back
            // to "-" as the non-positive case does.
            try
            {
                if (double.Parse(thermalPower) > 0)
                {
                    DS(g, ref y, LanguageManager.GetTextFromID("1431"), "KW", thermalPower);
                }
                else
                {
                    DS(g, ref y, LanguageManager.GetTextFromID("1431"), "KW", "-");
                }
                
            }
            catch
            {
                DS(g, ref y, LanguageManager.GetTextFromID("1431"), "KW", "-");
            }

            // Sizes the control to the rows just drawn, plus 30 pixels. For example, 30 rows give
            // 40 + 30 × 21 + 30 = 700.
            this.Height = y + 30;
            

        }
        
        /// <summary>
        /// Array overload with no unit; it passes elements 0 to 3 as the three readings and the
        /// average.
        /// </summary>
        private void DS(Graphics g, ref int y, string header, string[] val)
        {
            DS(g, ref y, header, "", val[0], val[1], val[2], val[3]);
        }


        private void DS(Graphics g, ref int y, string header, string um, string[] val)
        {
            DS(g, ref y, header, um, val[0], val[1], val[2], val[3]);
        }

        /// <summary>
        /// Repeats v1 into all four value slots, so a single reading appears under every visible
        /// column.
        /// </summary>
        private void DS(Graphics g, ref int y, string header, string um, string v1)
        {
            DS(g, ref y, header, um, v1, v1, v1, v1);
        }

        private void DS(Graphics g, ref int y, string header, string v1)
        {
            DS(g, ref y, header, "", v1, v1, v1, v1);
        }

        /// <summary>
        /// Core row drawer. It draws the bold header at x 0, the italic unit at x 120, and each
        /// enabled value right-aligned in a 200-pixel box starting at 140, 340, 540 or 740. Those
        /// boxes end at 340, 540, 740 and 940. Each row is 17 pixels tall plus a 4-pixel gap, so y
        /// grows by 21 per call.
        /// </summary>
        private void DS(Graphics g, ref int y, string header, string um, string v1, string v2, string v3, string avg)
        {
            StringFormat format = new StringFormat();

            int yy = 17;

            // The header box is 200 wide and overlaps the unit and first value boxes, so a long
            // header can run under them.
            Rectangle rect = new Rectangle(0, y, 200, yy);

            format.Alignment = StringAlignment.Near;
            format.LineAlignment = StringAlignment.Near;
            g.DrawString(header, fb, br, rect, format);

            // Only X changes between draws, so every cell in the row keeps the same y and height.
            rect.X = 120;
            g.DrawString(um, fi, br, rect, format);

            if (ShowColumn[0])
            {
                rect.X = 140;
                format.Alignment = StringAlignment.Far;
                g.DrawString(v1, fn, br, rect, format);
            }

            if (ShowColumn[1])
            {
                rect.X = 340;
                format.Alignment = StringAlignment.Far;
                g.DrawString(v2, fn, br, rect, format);
            }

            if (ShowColumn[2])
            {
                rect.X = 540;
                format.Alignment = StringAlignment.Far;
                g.DrawString(v3, fn, br, rect, format);
            }

            if (ShowColumn[3])
            {
                rect.X = 740;
                format.Alignment = StringAlignment.Far;
                g.DrawString(avg, fn, br, rect, format);
            }
            format.Dispose();

            // Advancing y through the ref parameter is what stacks the rows; the next DS call
            // starts right below.
            y += (yy + 4);
        }

        /// <summary>
        /// Array overload of DSS; like DS, it needs at least four elements in val.
        /// </summary>
        private void DSS(Graphics g, ref int y, string header, string[] val)
        {
            DSS(g, ref y, header, "", val[0], val[1], val[2], val[3]);
        }
        
        /// <summary>
        /// Uses the same layout as DS, but always draws all four values, so no column can be hidden
        /// for this row.
        /// </summary>
        private void DSS(Graphics g, ref int y, string header, string um, string v1, string v2, string v3, string avg)
        {
            StringFormat format = new StringFormat();

            int yy = 17;

            Rectangle rect = new Rectangle(0, y, 200, yy);

            format.Alignment = StringAlignment.Near;
            format.LineAlignment = StringAlignment.Near;
            g.DrawString(header, fb, br, rect, format);

            rect.X = 120;
            g.DrawString(um, fi, br, rect, format);

            rect.X = 140;
            format.Alignment = StringAlignment.Far;
            g.DrawString(v1, fn, br, rect, format);

            rect.X = 340;
            format.Alignment = StringAlignment.Far;
            g.DrawString(v2, fn, br, rect, format);

            rect.X = 540;
            format.Alignment = StringAlignment.Far;
            g.DrawString(v3, fn, br, rect, format);

            rect.X = 740;
            format.Alignment = StringAlignment.Far;
            g.DrawString(avg, fn, br, rect, format);

            y += (yy + 4);
        }

        private void UserReport_Load(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Switches the label language. Labels are fetched when painting, so the new text appears
        /// at the next repaint; this method does not request one.
        /// </summary>
        public void SetLanguage(int language)
        {
            LanguageManager.Language = language;
            LanguageManager.SetLanguage();
        }
    }
}
