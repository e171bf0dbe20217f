using System;
using System.Collections.Generic;
using System.Management;

namespace Galrelia
{
	class SerialPortUtils
	{
		/// <summary>
		/// Reads COM names from Plug and Play devices so that ports the registry list may leave out
		/// are included.
		/// </summary>
		public static string[] GetPortNames()
		{
			List<string> names = new List<string>();

			try
			{
				ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity");
				
				foreach (ManagementObject queryObj in searcher.Get())
				{
					// Devices without a class are not ports.
					if (queryObj["ClassGUID"] == null)
						continue;
					// The ClassGUID read is repeated on the next line.
					queryObj["ClassGUID"].ToString();
					// {4D36E978-E325-11CE-BFC1-08002BE10318} Ports
					if (queryObj["ClassGUID"].ToString().ToUpper() == "{4D36E978-E325-11CE-BFC1-08002BE10318}")
					{
						string str_com = (string)queryObj["Name"];
						int pos =str_com.IndexOf("COM");
						if (pos >= 0)
						{
							int end = str_com.IndexOf(")", pos);
							// Takes the text from "COM" up to the closing parenthesis, so a name
							// ending "(COM3)" yields "COM3".
							if (end > 0)
								names.Add(str_com.Substring(pos, end - pos));
						}
					}
				}

				return names.ToArray();
			}
			catch (System.Exception )
			{
			}

			// Any failure in the WMI query, including a port without Name, falls
			// back to the framework's port list and drops names already found.
			return System.IO.Ports.SerialPort.GetPortNames();
		}
	}
}
