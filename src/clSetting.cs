using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace ReleConfigurator
{
	/// <summary>
	/// Настройки
	/// </summary>
	public class clSetting
	{
        public String ComPortName;

        public int mbAddrRele;
        public bool Connect;

        public int BaudRate;

        /// <summary>
        /// Starts disconnected, on COM1, talking to device address 1.
        /// </summary>
        public clSetting()
        {
            Connect = false;
            mbAddrRele = 1;
            ComPortName = "COM1";
            BaudRate = 3;
        }

        /// <summary>
        /// Reads the port, baud rate code and address from the INI file; a missing or empty key
        /// keeps the value it has.
        /// </summary>
        public void Load(string path)
        {
            clINI ini = new clINI(path);
            string port = ini.GetPrivateString("Setting", "ComPortName");
            int value;

            if (port != "")
                ComPortName = port;
            if (int.TryParse(ini.GetPrivateString("Setting", "BaudRate"), out value))
                BaudRate = value;
            if (int.TryParse(ini.GetPrivateString("Setting", "mbAddrRele"), out value))
                mbAddrRele = value;
        }

        public void Save(string path)
        {
            clINI ini = new clINI(path);

            ini.WritePrivateString("Setting", "ComPortName", ComPortName);
            ini.WritePrivateString("Setting", "BaudRate", BaudRate.ToString());
            ini.WritePrivateString("Setting", "mbAddrRele", mbAddrRele.ToString());
        }
    }
}
