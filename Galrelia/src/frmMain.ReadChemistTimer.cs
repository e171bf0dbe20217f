/*
 * Drives all traffic with the connected device through a timer-driven state machine on the main
 * form, together with the connection, wait-window and panel handling around it. Each timer tick
 * runs one step chosen by _read_chemist_state. That step advances the state, bumps
 * _read_chemist_retry so the step is tried again on the next tick, or jumps to a closing step.
 * States 0–17 read the configuration, 20–22 read the stored analyses, 30–41 write back only the
 * blocks that differ from _original_chemist_data, and 50–52 write analysis names. Because the tick
 * may run off the UI thread, dialogs and form changes go through Invoke wrappers. A second timer
 * handler watches the link, closes the wait window once the port connects (which starts the read),
 * and tears everything down if an established link drops.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Timers;
using System.Management;

namespace Galrelia
{
  public partial class frmMain : Form
  {
    //////////////////////////////////////////////////////////////
    // Data Read                                                //
    //////////////////////////////////////////////////////////////

    void _read_chemist_timer_Elapsed(object sender, ElapsedEventArgs e)
    {
      // The timer is stopped for the whole step and restarted at the end, so a slow serial
      // exchange is not overlapped by a new tick; the null checks cover a timer that is not or no
      // longer created.
      if(_read_chemist_timer != null)
        _read_chemist_timer.Enabled = false;

      // Every failing step increments the retry counter and every success resets it, so this trips
      // on the tick after the 16th consecutive failure of one step (16 > 15): it resets the
      // counter, closes the progress window, stops the exchange, re-enables the analysis download
      // command and closes the port.
      if(_read_chemist_retry > 15)
      {
        _read_chemist_retry = 0;
        CloseFormRead();
        StopGetSetChemistInfo();
        EnableToolStripMenu(toolScaricaAnalisi, true);
        EnableToolStripButton(btnScaricaAnalisi, true);
        MessageBox.Show(LanguageManager.GetTextFromID("1042"), LanguageManager.GetTextFromID("1043"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        CloseChemistComm();
      }

      // Each sequence is entered at its first state (0, 20, 30 or 50); 1000 is an idle state.
      switch(_read_chemist_state)
      {
        case 0:
        {
          // Until the port reports a found device nothing happens and the retry counter is not
          // incremented, so this step waits without ever aborting.
          if(_chemist_comm.PortFound)
          {
            // Once the device is found the timer runs as fast as it can, since each step is paced
            // by its own serial exchange; state 1000 puts it back to one second.
            _read_chemist_timer.Interval = 1.0;
            _form_read.Progress = 7;
            _form_read.Message = LanguageManager.GetTextFromID("1011");

            if(!_chemist_data.ChemistConfigNoOperatorRead(_chemist_comm))
            {
              _read_chemist_retry++;
            }
            else
            {
              LoadDBModels();
              _read_chemist_retry = 0;

              // A device whose trademark isn't in the list stops the read at security level NONE;
              // any other level continues with _changing_trademark set, which later makes the
              // write sequence jump from state 31 straight to 41.
              if(!trademarks.Contains(_chemist_data.trademark))
              {
                if(_security_level == SECURITYLEVEL.NONE)
                {
                  CloseFormRead();
                  ShowMessageBox(LanguageManager.GetTextFromID("1143"), LanguageManager.GetTextFromID("1142"));
                  StopGetSetChemistInfo();
                  CloseChemistComm();
                }
                else
                {
                  _read_chemist_state++;
                  _readConfigNoOperator = true;
                  _changing_trademark = true;
                }
              }
              else
              {
                // With a known trademark the read continues only if CheckEEPROMVersion passes;
                // SetConfigVersion is called whatever that outcome.
                if(CheckEEPROMVersion())
                {
                  _read_chemist_state++;
                  _readConfigNoOperator = true;
                }
                else
                {
                  CloseFormRead();
                  StopGetSetChemistInfo();
                  CloseChemistComm();
                  ShowMessageBox(LanguageManager.GetTextFromID("1061"), LanguageManager.GetTextFromID("1062"));
                }
                SetConfigVersion();
              }
            }
          }
          break;
        }

        case 1:
          {
            // On success the page counter used by state 2 is zeroed before that state starts.
            _form_read.Progress = 14;
            _form_read.Message = LanguageManager.GetTextFromID("1012");

            if(!_chemist_data.ChemistConfigRead(_chemist_comm))
            {
              _read_chemist_retry++;
            }
            else
            {
              _read_chemist_state++;
              _read_chemist_retry = 0;
              _read_page_combustibile = 0;
              _readConfigOperator = true;
            }
            break;
          }

        case 2:
          {
            // Progress climbs from 14 to 29 over the 32 pages by integer division, e.g. page 31
            // shows 14 + 15 = 29.
            _form_read.Progress = 14 + _read_page_combustibile / 2;
            _form_read.Message = LanguageManager.GetTextFromID("1013");

            // One page is read per successful tick; a failed page is retried with the same index.
            if(!_chemist_data.ChemistCoefUNI10389Read(_chemist_comm, _read_page_combustibile))
            {
              _read_chemist_retry++;
            }
            else
            {
              _read_page_combustibile++;
              _read_chemist_retry = 0;
            }

            // Checked right after page 0 has been read: its version field must be 3, or the read
            // is abandoned with the same message as an unknown trademark.
            if(_read_page_combustibile == 1
                && _chemist_data._CoefUNI10389[0].version != 3)
            {
              CloseFormRead();
              ShowMessageBox(LanguageManager.GetTextFromID("1143"), LanguageManager.GetTextFromID("1142"));
              StopGetSetChemistInfo();
              CloseChemistComm();
            }
            else if(_read_page_combustibile == 32)
            {
              // The counter reaches 32 once pages 0 to 31 are all in.
              _read_chemist_state++;
              _read_chemist_retry = 0;
              _readCoefUNI10389 = true;
            }
            break;
          }

        case 3:
            {
                // States 3 and 4 do no device I/O; they only advance the progress display.
                _form_read.Progress = 30;
                _form_read.Message = LanguageManager.GetTextFromID("1014");

                _read_chemist_state++;
                _read_chemist_retry = 0;
                break;
            }

        case 4:
            {
                _form_read.Progress = 35;
                _form_read.Message = LanguageManager.GetTextFromID("1015");

                _read_chemist_state++;
                _read_chemist_retry = 0;

                break;
            }

        // States 5 through 11 share one pattern: a single block read that is retried on failure,
        // with a _read… flag set on success to record that the block is loaded.
        case 5:
          {
            _form_read.Progress = 42;
            _form_read.Message = LanguageManager.GetTextFromID("1016");

            if(!_chemist_data.ChemistConfAllarmRead(_chemist_comm))
            {
              _read_chemist_retry++;
            }
            else
            {
              _read_chemist_state++;
              _read_chemist_retry = 0;
              _readConfAllarm = true;
            }

            break;
          }

        case 6:
          {
            _form_read.Progress = 49;
            _form_read.Message = LanguageManager.GetTextFromID("1017");

            if(!_chemist_data.ChemistStringHeaderPrintRead(_chemist_comm))
            {
              _read_chemist_retry++;
            }
            else
            {
              _read_chemist_state++;
              _read_chemist_retry = 0;
              _readStringHeaderPrint = true;
            }
            break;
          }

        case 7:
          {
            _form_read.Progress = 56;
            _form_read.Message = LanguageManager.GetTextFromID("1018");

            if(!_chemist_data.ChemistStringOperatorRead(_chemist_comm))
            {
              _read_chemist_retry++;
            }
            else
            {
              _read_chemist_state++;
              _read_chemist_retry = 0;
              _readStringOperator = true;
            }

            break;
          }

        case 8:
          {
            _form_read.Progress = 63;
            _form_read.Message = LanguageManager.GetTextFromID("1019");

            if(!_chemist_data.ChemistStringServiceRead(_chemist_comm))
            {
              _read_chemist_retry++;
            }
            else
            {
              _read_chemist_state++;
              _read_chemist_retry = 0;
              _readStringService = true;
            }

            break;
          }

        case 9:
          {
            _form_read.Progress = 70;
            _form_read.Message = LanguageManager.GetTextFromID("1020");

            if(!_chemist_data.ChemistStringPresentationNormRead(_chemist_comm))
            {
              _read_chemist_retry++;
            }
            else
            {
              _read_chemist_state++;
              _read_chemist_retry = 0;
              _readStringPresentationNorm = true;
            }

            break;
          }

        case 10:
          {
            _form_read.Progress = 72;
            _form_read.Message = LanguageManager.GetTextFromID("1021");

            if(!_chemist_data.ChemistStringPresentationMaggRead(_chemist_comm))
            {
              _read_chemist_retry++;
            }
            else
            {
              _read_chemist_state++;
              _read_chemist_retry = 0;
              _readStringPresentationMagg = true;
            }

            break;
          }

        case 11:
          {
            _form_read.Progress = 75;
            _form_read.Message = LanguageManager.GetTextFromID("1022");

            if(!_chemist_data.ChemistMaintenanceRead(_chemist_comm))
            {
              _read_chemist_retry++;
            }
            else
            {
              _read_chemist_state++;
              _read_chemist_retry = 0;
              _read_page_analisi_combustibile = 0;
              _readMaintenance = true;
            }

            break;
          }

        case 12:
          {
            _form_read.Progress = 80;

            // The list is emptied on every attempt, so each read of the device's languages starts
            // from an empty collection.
            _lingue_dispositivo.Clear();
            if(!_chemist_comm.ReadLingueDispositivo(_lingue_dispositivo))
            {
              _read_chemist_retry++;
            }
            else
            {
              _read_chemist_state++;
              _read_chemist_retry = 0;
              _read_page_analisi_combustibile = 0;
              _readMaintenance = true;
            }

            break;
          }

        case 13:
          {
            _form_read.Progress = 85;
            _form_read.Message = LanguageManager.GetTextFromID("1023");

            // States 13 to 16 read four sensor blocks; each call pairs a first argument from 16 to
            // 19 with a second from 0 to 3.
            if(!_chemist_data.SensoriRead(_chemist_comm, 16, 0))
            {
              _read_chemist_retry++;
            }
            else
            {
              _read_chemist_state++;
              _read_chemist_retry = 0;
            }

            break;
          }

        case 14:
          {
            _form_read.Progress = 90;
            _form_read.Message = LanguageManager.GetTextFromID("1023");

            if(!_chemist_data.SensoriRead(_chemist_comm, 17, 1))
            {
              _read_chemist_retry++;
            }
            else
            {
              _read_chemist_state++;
              _read_chemist_retry = 0;
            }

            break;
          }

        case 15:
          {
            _form_read.Progress = 95;
            _form_read.Message = LanguageManager.GetTextFromID("1023");

            if(!_chemist_data.SensoriRead(_chemist_comm, 18, 2))
            {
              _read_chemist_retry++;
            }
            else
            {
              _read_chemist_state++;
              _read_chemist_retry = 0;
              _readSensors = true;
            }

            break;
          }

        case 16:
          {
            _form_read.Progress = 100;
            _form_read.Message = LanguageManager.GetTextFromID("1023");

            if(!_chemist_data.SensoriRead(_chemist_comm, 19, 3))
            {
              _read_chemist_retry++;
            }
            else
            {
              _read_chemist_state++;
              _read_chemist_retry = 0;
              _readSensors = true;
            }

            break;
          }

        case 17:
          {
            // End of a full read: the loaded data is pushed into the form's fields and the
            // exchange is stopped.
            CloseFormRead();
            FillDataFields();
            StopGetSetChemistInfo();
            break;
          }

        case 18:
          {
            // Stops the exchange without filling the fields.
            CloseFormRead();
            StopGetSetChemistInfo();
            break;
          }

        case 20:
          {
            // Analysis slots run from 0 to 300; reaching 301 jumps two states to 22, past the body
            // read.
            if(_read_page_analisi_combustibile == 301)
            {
              _read_chemist_state += 2;
              _read_chemist_retry = 0;
            }
            else
            {
              // Progress is page / 3, so slot 150 shows 50 and slot 300 shows 100.
              _form_read.Progress = _read_page_analisi_combustibile / 3;
              _form_read.Message = LanguageManager.GetTextFromID("1132") + " " + String.Format("{0}", _read_page_analisi_combustibile);

              // The slot is cleared before each header attempt, retries included.
              _chemist_data.ChemistAnalysisCombustionClear(_read_page_analisi_combustibile);

              // A header whose number is 0xFFFF is skipped without reading its body; any other
              // number moves to state 21 for the body.
              if(!_chemist_data.ChemistAnalysisCombustionReadHeader(_chemist_comm, _read_page_analisi_combustibile))
              {
                _read_chemist_retry++;
              }
              else if(_chemist_data._plant[_read_page_analisi_combustibile].number == 0xFFFF)
              {
                _read_page_analisi_combustibile++;
              }
              else
              {
                _read_chemist_state++;
                _read_chemist_retry = 0;
              }
            }
            break;
          }

        case 21:
          {
            // After the body is read the page advances and the state drops back to 20, so states
            // 20 and 21 alternate once per slot that isn't skipped; a failed body read repeats
            // this state for the same slot.
            if(!_chemist_data.ChemistAnalysisCombustionRead(_chemist_comm, _read_page_analisi_combustibile))
            {
              _read_chemist_retry++;
            }
            else
            {
              _read_page_analisi_combustibile++;
              _read_chemist_retry = 0;
              _read_chemist_state--;
            }

            break;
          }

        case 22:
          {
            // Download finished: its command is re-enabled, progress closed and the analysis list
            // filled.
            EnableToolStripMenu(toolScaricaAnalisi, true);
            EnableToolStripButton(btnScaricaAnalisi, true);
            CloseFormRead();
            StopGetSetChemistInfo();
            AddAnalisiListView();
            break;
          }

        case 30:
          {
            // Write sequence: each block is compared with _original_chemist_data and sent only if
            // it differs; an unchanged block advances without touching the retry counter.
            _read_chemist_timer.Interval = 1.0;
            _form_read.Progress = 10;
            _form_read.Message = LanguageManager.GetTextFromID("1027");

            // A difference in either configuration struct triggers this no-operator write; the
            // operator block follows in state 31 regardless.
            if(!CopyStruct<ChemistStruct.ConfigNoOperator>.IsEqual(_chemist_data._ConfigNoOperator, _original_chemist_data._ConfigNoOperator)
              || !CopyStruct<ChemistStruct.ConfigOperator>.IsEqual(_chemist_data._ConfigOperator, _original_chemist_data._ConfigOperator))
            {
              if(!_chemist_data.ChemistConfigNoOperatorWrite(_chemist_comm))
              {
                _read_chemist_retry++;
              }
              else
              {
                _read_chemist_state++;
                _read_chemist_retry = 0;
              }
            }
            else
            {
              _read_chemist_state++;
            }

            break;
          }

        case 31:
          {
            _form_read.Progress = 20;
            _form_read.Message = LanguageManager.GetTextFromID("1027");

            // Written unconditionally. On success with _changing_trademark set, the state jumps to
            // 41, skipping every other block and the time sync.
            if(!_chemist_data.ChemistConfigWrite(_chemist_comm))
            {
              _read_chemist_retry++;
            }
            else
            {
              if(_changing_trademark)
              {
                _read_chemist_state = 41;
              }
              else
              {
                _read_chemist_state++;
                _read_chemist_retry = 0;
              }
            }

            break;
          }

        case 32:
          {
            _form_read.Progress = 30;
            _form_read.Message = LanguageManager.GetTextFromID("1028");

            if(!CopyStruct<ChemistStruct.StringHeaderPrint>.IsEqual(_chemist_data._StringHeaderPrint, _original_chemist_data._StringHeaderPrint))
            {
              if(!_chemist_data.ChemistStringHeaderPrintWrite(_chemist_comm))
              {
                _read_chemist_retry++;
              }
              else
              {
                _read_chemist_state++;
                _read_chemist_retry = 0;
              }
            }
            else
            {
              _read_chemist_state++;
            }

            break;
          }

        case 33:
          {
            _form_read.Progress = 35;
            _form_read.Message = LanguageManager.GetTextFromID("1029");

            if(!CopyStruct<ChemistStruct.StringOperator>.IsEqual(_chemist_data._StringOperator, _original_chemist_data._StringOperator))
            {
              if(!_chemist_data.ChemistStringOperatorWrite(_chemist_comm))
              {
                _read_chemist_retry++;
              }
              else
              {
                _read_chemist_state++;
                _read_chemist_retry = 0;
              }
            }
            else
            {
              _read_chemist_state++;
            }

            break;
          }

        case 34:
          {
            _form_read.Progress = 40;
            _form_read.Message = LanguageManager.GetTextFromID("1030");

            if(!CopyStruct<ChemistStruct.StringService>.IsEqual(_chemist_data._StringService, _original_chemist_data._StringService))
            {
              if(!_chemist_data.ChemistStringServiceWrite(_chemist_comm))
              {
                _read_chemist_retry++;
              }
              else
              {
                _read_chemist_state++;
                _read_chemist_retry = 0;
              }
            }
            else
            {
              _read_chemist_state++;
            }

            break;
          }

        case 35:
          {
            _form_read.Progress = 45;
            _form_read.Message = LanguageManager.GetTextFromID("1031");

            if(!CopyStruct<ChemistStruct.StringPresentationNorm>.IsEqual(_chemist_data._StringPresentationNorm, _original_chemist_data._StringPresentationNorm))
            {
              if(!_chemist_data.ChemistStringPresentationNormWrite(_chemist_comm))
              {
                _read_chemist_retry++;
              }
              else
              {
                _read_chemist_state++;
                _read_chemist_retry = 0;
              }
            }
            else
            {
              _read_chemist_state++;
            }

            break;
          }

        case 36:
          {
            _form_read.Progress = 50;
            _form_read.Message = LanguageManager.GetTextFromID("1032");

            if(!CopyStruct<ChemistStruct.StringPresentationMagg>.IsEqual(_chemist_data._StringPresentationMagg, _original_chemist_data._StringPresentationMagg))
            {
              if(!_chemist_data.ChemistStringPresentationmaggWrite(_chemist_comm))
              {
                _read_chemist_retry++;
              }
              else
              {
                _read_chemist_state++;
                _read_chemist_retry = 0;
              }
            }
            else
            {
              _read_chemist_state++;
            }


            // Runs on every tick in state 36, so the page counter is back at 0 when state 37
            // begins.
            _write_page_combustibile = 0;

            break;
          }

        case 37:
          {
            // Progress is 55 plus the page, ending at 86 for page 31.
            _form_read.Progress = 55 + _write_page_combustibile;
            _form_read.Message = LanguageManager.GetTextFromID("1033");

            // One page per tick: unchanged pages are passed over and a failed write retries the
            // same page; at 32, pages 0 to 31 have all been handled.
            if(!CopyStruct<ChemistStruct.CoefUNI10389>.IsEqual(_chemist_data._CoefUNI10389[_write_page_combustibile], _original_chemist_data._CoefUNI10389[_write_page_combustibile]))
            {
              if(!_chemist_data.ChemistCoefUNI10389Write(_chemist_comm, _write_page_combustibile))
              {
                _read_chemist_retry++;
              }
              else
              {
                _write_page_combustibile++;
                _read_chemist_retry = 0;
              }
            }
            else
            {
              _write_page_combustibile++;
            }

            if(_write_page_combustibile == 32)
            {
              _read_chemist_state++;
            }
            break;
          }

        case 38:
          {
            _form_read.Progress = 90;
            _form_read.Message = LanguageManager.GetTextFromID("1034");

            if(!CopyStruct<ChemistStruct.Maintenance>.IsEqual(_chemist_data._Maintenance, _original_chemist_data._Maintenance))
            {
              if(!_chemist_data.ChemistMaintenanceWrite(_chemist_comm))
              {
                _read_chemist_retry++;
              }
              else
              {
                _read_chemist_state++;
                _read_chemist_retry = 0;
              }
            }
            else
            {
              _read_chemist_state++;
            }

            break;
          }

        case 39:
          {
            _form_read.Progress = 100;
            _form_read.Message = LanguageManager.GetTextFromID("1035");

            if(!CopyStruct<ChemistStruct.ConfAllAllarm>.IsEqual(_chemist_data._ConfAllAllarm, _original_chemist_data._ConfAllAllarm))
            {
              if(!_chemist_data.ChemistConfAllarmWrite(_chemist_comm))
              {
                _read_chemist_retry++;
              }
              else
              {
                _read_chemist_state++;
                _write_page_combustibile = 0;
              }
            }
            else
            {
              _read_chemist_state++;
            }

            break;
          }

        case 40:
          {
            // With automatic sync the device clock is set from the PC's DateTime.Now.
            // _time_modified is cleared either way, since it alone makes CheckFieldModified report
            // changes.
            if(_auto_sync_time)
              WriteTimeToChemist();

            _time_modified = false;
            _read_chemist_state++;
            break;
          }

        case 41:
          {
            // There are two endings. After a trademark change the port is closed. After a normal
            // save the modified flags are cleared and the current data is copied into
            // _original_chemist_data, so the next save compares against what was just written.
            CloseFormRead();

            if(_changing_trademark)
            {
              CloseChemistComm();
              ShowMessageBox(LanguageManager.GetTextFromID("1170"), "");
            }
            else
            {
              StopGetSetChemistInfo();

              ClearFieldModified(this);
              _original_chemist_data.CopyFromData(_chemist_data);
              ShowMessageBox(LanguageManager.GetTextFromID("1036"), LanguageManager.GetTextFromID("1037"));

              // _disconnecting is set by btnConnect_Click and cleared by btnSalva_Click, so a save
              // made on the connect-button path closes the port here. Otherwise a pending report
              // is shown if its index is above 0, and the request is reset to -1.
              if(_disconnecting)
                CloseChemistComm();
              else if(_show_report_after_save)
              {
                if(_report_index > 0)
                  ShowReport(_report_index);

                _show_report_after_save = false;
                _report_index = -1;
              }
            }
            break;
          }

        case 50:
          {
            // Progress is page / 2. Once the page counter reaches the number of list items the
            // state jumps two to 52; otherwise state 51 handles this page.
            _form_read.Progress = _write_page_analisi_combustibile / 2;
            _form_read.Message = LanguageManager.GetTextFromID("1133") + " " + String.Format("{0}", _write_page_analisi_combustibile);

            if(_write_page_analisi_combustibile >= listAnalisi.Items.Count)
            {
              _read_chemist_state += 2;
              _read_chemist_retry = 0;
            }
            else
              _read_chemist_state++;

            break;
          }

        case 51:
          {
            // The name list is offset by one from the plant slots: page 1 uses list entry 0 and
            // plant slot 1.
            String nome_cliente = _nomi_clienti_analisi[_write_page_analisi_combustibile - 1];
            String original = Galrelia.ChemistStruct.GetString(_chemist_data._plant[_write_page_analisi_combustibile].name, _chemist_data._ConfigOperator.language);

            // A name is written only when it differs from the one in the device buffer, as decoded
            // with the configured language. A null or empty name still goes through StringToBuffer
            // but leaves the slot's number unchanged.
            if(nome_cliente != original)
            {
              // A non-empty name claims the slot by storing its index as the number.
              if(nome_cliente != null && nome_cliente != "")
                _chemist_data._plant[_write_page_analisi_combustibile].number = (ushort)_write_page_analisi_combustibile;

              Galrelia.ChemistStruct.StringToBuffer(nome_cliente, _chemist_data._plant[_write_page_analisi_combustibile].name);

              // A failed header write breaks out before the page advances, so the same slot is
              // retried on the next tick.
              if(!_chemist_data.ChemistAnalysisCombustionWriteHeader(_chemist_comm, _write_page_analisi_combustibile))
              {
                _read_chemist_retry++;
                break;
              }
              else
                _read_chemist_retry = 0;
            }

            // Back to state 50 for the next slot, whether or not a write was needed.
            _write_page_analisi_combustibile++;
            _read_chemist_state--;
            break;
          }

        case 52:
          // Name upload finished: the download command is re-enabled and completion is reported.
          EnableToolStripMenu(toolScaricaAnalisi, true);
          EnableToolStripButton(btnScaricaAnalisi, true);
          CloseFormRead();
          StopGetSetChemistInfo();
          ShowMessageBox(LanguageManager.GetTextFromID("1136"), LanguageManager.GetTextFromID("1137"));
          break;

        case 1000:
          {
            // Idle state: the timer slows to one tick per second and any leftover progress window
            // is closed.
            _read_chemist_timer.Interval = 1000.0;

            if(_form_read != null)
              CloseFormRead();

            Application.DoEvents();
            break;
          }

        default:
          break;
      }

      if(_read_chemist_timer != null)
        _read_chemist_timer.Enabled = true;
    }

    /// <summary>
    /// Dialogs raised from the timer tick are marshalled to the form's thread. Invoke blocks, so
    /// the tick (with its timer stopped) waits until the user dismisses the box.
    /// </summary>
    void ShowMessageBox(String msg, String header)
    {
      if(this.InvokeRequired)
      {
        _messagebox d = new _messagebox(ShowMessageBox);
        this.Invoke(d, new object[] { msg, header });
      }
      else
      {
        MessageBox.Show(this, msg, header, MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
    }

    /// <summary>
    /// Same Invoke pattern for enabling a button from a non-UI thread.
    /// </summary>
    void SetButtonEnabled(Button ctrl, bool value)
    {
      if(this.InvokeRequired)
      {
        _SetButtonEnabled d = new _SetButtonEnabled(SetButtonEnabled);
        this.Invoke(d, new object[] { ctrl, value });
      }
      else
      {
        ctrl.Enabled = value;
      }
    }

    //////////////////////////////////////////////////////////////
    // Gestione Comunicazione                                   //
    //////////////////////////////////////////////////////////////
    bool CloseChemistComm()
    {
      // Re-runs itself on the UI thread and passes back its result, which is true.
      if(this.InvokeRequired)
      {
        _CloseChemistComm d = new _CloseChemistComm(CloseChemistComm);
        return (bool)this.Invoke(d);
      }

      StopGetSetChemistInfo();

      if(_form_read != null)
      {
        // The handler is detached before closing, so _form_read_FormClosed does not run for this
        // programmatic close.
        _form_read.FormClosed -= _form_read_FormClosed;
        _form_read.Close();
        _form_read = null;
      }

      if(_form_wait != null)
      {
        CloseFormWait();
        _form_wait = null;
      }

      // Clearing _old_com_state tells timerConnessione_Tick the link was dropped on purpose, so it
      // shows no lost-connection error.
      _changing_trademark = false;
      EnableButtons(true);
      _chemist_comm.Close();
      _old_com_state = false;

      return true;
    }

    void OpenChemistComm()
    {
      // Only acts when not connected: it shows the wait window, then opens the port named in the
      // saved settings at _baud_rate. The outcome is picked up later by timerConnessione_Tick or
      // _chemist_OnChemistError.
      if(!_chemist_comm.IsConnected)
      {
        ShowWaitConnection();

        _port_name = Properties.Settings.Default.ComPort;
        _chemist_comm.Open(_port_name, _baud_rate);
      }
    }

    void ShowWaitConnection()
    {
      // The null check keeps repeated calls from stacking more than one wait window.
      if(_form_wait == null)
      {
        _form_wait = new frmWait(this);
        _form_wait.AutoProgress = true;
        _form_wait.Message = LanguageManager.GetTextFromID("1038") + " " + _chemist_comm.CurrentComPort;
        _form_wait.Title = LanguageManager.GetTextFromID("1039");
        _form_wait.FormClosed += _form_wait_FormClosed;
        _form_wait.SearchingDevice = true;
        _form_wait.Show();
        Application.DoEvents();
      }
    }

    void _form_wait_FormClosed(object sender, FormClosedEventArgs e)
    {
      // Closing the wait window is what starts the data read: if the link is up
      // StartGetChemistInfo runs, otherwise the port is closed.
      if(!_chemist_comm.IsConnected)
        _chemist_comm.Close();
      else
        StartGetChemistInfo();

      _form_wait = null;
    }

    void CloseFormWait()
    {
      if(this.InvokeRequired)
      {
        _CloseFormWait d = new _CloseFormWait(CloseFormWait);
        this.Invoke(d);
      }
      else
      {
        // Nulling the field after Close lets ShowWaitConnection create a fresh window next time.
        if(_form_wait != null)
        {
          _form_wait.Close();
          _form_wait = null;
        }
      }
    }

    void timerConnessione_Tick(object sender, EventArgs e)
    {
      // Stopped for the body and restarted at the end, so ticks do not re-enter while the error
      // box below is open.
      timerConnessione.Enabled = false;

      if(_chemist_comm != null)
      {
        if(_chemist_comm.IsConnected == true)
        {
          // Remembering the connected state lets the branch below tell a lost link from one that
          // was never up.
          _old_com_state = true;
          txtState.Text = LanguageManager.GetTextFromID("1040");
          txtState.BackColor = Color.PaleGreen;

          // While the wait window is open the button is left alone; closing the window here fires
          // _form_wait_FormClosed, which starts the read.
          if(_form_wait == null)
            btnConnect.Value = true;

          if(_form_wait != null)
            CloseFormWait();
        }
        else
        {
          txtState.Text = LanguageManager.GetTextFromID("1041");
          txtState.BackColor = SystemColors.Control;

          DisableControls();

          if(_form_wait == null)
            btnConnect.Value = false;

          // The error appears only for a link that was up on an earlier tick, and the flag is
          // cleared first so it shows once.
          if(_old_com_state)
          {
            _old_com_state = false;
            MessageBox.Show(LanguageManager.GetTextFromID("1042"), LanguageManager.GetTextFromID("1043"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            CloseFormRead();
            StopGetSetChemistInfo();
            CloseChemistComm();
          }
        }
      }
      timerConnessione.Enabled = true;
    }

    public byte[] ReadTimeChemist()
    {
      // Returns the raw time bytes from the device, or null after a warning when not connected.
      if(_chemist_comm.IsConnected)
      {
        return _chemist_comm.ReadTime();
      }
      else
      {
        MessageBox.Show(LanguageManager.GetTextFromID("1000"), LanguageManager.GetTextFromID("1044"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }

      return null;
    }
    public bool WriteTimeToChemist()
    {
      // Sends the PC's current time; returns false after a warning when not connected.
      if(_chemist_comm.IsConnected)
      {
        return _chemist_comm.WriteTime(DateTime.Now);
      }
      else
      {
        MessageBox.Show(LanguageManager.GetTextFromID("1000"), LanguageManager.GetTextFromID("1044"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }

      return false;
    }

    public bool USTimeFormat
    {
      get
      {
        // Reads the device clock on every access, with no connection check. Returns true only when
        // byte 7 of the reply is 1, and false when the read returns null.
        byte[] data = _chemist_comm.ReadTime();
        return (data != null && data[7] == 1);
      }
    }

    public ChemistStruct.Sensori Sensore(int index)
    {
      // The index is not checked; an out-of-range value throws.
      return _chemist_data._Sensore[index];
    }

    void DisableControls()
    {
    }

    void _chemist_OnChemistError(string error, string source)
    {
      if(this.InvokeRequired)
      {
        _ChemistError d = new _ChemistError(_chemist_OnChemistError);
        this.Invoke(d, new object[] { error, source });
      }
      else
      {
        // Only errors from opening the port are handled here: the wait window is closed, a warning
        // is shown and the connection torn down. Errors from any other source are ignored.
        if(source == "Open")
        {
          if(_form_wait != null)
            CloseFormWait();

          MessageBox.Show(LanguageManager.GetTextFromID("1045"), LanguageManager.GetTextFromID("1046"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
          CloseChemistComm();
        }
      }
    }
    private void btnAnalisi_Click(object sender, EventArgs e)
    {
      // Panels stay visible once shown; docking to fill and BringToFront decide which one the user
      // sees.
      groupAnalisi.Visible = true;
      groupAnalisi.Dock = DockStyle.Fill;
      groupAnalisi.BringToFront();
    }

    private void btnAllarmi_Click(object sender, EventArgs e)
    {
      groupAllarmi.Visible = true;
      groupAllarmi.Dock = DockStyle.Fill;
      groupAllarmi.BringToFront();
    }

    private void btnTesti_Click(object sender, EventArgs e)
    {
      groupTesti.Visible = true;
      groupTesti.Dock = DockStyle.Fill;
      groupTesti.BringToFront();
    }

    private void btnInfo_Click(object sender, EventArgs e)
    {
      groupInfoDispositivo.Visible = true;
      groupInfoDispositivo.Dock = DockStyle.Fill;
      groupInfoDispositivo.BringToFront();
    }

    private void btnConfig_Click(object sender, EventArgs e)
    {
      // Also refreshes the operator and fuel combos, so they reflect edits made in other panels.
      groupConfigurazione.Visible = true;
      groupConfigurazione.Dock = DockStyle.Fill;
      tabConfigurazione.Dock = DockStyle.Fill;
      groupConfigurazione.BringToFront();
      UpdateComboBox();
    }

    private void UpdateComboBox()
    {
      // The first three combo entries mirror the three operator name boxes and are replaced only
      // when the text differs.
      if(cmbOperatori.Items.Count > 0)
      {
        if(cmbOperatori.Items[0].ToString() != txtOperatore1.Text)
          cmbOperatori.Items[0] = txtOperatore1.Text;
        if(cmbOperatori.Items[1].ToString() != txtOperatore2.Text)
          cmbOperatori.Items[1] = txtOperatore2.Text;
        if(cmbOperatori.Items[2].ToString() != txtOperatore3.Text)
          cmbOperatori.Items[2] = txtOperatore3.Text;
      }

      // The active fuel is captured before the combo is rebuilt, then restored by
      // SetCombustibileAttivo.
      int combustibileattivo = GetCombustibileAttivo(cmbCombustibileAttivo.SelectedIndex);

      _combustibili.Clear();
      cmbCombustibileAttivo.Items.Clear();

      // Rebuilds from the 32 name boxes txtNomeComb1 to 32, skipping empty ones. Each Combustibile
      // keeps its 0-based slot, so with names only in boxes 1 and 3 the combo holds two items
      // mapped to slots 0 and 2.
      for(int i = 0; i < 32; i++)
      {
        string nome_combustibile = "";

        if((nome_combustibile = FindTextInput("txtNomeComb", i + 1).Text) != string.Empty)
        {
          _combustibili.Add(new Combustibile(nome_combustibile, i));
          cmbCombustibileAttivo.Items.Add(nome_combustibile);
        }
      }

      SetCombustibileAttivo(combustibileattivo);
      // The rebuild is not a user edit, so the flag is reset to keep CheckFieldModified from
      // reporting it.
      cmbCombustibileAttivo.Modified = false;
    }

    private void btnCombustibili_Click(object sender, EventArgs e)
    {
      groupCombustibili.Visible = true;
      groupCombustibili.Dock = DockStyle.Fill;
      groupCombustibili.BringToFront();
    }

    private void btnConnect_Click(object sender, EventArgs e)
    {
      if(_chemist_comm.IsConnected)
      {
        // With an unrecognised trademark and security level NONE, the port is closed at once
        // without the unsaved-data check.
        if(!_trade_mark_ok)
        {
          if(_security_level == SECURITYLEVEL.NONE)
          {
            CloseChemistComm();
            btnConnect.Value = false;
            return;
          }
        }

        // Marks the disconnect so that a save reaching state 41 closes the port. If there are
        // unsaved changes and CheckSaveData returns false, the method returns and the connection
        // stays open.
        _disconnecting = true;

        if(CheckFieldModified(this))
        {
          if(!CheckSaveData())
            return;
        }

        CloseChemistComm();
        btnConnect.Value = false;
      }
      else
      {
        OpenChemistComm();
        btnConnect.Value = true;
      }
    }

    private void btnSalva_Click(object sender, EventArgs e)
    {
      if(_chemist_comm.IsConnected)
      {
        // A plain save keeps the connection open at state 41. After confirmation the write starts
        // only if FillDataStruct succeeds in moving the form values into the data.
        _disconnecting = false;

        DialogResult dlg = MessageBox.Show(LanguageManager.GetTextFromID("1139"), LanguageManager.GetTextFromID("1138"),
                                           MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if(dlg == DialogResult.Yes)
        {
          if(FillDataStruct())
            StartSetChemistInfo();
        }
      }
      else
      {
        MessageBox.Show(LanguageManager.GetTextFromID("1006"), LanguageManager.GetTextFromID("1007"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    }

    bool CheckFieldModified(Control container)
    {
      // _time_modified counts as a change even when no control is flagged.
      if(_time_modified)
        return true;

      foreach(Control ctrl in container.Controls)
      {
        // Descends only into TabControl, TabPage and GroupBox, so controls inside other container
        // types are not examined. Returns on the first flagged TextInput, UserCombo or UserCheck.
        if(ctrl is TabControl && CheckFieldModified(ctrl))
          return true;
        else if(ctrl is TabPage && CheckFieldModified(ctrl))
          return true;
        else if(ctrl is GroupBox && CheckFieldModified(ctrl))
          return true;
        else if(ctrl is TextInput && ((TextInput)ctrl).Modified == true)
          return true;
        else if(ctrl is UserCombo && ((UserCombo)ctrl).Modified == true)
          return true;
        else if(ctrl is UserCheck && ((UserCheck)ctrl).Modified == true)
          return true;
      }

      return false;
    }

    void ClearFieldModified(Control container)
    {
      // Same traversal as CheckFieldModified; _time_modified is not touched here and is cleared in
      // state 40 instead.
      foreach(Control ctrl in container.Controls)
      {
        if(ctrl is TabControl)
          ClearFieldModified(ctrl);
        else if(ctrl is TabPage)
          ClearFieldModified(ctrl);
        else if(ctrl is GroupBox)
          ClearFieldModified(ctrl);
        else if(ctrl is TextInput)
          ((TextInput)ctrl).Modified = false;
        else if(ctrl is UserCombo)
          ((UserCombo)ctrl).Modified = false;
        else if(ctrl is UserCheck)
          ((UserCheck)ctrl).Modified = false;
      }
    }
  }
}
