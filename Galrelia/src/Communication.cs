/*
 * Runs a serial link to a device in two phases. Open starts a 250 ms search state machine that
 * opens each listed port in turn and pings it. When a port answers, the machine saves that port
 * and hands off to OpenThread, which reopens the port with a polling receive thread and a 10 ms
 * send timer. The send timer transmits the pending command with a CRC, waits for an acknowledged
 * reply, retries, and pings every two seconds when idle. Received bytes build up in one buffer
 * that ParseReceivedData cuts into frames. The parser reports results to the public command
 * methods through shared flags, and those methods spin on the flags while pumping UI messages.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Galrelia.Properties;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;

namespace Galrelia
{
	/// <summary>
	/// Fields are read and written by the timer callbacks, the receive thread and the caller's
	/// thread; only the parse loop takes a lock.
	/// </summary>
	public class Communication
	{
		private SerialPort _port = null;
		private System.Timers.Timer _send_timer = null;
		private bool _is_connected = false;
		private const bool USETIMER = true;
		/// <summary>
		/// Counts consecutive frames that fail the CRC check; a good frame resets it, and more than
		/// 10 failures clears the connected flag.
		/// </summary>
		private int _count_ack_failed = 0;
		private string _COM = null;
		private int _baud_rate = 0;
		private Thread _rx_thread = null;
		private bool _rx_thread_exit = false;

		string _current_port_name = "";
		System.Timers.Timer _search_timer = null;

		int _current_port = 0;
		/// <summary>
		/// Search step: 0 opens the current port, 1 sends a ping, 2 checks the reply, 3 hands off
		/// to OpenThread, 10 moves to the next port.
		/// </summary>
		int _sm_search = 0;
		bool _com_found = false;
		string[] _port_names = null;
		DateTime _last_ping_time = DateTime.Now;

		private Thread _read_thread = null;
		private bool _read_thread_exit = false;

		/// <summary>
		/// Send step: 0 transmits, 1 waits up to 500 ms before resending, 3 waits in 1000 ms rounds
		/// without resending. Command methods set 2 while filling fields, and the timer has no case
		/// for 2.
		/// </summary>
		private int _send_state = 0;
		/// <summary>
		/// Pending command without its CRC; while it is null the send timer is idle and may queue a
		/// ping.
		/// </summary>
		private byte[] _send_data = null;
		/// <summary>
		/// Total length of the next frame, including the 2 CRC bytes; the parser waits until this
		/// many bytes have arrived.
		/// </summary>
		private int _expected_response_len = -1;
		private byte[] _received_data = null;
		private bool ack_state = false;
		private byte[] _return_data = null;

		private int _retry_command = 0;
		private DateTime _send_time = DateTime.Now;
		private bool sym_error = true;
		private bool _ping_ok = false;
		private int _ping_retry_count = 0;
		/// <summary>
		/// Completion flag the blocking command methods spin on; the parser sets it on a reply, and
		/// the send timer sets it when retries run out.
		/// </summary>
		private bool _command_ok = false;
		private bool _write_ok = false;

		private bool _end_receive_comb = false;
		/// <summary>
		/// Stops the idle ping during multi-packet downloads so a ping reply cannot interleave with
		/// data packets.
		/// </summary>
		private bool _disable_ping = false;

		private const int LEN_BUFFER_DATI_PLANT = 1024;
		private bool _end_receive_plant = false;
		private int _offset_dati_plant = 0;
		/// <summary>
		/// Payload size of each plant-data packet, indexed by packet number.
		/// </summary>
		int[] _expected_packet_len;

		private byte[] _reset_eeprom_cmd = new byte[9] { 0x01, 0x00, 0x00, 0x00, 0x00, 0x01, 0xFF, 0xEF, 0xFF };
		/// <summary>
		/// Language packets land at index × 64, so 2048 bytes hold up to 32 of them.
		/// </summary>
		byte[] _buffer_comb_tmp = new byte[2048];
		List<LinguaDispositivo> _lingue_dispositivo = new List<LinguaDispositivo>();
		byte[] _buffer_dati_plant = new byte[LEN_BUFFER_DATI_PLANT];
		/// <summary>
		/// Pitot layout: twelve 64-byte and four 48-byte packets, 960 bytes in all, within the
		/// 1024-byte buffer.
		/// </summary>
		int[] _expected_calculation_pitot = { 64, 64, 64, 64, 64, 64, 48, 64, 64, 48, 64, 64, 48, 64, 64, 48 };
		/// <summary>
		/// Plain layout: same order with 44-byte packets in place of 48, 944 bytes in all.
		/// </summary>
		int[] _expected_calculation = { 64, 64, 64, 64, 64, 64, 44, 64, 64, 44, 64, 64, 44, 64, 64, 44 };

		public delegate void ChemistError(string error, string source);
		public event ChemistError OnChemistError;

		public Communication()
		{

		}

		/// <summary>
		/// The search starts at the given port when it is listed, then walks the others.
		/// </summary>
		public void Open(string COM, int BaudRate)
		{
			_COM = COM;
			_baud_rate = BaudRate;
			StartSearch();
		}

		/// <summary>
		/// The thread gets 100 ms to see the exit flag before it is aborted.
		/// </summary>
		private void CloseRxThread()
		{
			if (_rx_thread != null)
			{
				_rx_thread_exit = true;
				_rx_thread.Join(100);
				_rx_thread.Abort();
			}
			_rx_thread = null;
		}

		private void StartRxThread()
		{
			_rx_thread = new Thread(new ThreadStart(RXThread));
			_rx_thread.Priority = ThreadPriority.AboveNormal;
			_rx_thread_exit = false;
			_rx_thread.Start();
		}

		enum FileType : uint
		{
			UNKNOWN = 0,
			DISK = 1,
			CHAR = 2,
			PIPE = 3,
			REMOTE = 32768
		}
		[DllImport("kernel32.dll", SetLastError = true,
			 CallingConvention = CallingConvention.StdCall,
			 CharSet = CharSet.Auto)]
		static public extern IntPtr CreateFile(
	  string lpFileName,
	  uint dwDesiredAccess,
	  uint dwShareMode,
	  IntPtr SecurityAttributes,
	  uint dwCreationDisposition,
	  uint dwFlagsAndAttributes,
	  IntPtr hTemplateFile);

		[DllImport("kernel32.dll")]
		static extern FileType GetFileType(IntPtr hFile);

		/// <summary>
		/// Polls every 10 ms; while bytes remain, it parses again without sleeping. It calls the
		/// DataReceived handler directly, since OpenThread attaches no event handler.
		/// </summary>
		private void RXThread()
		{
			while (!_rx_thread_exit)
			{
				if (_port != null && _port.IsOpen)
				{
					try
					{
						if (_port.BytesToRead > 0)
						{
							_port_DataReceived(null, null);
							continue;
						}
						else
							Thread.Sleep(10);
					}
					catch (Exception)
					{
						Thread.Sleep(10);
					}
				}
				else
					Thread.Sleep(10);
			}
		}

		/// <summary>
		/// Runs on its own thread after the search finds a port. The receive thread starts before
		/// the port exists and only sleeps until the port is open. An open failure is reported
		/// through OnChemistError with source "Open".
		/// </summary>
		private void OpenThread()
		{
			if (_port != null)
				Close();

			try
			{
				StartRxThread();
				_port = new SerialPort(_COM, _baud_rate);
				_port.ReadBufferSize = LEN_BUFFER_DATI_PLANT;
				_port.Open();
				_com_found = true;
			}
			catch (Exception e)
			{
				_port = null;
				_is_connected = false;
				if (OnChemistError != null)
					OnChemistError(e.Message, "Open");
				return;
			}

			_send_timer = new System.Timers.Timer(10);
			_send_timer.Elapsed += new System.Timers.ElapsedEventHandler(_send_timer_Elapsed);
			_send_data = null;
			_send_state = 0;
			_return_data = null;
			// No caller is waiting yet, so the completion flag starts as set.
			_command_ok = true;
			_send_timer.Start();
		}

		public string CurrentComPort { get { return _current_port_name; } }

		public bool PortFound { get { return _com_found; } }

		private void StartSendProc()
		{
			_send_timer = new System.Timers.Timer(10);
			_send_timer.Elapsed += new System.Timers.ElapsedEventHandler(_send_timer_Elapsed);
			_send_data = null;
			_send_state = 0;
			_return_data = null;
			_command_ok = true;
			_is_connected = false;
			_send_timer.Start();
		}

		/// <summary>
		/// With no ports listed it returns before creating the timer, so nothing further happens.
		/// </summary>
		private void StartSearch()
		{
			_current_port_name = _COM;
			_current_port = 0;
			_port_names = SerialPortUtils.GetPortNames();
			if (_port_names.Length > 0)
			{
				for (int i = 0; i < _port_names.Length; i++)
				{
					if (_port_names[i] == _COM)
					{
						_current_port = i;
						break;
					}
				}
			}
			else
				return;

			_sm_search = 0;
			_search_timer = new System.Timers.Timer(250);
			_search_timer.Elapsed += new System.Timers.ElapsedEventHandler(_search_timer_Elapsed);
			_search_timer.Start();
		}

		/// <summary>
		/// The timer is disabled on entry so a slow Open cannot overlap the next tick, and it is
		/// re-enabled at the end unless StopSearch has cleared it.
		/// </summary>
		private void _search_timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			_search_timer.Enabled = false;
			switch (_sm_search)
			{
				case 0:
					_com_found = false;
					if (_current_port < _port_names.Length)
					{
						try
						{
							_current_port_name = _port_names[_current_port];
							// Drops a trailing non-digit from the name, for example "COM12a"
							// becomes "COM12".
							_current_port_name = Char.IsNumber(_current_port_name[_current_port_name.Length - 1]) ? _current_port_name : _current_port_name.Remove(_current_port_name.Length - 1);
							_port = new SerialPort(_current_port_name, _baud_rate);
							_port.DataReceived += new SerialDataReceivedEventHandler(_port_DataReceived);
							_port.ReadTimeout = 25000;
							_port.Open();
							_sm_search++;
							_ping_retry_count = 0;
						}
						catch (Exception)
						{
							// Any open failure skips to the next port.
							_sm_search = 10;
						}
					}
					break;
				case 1:
					// invio comando di ping
					_expected_response_len = 6;
					_ping_ok = false;
					_received_data = null;
					_port.WriteTimeout = 1000;
					SendData(Ping());
					_sm_search++;
					break;
				case 2:
					//attende la risposta al ping
					// Mono's SerialPort raises no DataReceived, so pending bytes are parsed here too.
					if (_port != null && _port.BytesToRead > 0)
						_port_DataReceived(null, null);
					// Step 2 also runs the parser on any bytes already waiting, so the reply is
					// seen on this tick.
					if (_ping_ok)
						_sm_search++;
					else
					{
						// Each attempt takes two 250 ms ticks, so four failed pings give up on a
						// port after about two seconds.
						_ping_retry_count++;

						if (_ping_retry_count >= 4)
						{
							_sm_search = 10;
							if (_port != null)
							{
								if (_port.IsOpen)
								{
									_port.Close();
									_port.DataReceived -= new SerialDataReceivedEventHandler(_port_DataReceived);
								}
								_port = null;
							}
						}
						else
						{
							_sm_search = 1;
						}
					}
					break;
				case 3:
					if (_port != null)
					{
						if (_port.IsOpen)
						{
							_port.Close();
							_port.DataReceived -= new SerialDataReceivedEventHandler(_port_DataReceived);
						}
						_port = null;
					}
					// The probe port is closed here and reopened by OpenThread with the same name.
					_COM = _current_port_name;
					Galrelia.Properties.Settings.Default.ComPort = _COM;
					Galrelia.Properties.Settings.Default.Save();

					StopSearch();
					_is_connected = true;
					Thread thread = new Thread(OpenThread);
					thread.Priority = ThreadPriority.Normal;
					thread.Start();
					// Returning skips the timer re-enable below; StopSearch has already cleared
					// the timer.
					return;
				case 10:
					// The search wraps back to the first port and keeps cycling until a port
					// answers or Close stops it.
					_current_port++;
					if (_current_port >= _port_names.Length)
					{
						_current_port = 0;
					}
					_sm_search = 0;
					break;
				default:

					break;
			}
			if (_search_timer != null)
				_search_timer.Enabled = true;
		}

		private void StopSearch()
		{
			if (_search_timer != null)
			{
				_search_timer.Stop();
				_search_timer.Elapsed -= new System.Timers.ElapsedEventHandler(_search_timer_Elapsed);
				_search_timer = null;
			}
		}

		private void _send_thread_proc()
		{
		}

		/// <summary>
		/// Timer per l'invio dei comandi
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void _send_timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// Disabled while working so a callback cannot start before the previous one finishes;
			// re-enabled at the end.
			_send_timer.Enabled = false;
			try
			{
				if (_send_data != null)
				{
					switch (_send_state)
					{
						case 0:
							ack_state = false;
							_received_data = null;
							if (_send_data != null)
							{
								SendData(_send_data);
								// Commands whose first byte is 0x04 go to step 3, which extends
								// the wait instead of resending.
								if (_send_data[0] == 0x04)
									_send_state = 3;
								else
									_send_state = 1;
								_send_time = DateTime.Now;
							}
							else
								_send_state = 1;
							break;

						case 1:

							//attende la risposta al comando
							if (ack_state)
							{
								_send_state = 0;
								_send_data = null;
								break;
							}

							TimeSpan ts = DateTime.Now - _send_time;

							// After 500 ms the command is resent. The tenth timeout drops it, sets
							// _command_ok to release the waiting caller with no data, and raises
							// "LostConnection".
							if (ts.TotalMilliseconds > 500)
							{
								_retry_command++;
								_send_state = 0;
								if (_retry_command >= 10)
								{
									_send_data = null;
									_return_data = null;
									_command_ok = true;
									_is_connected = false;
									if (OnChemistError != null)
										OnChemistError("Timeout comunicazione", "LostConnection");
								}
							}
							break;
						case 3:
							//attende la risposta al comando
							if (ack_state)
							{
								_send_state = 0;
								_send_data = null;
								break;
							}
							TimeSpan ts1 = DateTime.Now - _send_time;

							// Each 1000 ms round counts as a retry; after ten rounds (about 10 s)
							// the command is dropped.
							if (ts1.TotalMilliseconds > 1000)
							{
								_retry_command++;
								_send_time = DateTime.Now;
								if (_retry_command >= 10)
								{
									_send_data = null;
									_return_data = null;
									_command_ok = true;
									_is_connected = false;
								}
							}
							break;
					}
				}
				else
				{
					// SendData refreshes _last_ping_time on every write, so any traffic postpones
					// the next ping.
					if (((TimeSpan)(DateTime.Now - _last_ping_time)).TotalSeconds >= 2 && !_disable_ping)
					{
						_command_ok = true;
						_retry_command = 0;
						_send_state = 0;
						_expected_response_len = 6;
						_last_ping_time = DateTime.Now;
						_send_data = Ping();
					}
				}
			}
			catch (Exception error)
			{
			}
			_send_timer.Enabled = true;
		}

		/// <summary>
		/// Returns true when it consumed a frame, so the caller loops on any leftover bytes.
		/// Returns false when more bytes are needed or the buffer was dropped.
		/// </summary>
		private bool ParseReceivedData()
		{
			if (_received_data == null)
				return false;

			// A 6-byte 0B 0B 00 00 packet is the device reset notice; it also ends a plant
			// download with the data buffer set to null, and is not parsed as plant data.
			if (_received_data.Length == 6 && _received_data[0] == 0x0B && _received_data[1] == 0x0B && _received_data[2] == 0x00 && _received_data[3] == 0x00)
			{
				//Pacchetto arduino resettato
				if (CRC.CheckCRC(_received_data))
				{
					_is_connected = true;
					ack_state = true;
				}
				_buffer_dati_plant = null;
				_end_receive_plant = true;
				_received_data = null;
				return false;
			}

			if (_received_data.Length < _expected_response_len)
				return false;

			byte[] remaining = null;
			// Language frames vary in length: the name runs from index 5 to the first zero byte,
			// followed by the CRC. Example: a zero at index 9 gives a 12-byte frame.
			if (_received_data[0] == 0x08)
			{
				bool found = false;
				for (int n = 5; n < _received_data.Length; n++)
				{
					if (_received_data[n] == 0)
					{
						_expected_response_len = n + 1 + 2;
						found = true;
						break;
					}
				}
				if (_received_data.Length < _expected_response_len)
					return false;
				if (!found)
					return false;
			}
			// Keeps exactly one frame and moves the surplus aside. Example: 20 bytes with 6
			// expected leave a 6-byte frame and 14 remaining.
			if ((_received_data.Length > _expected_response_len) && (_received_data.Length > _expected_response_len))
			{
				remaining = new byte[_received_data.Length - _expected_response_len];
				Buffer.BlockCopy(_received_data, _expected_response_len, remaining, 0, remaining.Length);
				byte[] new_buf = new byte[_expected_response_len];
				Buffer.BlockCopy(_received_data, 0, new_buf, 0, new_buf.Length);
				_received_data = new_buf;
			}
			if (_received_data == null)
				return false;
			ack_state = CRC.CheckCRC(_received_data);
			if (ack_state)
			{
				_count_ack_failed = 0;
				_is_connected = true;
			}
			else
			{
				// A bad frame discards the whole buffer, including any bytes after it.
				_count_ack_failed++;
				remaining = null;
				if (_count_ack_failed > 10)
				{
					_is_connected = false;
				}
				_received_data = null;
			}
			if (ack_state)
			{
				//ricevuto ack
				_send_state = 0;
				_send_data = null;
				switch (_received_data[0])
				{
					case 0x0A:	//CRC error
						_return_data = null;
						_command_ok = true;
						break;
					case 0x05:
						_ping_ok = true;
						break;
					case 0x02:
						// Byte 5 is the data length and data starts at 6, matching ReadPage's 8 +
						// len (6 header bytes, data, 2 CRC bytes).
						_return_data = new byte[_received_data[5]];
						Buffer.BlockCopy(_received_data, 6, _return_data, 0, _return_data.Length);
						_command_ok = true;
						break;
					case 0x01:
						_command_ok = true;
						_write_ok = true;
						break;
					case 0x06:
						_command_ok = true;
						_write_ok = true;
						break;
					case 0x04:
						_command_ok = true;
						_write_ok = true;
						break;
					case 0x07:
						// Seven bytes from index 4; with 4 header and 2 CRC bytes this is
						// ReadTime's 13.
						_return_data = new byte[7];
						Buffer.BlockCopy(_received_data, 4, _return_data, 0, _return_data.Length);
						_command_ok = true;
						_write_ok = true;
						break;
					case 0x08: //lettura lingue
						LinguaDispositivo lingua = new LinguaDispositivo();
						lingua.CodiceLingua = _received_data[4];
						// Copies from index 5 through the terminating zero. For the 12-byte
						// example this is 5 bytes, indices 5–9. The next language frame is
						// expected to be at least 8 bytes.
						byte[] buffer_tmp = new byte[_received_data.Length - 4 - 1 - 2];
						Buffer.BlockCopy(_received_data, 5, buffer_tmp, 0, buffer_tmp.Length);
						lingua.Lingua = ChemistStruct.GetString(buffer_tmp);
						_lingue_dispositivo.Add(lingua);
						_expected_response_len = 8;
						break;
					case 0x09: //lettura combustibili
						// Byte 2 is the packet index and byte 3 the packet count; the last packet
						// is the one whose index + 1 equals the count.
						int current_offset = _received_data[2] * 64;
						Buffer.BlockCopy(_received_data, 4, _buffer_comb_tmp, current_offset, 64);
						_end_receive_comb = ((_received_data[2] + 1) == _received_data[3]);
						break;
					case 0x0B: //dati impianto
						// The payload is the frame length minus 6 (4 header bytes and 2 CRC
						// bytes). The next frame length comes from the table: in the plain layout,
						// after packet 5 the next frame is 44 + 6 = 50 bytes.
						Buffer.BlockCopy(_received_data, 4, _buffer_dati_plant, _offset_dati_plant, _expected_response_len - 6);
						_offset_dati_plant += _expected_packet_len[_received_data[2]];
						_end_receive_plant = (_received_data[2] + 1 >= _received_data[3]);
						if (!_end_receive_plant)
							_expected_response_len = _expected_packet_len[_received_data[2] + 1] + 6;
						break;

					case 0x10:
					case 0x11:
					case 0x12:
					case 0x13:
						// 32 bytes from index 4, matching ReadSensor's 38-byte frame.
						_return_data = new byte[32];
						Buffer.BlockCopy(_received_data, 4, _return_data, 0, 32);
						_command_ok = true;
						break;
				}
			}

			// Leftover bytes become the buffer for the next pass, or null if none.
			_received_data = remaining;
			return true;
		}

		/// <summary>
		/// Chiude tutti i thread e chiude la porta seriale
		/// </summary>
		public void Close()
		{
			StopSearch();
			_com_found = false;

			CloseRxThread();

			try
			{
				// The send timer is null while the search is still probing a port.
				if (_send_timer != null)
				{
					_send_timer.Stop();
					_send_timer.Elapsed -= new System.Timers.ElapsedEventHandler(_send_timer_Elapsed);
				}
				if (_port != null && _port.IsOpen)
				{
					_port.Close();
					_port.DataReceived -= new SerialDataReceivedEventHandler(_port_DataReceived);
					_port.Dispose();
					_port = null;
					_send_state = 0;
					_send_data = null;
					_is_connected = false;
				}
			}
			catch (Exception)
			{
			}
			// Cleared again here in case the port was already closed or an exception skipped the
			// block above.
			_is_connected = false;
		}

		/// <summary>
		/// Restutuisce true se la comunicazione con lo strumento è attiva
		/// </summary>
		public bool IsConnected { get { return _is_connected; } }

		~Communication()
		{
			Close();
		}


		/// <summary>
		/// Parsing dei dati ricevuti dalla seriale
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void _port_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			try
			{
				if (_port != null && _port.IsOpen)
				{
					int num_bytes = _port.BytesToRead;
					byte[] data_read = new byte[num_bytes];
					_port.Read(data_read, 0, num_bytes);
					if (_received_data == null)
						_received_data = data_read;
					else
					{
						byte[] buffer_tmp = new byte[_received_data.Length + data_read.Length];
						Buffer.BlockCopy(_received_data, 0, buffer_tmp, 0, _received_data.Length);
						Buffer.BlockCopy(data_read, 0, buffer_tmp, _received_data.Length, data_read.Length);
						_received_data = buffer_tmp;
					}
					lock (_received_data)
					{
						while (ParseReceivedData())
						{
						}
					}
				}
			}
			catch (Exception error)
			{
			}
		}

		/// <summary>
		/// The device answers with a 6-byte 0x05 frame, which sets _ping_ok.
		/// </summary>
		private byte[] Ping()
		{
			return new byte[] { 0x05, 5, 5, 5 };
		}

		/// <summary>
		/// The CRC is computed with CRC_PASSWORD_2 appended, but only the frame and CRC are
		/// written. A CRC of 0x1234 is sent as 0x12, 0x34. Write errors are swallowed.
		/// </summary>
		private void SendData(byte[] buf)
		{
			try
			{
				if (_port != null && _port.IsOpen)
				{
					byte[] buf_crc = new byte[buf.Length + 2];
					Buffer.BlockCopy(buf, 0, buf_crc, 0, buf.Length);
					ushort crc = CRC.CalcCRC(buf, CRC.CRC_PASSWORD_2);
					buf_crc[buf_crc.Length - 2] = (byte)((crc & 0xff00) / 256);
					buf_crc[buf_crc.Length - 1] = (byte)(crc & 0xff);
					try
					{
						_port.Write(buf_crc, 0, buf_crc.Length);
						_last_ping_time = DateTime.Now;
					}
					catch (IOException error)
					{
					}
				}
			}
			catch (Exception error)
			{
			}
		}

		/// <summary>
		/// Lettura page
		/// </summary>
		/// <param name="address"></param>
		/// <param name="len"></param>
		/// <returns></returns>
		public byte[] ReadPage(int address, byte len)
		{
			_retry_command = 0;
			_send_state = 2;
			_expected_response_len = 8 + len;
			// Refreshing the ping time keeps an idle ping from being queued in place of this
			// command.
			_last_ping_time = DateTime.Now;
			_send_data = new byte[6];
			_send_data[0] = 0x02;
			_send_data[1] = (byte)((address & 0xff000000) / (256 * 256 * 256));
			_send_data[2] = (byte)((address & 0xff0000) / (256 * 256));
			_send_data[3] = (byte)((address & 0xff00) / 256);
			_send_data[4] = (byte)(address & 0xff);
			_send_data[5] = (byte)len;
			_command_ok = false;
			_return_data = null;
			_send_state = 0;
			DateTime t_max = DateTime.Now + new TimeSpan(0, 0, 2);
			while (!_command_ok)
			{
				if (t_max < DateTime.Now)
				{
					_command_ok = true;
					return null;
				}
				System.Windows.Forms.Application.DoEvents();
			}
			return _return_data;
		}

		/// <summary>
		/// Scrittura byte
		/// </summary>
		/// <param name="address"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public bool WriteByte(int address, byte value)
		{
			byte[] buf = new byte[1] { value };
			return WritePage(address, buf);
		}

		/// <summary>
		/// Scrittura di un ushort a partire da un indirizzo specificato
		/// </summary>
		/// <param name="address"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public bool WriteUShort(int address, ushort value)
		{
			// BinaryWriter is little-endian, so 0x1234 is written as 34 12, low byte at the
			// address.
			byte[] buf = new byte[2];
			BinaryWriter bw = new BinaryWriter(new System.IO.MemoryStream(buf));
			bw.Write(value);
			bw.Close();
			return WritePage(address, buf);
		}

		/// <summary>
		/// Reset eeprom
		/// </summary>
		public void ResetEEprom()
        {
			_retry_command = 0;
			_send_state = 2;
			_expected_response_len = 8;
			_last_ping_time = DateTime.Now;
			_send_data = new byte[7];
			_send_data[0] = 0x01;
			_send_data[1] = 0x00;
			_send_data[2] = 0x00;
			_send_data[3] = 0x00;
			_send_data[4] = 0x00;
			_send_data[5] = 0x01;
			_send_data[6] = 0xFF;
			_command_ok = false;
			_write_ok = false;
			_return_data = null;
            _send_state = 0;
        }

		/// <summary>
		/// Scrittura di una pagina
		/// </summary>
		/// <param name="address"></param>
		/// <param name="buf"></param>
		/// <returns></returns>
		public bool WritePage(int address, byte[] buf)
		{
			try
			{
				_retry_command = 0;
				_send_state = 2;
				_expected_response_len = 8;
				_last_ping_time = DateTime.Now;
				_send_data = new byte[6 + buf.Length];
				_send_data[0] = 0x01;
				_send_data[1] = (byte)((address & 0xff000000) / (256 * 256 * 256));
				_send_data[2] = (byte)((address & 0xff0000) / (256 * 256));
				_send_data[3] = (byte)((address & 0xff00) / 256);
				_send_data[4] = (byte)(address & 0xff);
				_send_data[5] = (byte)buf.Length;
				Buffer.BlockCopy(buf, 0, _send_data, 6, buf.Length);
				_command_ok = false;
				_write_ok = false;
				_return_data = null;
				_send_state = 0;
				while (!_command_ok)
				{
					System.Windows.Forms.Application.DoEvents();
				}
			}
			catch (Exception e)
			{
				Logger.AddLog(true, "Comunication WritePage Error", e.Data.ToString());
			}
			return _write_ok;
		}

		/// <summary>
		/// Waits with no time limit; returns the 7 bytes of the 0x07 reply, or null if retries ran
		/// out.
		/// </summary>
		public byte[] ReadTime()
		{
			_retry_command = 0;
			_send_state = 2;
			_expected_response_len = 13;
			_last_ping_time = DateTime.Now;
			_send_data = new byte[4];
			_send_data[0] = 0x07;
			_send_data[1] = 0x07;
			_send_data[2] = 0x07;
			_send_data[3] = 0x07;
			_command_ok = false;
			_return_data = null;
			_send_state = 0;
			while (!_command_ok)
			{
				System.Windows.Forms.Application.DoEvents();
			}
			return _return_data;
		}

		/// <summary>
		/// The 0x04 command is handled by the send timer's step 3. The next idle ping is pushed 5 s
		/// further out.
		/// </summary>
		public bool ResetToDefault()
		{
			try
			{
				_retry_command = 0;
				_send_state = 2;
				_expected_response_len = 6;
				_last_ping_time = DateTime.Now + new TimeSpan(0, 0, 5);
				_send_data = new byte[4];
				_send_data[0] = 0x04;
				_send_data[1] = 0x04;
				_send_data[2] = 0x04;
				_send_data[3] = 0x04;
				_command_ok = false;
				_write_ok = false;
				_return_data = null;
				_send_state = 0;
				while (!_command_ok)
				{
					System.Windows.Forms.Application.DoEvents();
				}
			}
			catch (Exception e)
			{
				Logger.AddLog(true, "Comunication WriteTime Error", e.Data.ToString());
			}
			return _write_ok;
		}
		/// <summary>
		/// Fields are sent as plain binary, not BCD: second, minute, hour, day of week (Sunday is
		/// 0), day, month, then year minus 2000.
		/// </summary>
		public bool WriteTime(DateTime date)
		{
			try
			{
				_retry_command = 0;
				_send_state = 2;
				_expected_response_len = 6;
				_last_ping_time = DateTime.Now;
				_send_data = new byte[11];
				_send_data[0] = 0x06;
				_send_data[1] = 0x06;
				_send_data[2] = 0x06;
				_send_data[3] = 0x06;
				_send_data[4] = (byte)(date.Second);
				_send_data[5] = (byte)(date.Minute);
				_send_data[6] = (byte)(date.Hour);
				_send_data[7] = (byte)(int)(date.DayOfWeek);
				_send_data[8] = (byte)(date.Day);
				_send_data[9] = (byte)(date.Month);
				_send_data[10] = (byte)(date.Year-2000);
				
				_command_ok = false;
				_write_ok = false;
				_return_data = null;
				_send_state = 0;
				while (!_command_ok)
				{
					System.Windows.Forms.Application.DoEvents();
				}
			}
			catch (Exception e)
			{
				Logger.AddLog(true, "Comunication WriteTime Error", e.Data.ToString());
			}
			return _write_ok;
		}

		private byte convtoBCD(byte valore)
		{
			byte v1 = (byte)(valore / 10);
			byte v2 = (byte)(valore % 10);
			return (byte)((v1 << 4) | v2);
		}

		/// <summary>
		/// The code fills all four bytes; the parser fills the return buffer only for codes
		/// 0x10–0x13. It gives up after 5 s.
		/// </summary>
		public byte[] ReadSensor(byte code)
		{
			_retry_command = 0;
			_send_state = 2;
			_expected_response_len = 38;
			_last_ping_time = DateTime.Now;
			_send_data = new byte[4];
			_send_data[0] = code;
			_send_data[1] = code;
			_send_data[2] = code;
			_send_data[3] = code;
			_command_ok = false;
			_return_data = null;
			_send_state = 0;

			DateTime t_max = DateTime.Now + new TimeSpan(0, 0, 5);
			while (!_command_ok)
			{
				if (t_max < DateTime.Now)
				{
					_command_ok = true;
					return null;
				}
				System.Windows.Forms.Application.DoEvents();
			}
			return _return_data;
		}

		/// <summary>
		/// Each language frame is added to the caller's list. The method waits a fixed 1 s and then
		/// returns true, however many frames arrived.
		/// </summary>
		public bool ReadLingueDispositivo(List<LinguaDispositivo> lingue_dispositivo)
		{
			_lingue_dispositivo = lingue_dispositivo;
			this._disable_ping = true;
			_retry_command = 0;
			_send_state = 2;
			_expected_response_len = 8;
			_last_ping_time = DateTime.Now;
			_send_data = new byte[4];
			_send_data[0] = 0x08;
			_send_data[1] = 0x08;
			_send_data[2] = 0x08;
			_send_data[3] = 0x08;
			_command_ok = false;
			_return_data = null;
			_send_state = 0;
			_end_receive_comb = false;
			DateTime t_max = DateTime.Now + new TimeSpan(0, 0, 1);
			while (true)
			{
				if (t_max < DateTime.Now)
				{
					_disable_ping = false;
					_command_ok = true;
					return true;
				}
				System.Windows.Forms.Application.DoEvents();
			}
		}

		/// <summary>
		/// Byte 3 selects the language and each packet is 70 bytes. It succeeds when the last
		/// packet arrives within 15 s. The returned array is the shared buffer, reused by the next
		/// call.
		/// </summary>
		public bool ReadCombustibiliLingua(byte codice_lingua, out byte[] buffer_combustibili)
		{
			this._disable_ping = true;
			_retry_command = 0;
			_send_state = 2;
			_expected_response_len = 64 * 1 + 6;
			_last_ping_time = DateTime.Now;
			_send_data = new byte[4];
			_send_data[0] = 0x09;
			_send_data[1] = 0x09;
			_send_data[2] = 0x09;
			_send_data[3] = codice_lingua;
			_command_ok = false;
			_return_data = null;
			_send_state = 0;
			_end_receive_comb = false;
			DateTime t_max = DateTime.Now + new TimeSpan(0, 0, 15);
			while (true)
			{
				if (_end_receive_comb)
					break;
				if (t_max < DateTime.Now)
				{
					_disable_ping = false;
					_command_ok = true;
					buffer_combustibili = null;
					_last_ping_time = DateTime.Now;
					return false;
				}
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(50);
			}
			_last_ping_time = DateTime.Now;
			buffer_combustibili = _buffer_comb_tmp;
			_disable_ping = false;
			return true;
		}

		/// <summary>
		/// The record number is sent big-endian in bytes 2–3. Downloading ends on the last packet
		/// or a reset notice, with a 4 s limit.
		/// </summary>
		public bool ReadPlantAnalysis(short num, out byte[] buffer_impianto)
		{
			_expected_packet_len = Config.PITOT ? _expected_calculation_pitot : _expected_calculation;
			this._disable_ping = true;
			//offset copia buffer dati impianto
			_offset_dati_plant = 0;

			_retry_command = 0;
			_send_state = 2;
			_expected_response_len = _expected_packet_len[0] + 6;
			_last_ping_time = DateTime.Now;
			_send_data = new byte[4];
			_buffer_dati_plant = new byte[LEN_BUFFER_DATI_PLANT];
			_send_data[0] = 0x0B;
			_send_data[1] = 0x0B;
			_send_data[2] = (byte)((num & 0xFF00) / 256);
			_send_data[3] = (byte)(num & 0xFF);

			_command_ok = false;
			_return_data = null;
			_send_state = 0;
			_end_receive_plant = false;
			DateTime t_max = DateTime.Now + new TimeSpan(0, 0, 4);
			while (true)
			{
				if (_end_receive_plant)
					break;
				if (t_max < DateTime.Now)
				{
					_disable_ping = false;
					_command_ok = true;
					buffer_impianto = null;
					_last_ping_time = DateTime.Now;
					return false;
				}
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(50);
			}

			if (Config.PITOT)
				buffer_impianto = _buffer_dati_plant;
			else
			{
				// Repacks the plain layout into pitot-sized slots, so the caller sees one layout.
				// Example: packet 7 is read from offset 428 and written at offset 432.
				buffer_impianto = new byte[LEN_BUFFER_DATI_PLANT];
				int index_src = 0;
				int index_dst = 0;
				for (int n = 0; n < _expected_packet_len.Length; n++)
				{
					Buffer.BlockCopy(_buffer_dati_plant, index_src, buffer_impianto, index_dst, _expected_packet_len[n]);
					index_src += _expected_calculation[n];
					index_dst += _expected_calculation_pitot[n];
				}
			}
			_last_ping_time = DateTime.Now;
			_disable_ping = false;
			return true;
		}

		/// <summary>
		/// A language code and name read from the device; ToString returns the name.
		/// </summary>
		public class LinguaDispositivo
		{
			public byte CodiceLingua { get; set; }
			public string Lingua { get; set; }
			public override string ToString()
			{
				return Lingua;
			}
		}
	}
}
