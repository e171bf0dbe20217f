/*
 * Covers the analysis-slot side of the main form. It writes edited client names for slots 1 to 300
 * to the device on a worker thread, and fills the analysis list from the plant array. It deletes
 * selected slots by unlinking them from a prev/succ chain, and exports data to Excel or CSV. All
 * of it works on the shared _chemist_data copy and the _chemist_comm connection. The name write
 * compares _nomi_clienti_analisi against the names held in _chemist_data, so only changed slots
 * are sent. Both exports call GetAllAnalysisForExport first and stop if it returns false, then
 * build rows from BuildListAnalysisToExport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using SmartXLS;

namespace Galrelia
{
	public partial class frmMain : Form
	{
		/// <summary>
		/// Disables the download menu and button while it runs and shows a progress window driven
		/// by hand. It then walks slots 1 to 300 until the end or until _abort_analysis_write is
		/// set by the abort handler.
		/// </summary>
		private void ThreadWriteAnalisi()
		{
			int i;
			int errori;
			frmWait frm;

			EnableToolStripMenu(toolScaricaAnalisi,false);
			EnableToolStripButton(btnScaricaAnalisi,false);

			i=1;
			errori=0;
			
			frm=new frmWait(this);
			frm.AutoProgress=false;
			frm.Message=LanguageManager.GetTextFromID("1005");
			frm.Title=LanguageManager.GetTextFromID("1130");
			frm.SearchingDevice=false;
			frm.Show();

			frm.OnAbort+=new frmWait._on_abort(frm_OnAbort);
			_abort_analysis_write=false;
			while (i<=300 && !_abort_analysis_write)
			{
				// Integer division maps the slot to a percentage, e.g. slot 150 gives 50 and slot
				// 300 gives 100.
				frm.Progress=i/3;
				frm.Message=LanguageManager.GetTextFromID("1132")+" "+string.Format("{0}",i);

				// _nomi_clienti_analisi is zero-based while _plant is used from index 1, hence
				// i-1.
				string name=_nomi_clienti_analisi[i-1];
				string s=ChemistStruct.GetString(_chemist_data._plant[i].name,_chemist_data._ConfigOperator.language);
				if (name != s)
				{
					// A non-empty name also stamps the slot index into number before the header is
					// written; an empty name leaves number as it was.
					if (name != null && name!="")
					{
						_chemist_data._plant[i].number=(ushort)i;
					}
					ChemistStruct.StringToBuffer(name,_chemist_data._plant[i].name);
					if (_chemist_data.ChemistAnalysisCombustionWriteHeader(_chemist_comm,i))
					{
						errori=0;
						i++;
					}
					else
					{
						// On a failed header write the old name is restored in the local buffer,
						// so local data keeps matching the device, and the loop stops at once.
						ChemistStruct.StringToBuffer(s,_chemist_data._plant[i].name);
						errori++;
						break;
					}
				}
				else i++;
				if (errori>5) break;
				Application.DoEvents();
			}

			frm.Close();

			EnableToolStripMenu(toolScaricaAnalisi,true);
			EnableToolStripButton(btnScaricaAnalisi,true);
		}

		private void ScaricaAnalisi()
		{
			if (_chemist_comm.IsConnected==true)
			{
				StartGetChemistAnalisi();
			}
			else MessageBox.Show(LanguageManager.GetTextFromID("1000"),LanguageManager.GetTextFromID("1001"),MessageBoxButtons.OK,MessageBoxIcon.Warning);
		}

		/// <summary>
		/// Re-invokes itself on the UI thread when called from a worker. It then rebuilds
		/// listAnalisi with one row per slot from index 1 to the end of _plant; slot 0 is not
		/// listed.
		/// </summary>
		private void AddAnalisiListView()
		{
			if (this.InvokeRequired==true)
			{
				_AddAnalisiListView d=new _AddAnalisiListView(AddAnalisiListView);
				this.Invoke(d);
			}
			else
			{
				int i,n;
				DateTime dt;
				ListViewItem litem;
				string nome;
				ChemistStruct.PLANT p;

				if (_chemist_data!=null)
				{
					listAnalisi.Items.Clear();
                    listAnalisi.ClearCustomCell();

					for (i=1;i<_chemist_data._plant.Length;i++)
					{
						dt=DateTime.MinValue;
						p=_chemist_data._plant[i];

						try
						{
							// The year is stored as an offset from 2000, e.g. 24 gives 2024. An
							// impossible stored date such as month 0 throws, and the row is shown
							// with no date.
							dt=new DateTime(p.date.yer+2000,p.date.mth,p.date.day,p.date.hrs,p.date.min,0);
						}
						catch
						{
							dt=DateTime.MinValue;
						}

						nome=ChemistStruct.GetString(p.name,_chemist_data._ConfigOperator.language);

						n=0;
						// 65535 in number marks an unused slot. Only used slots count their three
						// analysis records, each one counting unless its number is 255, and the
						// count column is added only when above zero.
						if (p.number!=65535)
						{
							if (_chemist_data._plant[i].analysis_0.number!=255) n++;
							if (_chemist_data._plant[i].analysis_1.number!=255) n++;
							if (_chemist_data._plant[i].analysis_2.number!=255) n++;
						}
					
						litem=new ListViewItem();
						litem.Text=i.ToString("00");
						// The slot index is kept in Tag; delete and report read it back from here.
						litem.Tag=i;

						if (dt!=DateTime.MinValue)
						{
							litem.SubItems.Add("*");
							litem.SubItems.Add(dt.ToShortDateString()+" "+dt.ToShortTimeString());
						}
						else
						{
							litem.SubItems.Add("");
							litem.SubItems.Add("");
						}

						litem.SubItems.Add(nome);
						if (n>0) litem.SubItems.Add(n.ToString());

						listAnalisi.Items.Add(litem);
                        // Makes column 3, the name, editable; the row is i-1 because list rows
                        // start at 0 while slots start at 1.
                        listAnalisi.AddEditableCell(i - 1, 3);
					}
				}
			}
		}

		/// <summary>
		/// Needs a live connection and a Yes confirmation. Each selected slot is unlinked from its
		/// neighbours both in memory and in device memory, then deleted, and the list is rebuilt
		/// from the updated data.
		/// </summary>
		private void btnEliminaAnalisi_Click(object sender, EventArgs e)
		{
        	listAnalisi.HideTextBox();
			if (_chemist_comm.IsConnected==false)
			{
				MessageBox.Show(LanguageManager.GetTextFromID("1000"),LanguageManager.GetTextFromID("1064"),MessageBoxButtons.OK,MessageBoxIcon.Warning);
				return;
			}

			if (listAnalisi.SelectedItems.Count>0)
			{
				if (MessageBox.Show(LanguageManager.GetTextFromID("1065"),LanguageManager.GetTextFromID("1064"),MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)
				{
					int posizione;
					ushort prev,succ;
					int addr;

					foreach(ListViewItem litem in  listAnalisi.SelectedItems)
					{
						posizione=(int)litem.Tag;

						prev=_chemist_data._plant[posizione].prev;
						succ=_chemist_data._plant[posizione].succ;

						if (prev!=65535)
						{
                            _chemist_data._plant[(int)prev].succ = succ;

							// Each slot record is 256 bytes from base 54016, with succ at offset
							// 14 and prev at offset 12, e.g. prev 3 gives 54016+768+14 = 54798.
							addr=54016+(prev*256)+14;
							_chemist_comm.WriteUShort(addr,succ);
						}

						if (succ!=65535)
						{
							_chemist_data._plant[(int)succ].prev=prev;

							addr=54016+(succ*256)+12;
							_chemist_comm.WriteUShort(addr,prev);
						}

						// When the deleted slot is the last-written one, the pointer moves back to
						// its predecessor. It is changed in both the working and original config,
						// so it does not look like a pending edit, and the config is written to
						// the device.
						if (posizione==_chemist_data._ConfigOperator.memory_last)
						{
                            _chemist_data._ConfigOperator.memory_last = prev;
							_original_chemist_data._ConfigOperator.memory_last=prev;
							lblUltimaPosizione.Text=prev.ToString("000");
							_chemist_data.ChemistConfigWrite(_chemist_comm);
						}

						_chemist_data.DeleteAnalisi(_chemist_comm,posizione);
					}

					AddAnalisiListView();

				}
			}
			else MessageBox.Show(LanguageManager.GetTextFromID("1140"),LanguageManager.GetTextFromID("1064"),MessageBoxButtons.OK,MessageBoxIcon.Warning);
		}

		private void btnReport_Click(object sender, EventArgs e)
		{
			listAnalisi.HideTextBox();
			if (listAnalisi.SelectedItems.Count>0)
			{
				// With unsaved edits on a connected device, the save flow is started instead and
				// no export happens in this call.
				if (CheckFieldModified(this)==true)
				{
					_chemist_data.ResetAnalysisRead();
					
					if (_chemist_comm.IsConnected==true)
					{
						_disconnecting=false;
						_report_index=-1;
						_show_report_after_save=false;
						CheckSaveData();
						return;
					}
				}

				SaveFileDialog saveFileDialog = new SaveFileDialog();
				saveFileDialog.Filter=LanguageManager.GetTextFromID("1252")+" (*.xlsx)|*.xlsx|"+LanguageManager.GetTextFromID("1253")+" (*.xls)|*.xls|"+LanguageManager.GetTextFromID("1254")+" (*.csv)|*.csv";

				if (saveFileDialog.ShowDialog()!=DialogResult.OK)
				{
					return;
				}

				try
				{
					// The chosen file is deleted up front, so a locked file is reported here
					// before any export work is done.
					File.Delete(saveFileDialog.FileName);
				}
				catch (Exception excep)
				{
					MessageBox.Show(LanguageManager.GetTextFromID("1066")+"\r\n"+excep.ToString(),LanguageManager.GetTextFromID("1067"),MessageBoxButtons.OK,MessageBoxIcon.Information);
					return;
				}

				string ext;

				ext=Path.GetExtension(saveFileDialog.FileName).ToLower();
				switch (ext)
				{
					case ".xlsx":
					case ".xls":
						ExportToExcel(saveFileDialog.FileName);
						break;
					case ".csv":
						ExportToCsv(saveFileDialog.FileName);
						break;
				}
			}
			else MessageBox.Show(LanguageManager.GetTextFromID("1069"),LanguageManager.GetTextFromID("1067"),MessageBoxButtons.OK,MessageBoxIcon.Warning);
		}

		/// <summary>
		/// Layout: the banner picture sits in row 0, the title in row 1, and data starts at row 3.
		/// Each field takes one row: description, unit, then up to four value columns 2 to 5. Three
		/// empty rows separate analyses.
		/// </summary>
		private void ExportToExcel(string filename)
		{
			if (GetAllAnalysisForExport()==false) return;
			List<ExportAnalysis> elenco_analisi=BuildListAnalysisToExport();

			WorkBook wb=new WorkBook();
			int i;

			RangeStyle style;
			string fileLogo;
					
			style=wb.getRangeStyle();

			fileLogo=Application.StartupPath+"\\Images\\banner.jpg";
			wb.setRowHeight(0,MM(2));
			wb.addPicture(0,0,6,1,fileLogo);
			wb.setText(1,0,LanguageManager.GetTextFromID("1097"));

			wb.setSelection(1,0,1,1);
			style.FontBold=true;
			style.FontSize=300;
			style.FontName="Arial";
			style.WordWrap=false;
			wb.setRangeStyle(style);

			wb.setColWidth(0,MM(25));
			wb.setColWidth(1,MM(10));
			wb.setColWidth(2,MM(15));
			wb.setColWidth(3,MM(15));
			wb.setColWidth(4,MM(15));
			wb.setColWidth(5,MM(15));

			int riga;

			riga=3;
			wb.setSelection(riga,0,riga,0);
			style=wb.getRangeStyle();


			foreach(ExportAnalysis analysis in elenco_analisi)
			{
				foreach(ExportField field in analysis.Fields)
				{
					wb.setText(riga,0,field.Descrizione);
					wb.setText(riga,1,field.UM);
					for (i=0;i<4;i++)
					{
						if (analysis.ShowColumn[i]==true)
						{
							// Strings are written as text and types accepted by IsNumber as
							// numbers; a value of any other type leaves the cell empty.
							if (field.Values[i] is string)
							{
								wb.setText(riga,2+i,(string)field.Values[i]);
							}
							
							if (IsNumber(field.Values[i]))
							{
								double value=ConvObjectToDouble(field.Values[i]);
								wb.setNumber(riga,2+i,value);
							}
						}
					}
					riga++;
				}
				riga+=3;
			}

			// Bold is applied to the description and unit columns, from the first data row down to
			// the row after the last one used.
			wb.setSelection(3,0,riga,1);
			style.FontBold=true;
			wb.setRangeStyle(style);

			wb.setSelection(0,0,0,0);
			
			// Only .xlsx and .xls produce a file, which matches the two extensions the caller
			// sends here.
			if (Path.GetExtension(filename).ToLower()==".xlsx" )
			{
				wb.writeXLSX(filename);
			}
			if (Path.GetExtension(filename).ToLower()==".xls" )
			{
				wb.write(filename);
			}

			
			MessageBox.Show(LanguageManager.GetTextFromID("1068"),LanguageManager.GetTextFromID("1067"),MessageBoxButtons.OK,MessageBoxIcon.Information);
		}

		/// <summary>
		/// Uses the same row layout as the Excel export, with ';' separators. A hidden column still
		/// gets an empty field, so every line has six fields, and three blank lines follow each
		/// analysis. Only IOException is caught and shown.
		/// </summary>
		private void ExportToCsv(string filename)
		{
			try
			{
				if (GetAllAnalysisForExport()==false) return;
				List<ExportAnalysis> elenco_analisi=BuildListAnalysisToExport();

				TextWriter writer = new StreamWriter(filename);
				writer.WriteLine(LanguageManager.GetTextFromID("1097"));

				foreach(ExportAnalysis analysis in elenco_analisi)
				{
					foreach(ExportField field in analysis.Fields)
					{
						string riga="";
						riga+=field.Descrizione;
						riga+=";"+field.UM;
                        for (int i = 0; i < 4; i++)
						{
							if (analysis.ShowColumn[i]==true)
							{
								riga+=";"+field.Values[i].ToString();
							}
							else riga+=";";
						}
						writer.WriteLine(riga);
					}
					writer.WriteLine();
					writer.WriteLine();
					writer.WriteLine();
				}

				writer.Close();
			
				MessageBox.Show(LanguageManager.GetTextFromID("1068"),LanguageManager.GetTextFromID("1067"),MessageBoxButtons.OK,MessageBoxIcon.Information);
			
			}
			catch (IOException excep)
			{
				MessageBox.Show(LanguageManager.GetTextFromID("1066")+"\r\n"+excep.ToString(),LanguageManager.GetTextFromID("1067"),MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
		}

		#region Conversioni

		/// <summary>
		/// Unboxes the same numeric types IsNumber accepts; any other type gives 0, so the two
		/// lists must be changed together.
		/// </summary>
		private double ConvObjectToDouble(object value)
		{
			double result=0;
			if (value is float) result=(float)value;
			if (value is decimal) result=(double)(decimal)value;
			if (value is double) result=(double)value;
			if (value is Int32) result=(Int32)value;
			if (value is Int16) result=(Int16)value;
			if (value is byte) result=(byte)value;

			return result;
		}

		private bool IsNumber(object value)
		{
			if (value is float) return true;
			if (value is decimal) return true;
			if (value is byte) return true;
			if (value is double) return true;
			if (value is Int32) return true;
			if (value is Int16) return true;

			return false;
		}

		#endregion
	}
}
