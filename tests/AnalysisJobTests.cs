/*
 * Drives the analyses page of frmMain through its menus, toolbar buttons and list, against the
 * Analyzer on bench 7, and checks both what the window shows and the bytes left in
 * _analyzer.Memory. The constructor connects for every test and waits for version 1.08 and state
 * 1000, and Dispose undoes it in reverse order. Each test starts with Download, which empties
 * listAnalisi and waits for a fresh set of 300 rows, and Select picks rows by index. _dialogs is
 * read for the messages shown and is set up beforehand with the file names and form handlers the
 * jobs need.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AnalyzerSim;
using Galrelia;
using NPOI.SS.UserModel;
using Xunit;

namespace Tests
{
    /// <summary>The analyses jobs from the analyses page, against the analyzer stand-in on bench 7.</summary>
    public class AnalysisJobTests : IDisposable
    {
        private readonly Analyzer _analyzer = new Analyzer();
        private readonly Bench _bench;
        private readonly frmMain _main;
        private readonly Dialogs _dialogs = new Dialogs();
        /// <summary>
        /// listAnalisi, taken from the form's private field; row 0 is slot 01.
        /// </summary>
        private readonly ListView _list;

        /// <summary>
        /// ComPort is given the bench's own port here, whereas InstrumentJobTests sets COM1.
        /// </summary>
        public AnalysisJobTests()
        {
            _bench = new Bench(7, _analyzer);
            Galrelia.Properties.Settings.Default.ComPort = _bench.Port;
            _main = new frmMain();
            _main.Show();
            _list = UI.Field<ListView>(_main, "listAnalisi");
            UI.Click(UI.Menu(_main, "Comunicazione", "Apri"));
            // Connected means lblVersioneFW reads 1.08 and _read_chemist_state is back at 1000,
            // within 60000 ms.
            Assert.True(UI.Pump(() => UI.Field<Label>(_main, "lblVersioneFW").Text == "1.08" && Idle(), 60000));
        }

        /// <summary>
        /// The bench is disposed last, after the communication and the form that use its port.
        /// </summary>
        public void Dispose()
        {
            _dialogs.Dispose();
            // closed here, and not by the finalizer at the runner's exit, where Mono cannot abort its thread
            UI.Field<Communication>(_main, "_chemist_comm").Close();
            _main.Dispose();
            _bench.Dispose();
        }

        private bool Idle()
        {
            // 1000 in _read_chemist_state is the value every wait in these tests takes as no job
            // running.
            return UI.Field<int>(_main, "_read_chemist_state") == 1000;
        }

        private void Download()
        {
            UI.Click(UI.Menu(_main, "Finestre", "Analisi"));
            // a download or a names write still running keeps the menu item disabled
            Assert.True(UI.Pump(() => UI.Menu(_main, "Strumenti", "Scarica analisi").Enabled, 30000));
            // Emptying the list first means the 300 rows counted next come from this download, not
            // an earlier one.
            _list.Items.Clear();
            UI.Click(UI.Menu(_main, "Strumenti", "Scarica analisi"));
            // The list reaches 300 rows even when a download is stopped early, as the second half
            // of Download_ListsTheStoredAnalyses shows. So the menu item being enabled again is
            // what marks the end of the download.
            Assert.True(UI.Pump(() => _list.Items.Count == 300 && UI.Menu(_main, "Strumenti", "Scarica analisi").Enabled, 60000));
        }

        /// <summary>
        /// Indexes start at 0, so Select(1) picks slot 02; any earlier selection is dropped first.
        /// </summary>
        private void Select(params int[] rows)
        {
            _list.SelectedItems.Clear();
            foreach (int row in rows)
                _list.Items[row].Selected = true;
        }

        [Fact]
        public void Download_ListsTheStoredAnalyses()
        {
            Download();
            ListViewItem first = _list.Items[0];
            Assert.Equal("01", first.Text);
            // Date and time are built with the current culture's short formats, joined by one
            // space, so the check holds in any locale.
            Assert.Equal(new DateTime(2026, 11, 20, 9, 15, 0).ToShortDateString() + " " + new DateTime(2026, 11, 20, 9, 15, 0).ToShortTimeString(), first.SubItems[2].Text);
            Assert.Equal("ROSSI MARIO", first.SubItems[3].Text);
            Assert.Equal("CONDOMINIO VERDI", _list.Items[2].SubItems[3].Text);
            // An empty date column marks slot 04 as unused.
            Assert.Equal("", _list.Items[3].SubItems[2].Text);

            // a download of the 301 slots takes over 15 s; its wait window's button stops it,
            // and the slots read so far are listed
            _list.Items.Clear();
            // Clicked directly, without Download, so the wait window can be caught while the
            // download runs.
            UI.Click(UI.Menu(_main, "Strumenti", "Scarica analisi"));
            Assert.True(UI.Pump(() => Application.OpenForms.OfType<frmWait>().Any(), 5000));
            UI.Pump(() => false, 1000);
            frmWait wait = Application.OpenForms.OfType<frmWait>().First();
            // BeginInvoke queues the click to the wait window's message loop instead of running it
            // inside this call. The window must hold exactly one Button.
            wait.BeginInvoke(new MethodInvoker(() => wait.Controls.OfType<Button>().Single().PerformClick()));
            // Only 5000 ms here, against the more than 15 s a whole download takes, so the list
            // can be ready in time only if the stop worked.
            Assert.True(UI.Pump(() => _list.Items.Count == 300 && UI.Menu(_main, "Strumenti", "Scarica analisi").Enabled, 5000));
        }

        [Fact]
        public void DoubleClick_ShowsTheReport()
        {
            Download();
            UserReport report = null;
            bool averageShown = false;
            // Takes the report form the double click opens, keeps its UserReport, checks the
            // drawing and closes the form so the test can go on.
            _dialogs.OnDialog = form =>
            {
                report = ((frmReport)form).Report;
                // the average column, right of x 800, is drawn inside the report
                using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(report.Width, report.Height))
                {
                    // The report is drawn into a bitmap of its own size. Any pixel with brightness
                    // under 0.3 (0 black, 1 white) in columns 800 onward and rows 0 to 299 counts
                    // as the average column being drawn.
                    report.DrawToBitmap(image, new System.Drawing.Rectangle(0, 0, report.Width, report.Height));
                    for (int x = 800; x < image.Width; x++)
                        for (int y = 0; y < 300; y++)
                            averageShown |= image.GetPixel(x, y).GetBrightness() < 0.3;
                }
                form.Close();
            };
            Select(1);
            // OnMouseDoubleClick is protected, so it is called through reflection with a
            // left-button, 2-click event at 10,10, while row 1 is selected.
            _list.GetType().GetMethod("OnMouseDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(_list, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 10, 10, 0) });
            // report is set only inside the handler, so 20000 ms cover opening the form and
            // handling it.
            Assert.True(UI.Pump(() => report != null, 20000));
            Assert.Equal("BIANCHI SRL", report.Cliente);
            Assert.Equal("LUCA NERI", report.Operatore);
            Assert.Equal("Chemist 400B", report.Modello);
            Assert.Equal("A2612345", report.Seriale);
            Assert.Equal("Metano", report.Combustibile);
            Assert.Equal(new DateTime(2026, 11, 28).ToShortDateString(), report.Data[0]);
            // Replace turns a comma decimal separator into a point, so 4.2 also matches where the
            // culture writes 4,2.
            Assert.Equal("4.2", report.Gas_O2[3].Replace(',', '.'));
            Assert.Equal("61", report.Gas_CO[3]);
            Assert.True(averageShown);
        }

        [Fact]
        public void Export_WritesXlsxXlsAndCsv()
        {
            Download();
            Select(0, 2);
            // A new folder under the temp path, named with a Guid in N format (32 hex digits, no
            // hyphens), so runs do not meet each other's files.
            string dir = Path.Combine(Path.GetTempPath(), "export" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string ext in new[] { ".xlsx", ".xls", ".csv" })
            {
                _dialogs.FileName = Path.Combine(dir, "analisi" + ext);
                ((ToolStripButton)UI.Field<ToolStripButton>(_main, "btnReport")).PerformClick();
                // Each pass waits until its own file exists and the success message has been
                // counted once more: 1 after .xlsx, 2 after .xls and 3 after .csv (IndexOf + 1).
                // That way an earlier export's message is not taken for this one.
                Assert.True(UI.Pump(() => File.Exists(_dialogs.FileName) && _dialogs.Messages.Count(m => m == "Esportazione completata.") == Array.IndexOf(new[] { ".xlsx", ".xls", ".csv" }, ext) + 1, 30000));
            }
            foreach (string ext in new[] { ".xlsx", ".xls" })
            {
                IWorkbook book;
                using (FileStream stream = File.OpenRead(Path.Combine(dir, "analisi" + ext)))
                    book = WorkbookFactory.Create(stream);
                ISheet sheet = book.GetSheetAt(0);
                Assert.Equal("Analisi di combustione", sheet.GetRow(1).GetCell(0).StringCellValue);
                // Boldness is read from the font of the title cell's style.
                Assert.True(sheet.GetRow(1).GetCell(0).CellStyle.GetFont(book).IsBold);
                Assert.Equal(1, book.GetAllPictures().Count);
                // Rows 3 to 42 (Range(3, 40)) are searched for a first cell reading O2. NPOI gives
                // null for rows and cells never created, so those are filtered out before reading.
                Assert.Contains(Enumerable.Range(3, 40).Select(r => sheet.GetRow(r)).Where(r => r != null && r.GetCell(0) != null), r => r.GetCell(0).StringCellValue == "O2");
            }
            string[] csv = File.ReadAllLines(Path.Combine(dir, "analisi.csv"));
            Assert.Equal("Analisi di combustione", csv[0]);
            // Fields are separated by semicolons: name, unit and the four values 3.4, 3.5, 3.6 and
            // 3.5, compared with points whatever the decimal separator.
            Assert.Contains(csv, l => l.Replace(',', '.') == "O2;%;3.4;3.5;3.6;3.5");
        }

        [Fact]
        public void Delete_RemovesTheSelectedAnalyses()
        {
            Download();
            // Rows 1 and 2, that is slots 02 and 03.
            Select(1, 2);
            ((ToolStripButton)UI.Field<ToolStripButton>(_main, "btnEliminaAnalisi")).PerformClick();
            Assert.Contains("Eliminare le analisi selezionate dallo strumento?", _dialogs.Messages);
            // Reading again shows what the analyzer now stores, not what the list was left with.
            Download();
            Assert.Equal("", _list.Items[1].SubItems[2].Text);
            Assert.Equal("ROSSI MARIO", _list.Items[0].SubItems[3].Text);
            // Slot n is read here at ADDRESS_PLANT + n * 256; slot 01's name is at + 256 + 16 in
            // CustomerNames_AreEditedAndWritten. So slot 02's first ushort must now be 0xFFFF.
            Assert.Equal(0xFFFF, BitConverter.ToUInt16(_analyzer.Memory, ChemistStruct.ADDRESS_PLANT + 2 * 256));
            // slot 3 was the last one written: the last-memory pointer (offset 10 of the operator block) goes back to slot 1
            Assert.Equal(1, BitConverter.ToUInt16(_analyzer.Memory, 0x40 + 10));

            // With nothing selected, the same button only shows the message checked below.
            _list.SelectedItems.Clear();
            ((ToolStripButton)UI.Field<ToolStripButton>(_main, "btnEliminaAnalisi")).PerformClick();
            Assert.Contains("Nessuna analisi selezionata.", _dialogs.Messages);
        }

        [Fact]
        public void CustomerNames_AreEditedAndWritten()
        {
            Download();
            // a click on the customer cell opens its editor; the menu item takes what was typed
            System.Drawing.Rectangle cell = _list.Items[0].SubItems[3].Bounds;
            // OnMouseUp is protected and called through reflection: one left click 5 px inside the
            // cell's left edge and halfway down it.
            _list.GetType().GetMethod("OnMouseUp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(_list, new object[] { new MouseEventArgs(MouseButtons.Left, 1, cell.X + 5, cell.Y + cell.Height / 2, 0) });
            // The single visible TextBox among the list's controls is the editor; Single fails if
            // there is none or more than one.
            TextBox editor = _list.Controls.OfType<TextBox>().Single(t => t.Visible);
            editor.Text = "VERDI GIUSEPPE";
            UI.Click(UI.Menu(_main, "Strumenti", "Scrivi nomi clienti"));
            // The list already shows the name when the click returns, while the write to the
            // analyzer is waited for next.
            Assert.Equal("VERDI GIUSEPPE", _list.Items[0].SubItems[3].Text);
            // The name must arrive in slot 01's 25 bytes at ADDRESS_PLANT + 256 + 16, decoded by
            // ChemistStruct.GetString, within 60000 ms.
            Assert.True(UI.Pump(() => ChemistStruct.GetString(new ArraySegment<byte>(_analyzer.Memory, ChemistStruct.ADDRESS_PLANT + 256 + 16, 25).ToArray()) == "VERDI GIUSEPPE", 60000));
            // A new download must bring the name back from the analyzer itself.
            Download();
            Assert.Equal("VERDI GIUSEPPE", _list.Items[0].SubItems[3].Text);
        }
    }
}
