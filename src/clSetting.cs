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
    }
}
