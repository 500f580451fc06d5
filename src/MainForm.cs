/*
 * Runs the relay configuration window. The constructor loads the ini settings into the port, baud
 * and address controls and wires clOpros's events. Connect_Click copies the controls back, saves
 * them, sets up the SerialPort and starts polling. Command buttons and output checkboxes only
 * raise request flags on opros.rele, and the polling thread acts on them. Polling events run on
 * that thread, so their handlers change loop state there and hand display work to the UI thread
 * through BeginInvoke.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;

namespace ReleConfigurator
{
	/// <summary>
	/// The main window: the connection, the relay's settings, its live values and its commands.
	/// </summary>
	public class MainForm : Form
	{
		// clSetting.BaudRate and the relay's register 4 are indexes into this list.
		static readonly int[] BaudRates = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

		string iniPath = Path.Combine(Application.StartupPath, "ReleConfigurator.ini");
		clSetting setting = new clSetting();
		SerialPort port = new SerialPort();
		clOpros opros;
		/// <summary>
		/// Set by the Search button on the UI thread and taken by OnComplete on the polling thread,
		/// so a search starts only at a point OnComplete allows.
		/// </summary>
		bool searchStart;

		ComboBox cbPort = new ComboBox();
		ComboBox cbBaud = new ComboBox();
		NumericUpDown nudAddr = new NumericUpDown();
		Button btnConnect = new Button();
		Button btnSearch = new Button();
		FlowLayoutPanel cmdPanel = new FlowLayoutPanel();
		CheckBox chkOut1 = new CheckBox();
		CheckBox chkOut2 = new CheckBox();
		PropertyGrid pgSetting = new PropertyGrid();
		Label lblLive = new Label();
		Label lblStatus = new Label();

		public MainForm()
		{
			port.ReadTimeout = 500;
			port.WriteTimeout = 500;
			opros = new clOpros(port, new clLog(Path.Combine(Application.StartupPath, "ReleConfigurator.log")));
			opros.Complete += OnComplete;
			opros.CompleteSearch += OnCompleteSearch;
			// Raised by Start, or on the polling thread when the port will not open again; polling has then stopped.
			opros.ErrorConnect += delegate { BeginInvoke((MethodInvoker)delegate
			{
				lblStatus.Text = "Cannot open port " + port.PortName;
				// While the window still counts itself connected, Connect_Click takes its Stop
				// branch and then resets the button text, the search button and the command panel.
				if (setting.Connect)
					Connect_Click(this, EventArgs.Empty);
			}); };
			setting.Load(iniPath);

			Text = "ReleConfigurator";
			ClientSize = new System.Drawing.Size(720, 520);
			FlowLayoutPanel connPanel = new FlowLayoutPanel();
			connPanel.Dock = cmdPanel.Dock = DockStyle.Top;
			connPanel.AutoSize = cmdPanel.AutoSize = true;
			cbPort.Items.AddRange(SerialPort.GetPortNames());
			cbPort.Text = setting.ComPortName;
			cbPort.Width = 160;
			cbBaud.DropDownStyle = ComboBoxStyle.DropDownList;
			foreach (int rate in BaudRates)
				cbBaud.Items.Add(rate);
			cbBaud.SelectedIndex = setting.BaudRate;
			nudAddr.Minimum = 1;
			nudAddr.Maximum = 255;
			nudAddr.Value = setting.mbAddrRele;
			nudAddr.Width = 60;
			btnConnect.Text = "Connect";
			btnConnect.Click += Connect_Click;
			btnSearch.Text = "Search address";
			btnSearch.AutoSize = true;
			btnSearch.Enabled = false;
			btnSearch.Click += delegate { searchStart = true; };
			connPanel.Controls.AddRange(new Control[] { cbPort, cbBaud, nudAddr, btnConnect, btnSearch });

			chkOut1.Text = "Output 1";
			// Checked has already flipped when Click fires, so StateOut1 takes the new state, and
			// SetOut1 asks the polling loop to send it.
			chkOut1.Click += delegate { opros.rele.StateOut1 = (byte)(chkOut1.Checked ? 1 : 0); opros.rele.SetOut1 = true; };
			chkOut2.Text = "Output 2";
			chkOut2.Click += delegate { opros.rele.StateOut2 = (byte)(chkOut2.Checked ? 1 : 0); opros.rele.SetOut2 = true; };
			cmdPanel.Controls.AddRange(new Control[] { chkOut1, chkOut2 });
			AddCommand("Write settings", delegate { opros.rele.WriteSetting = true; });
			AddCommand("Reset protection 1", delegate { opros.rele.ResetProtectOut1 = true; });
			AddCommand("Reset protection 2", delegate { opros.rele.ResetProtectOut2 = true; });
			AddCommand("Zero calibration", delegate { opros.rele.CalibrZero = true; });
			cmdPanel.Enabled = false;

			pgSetting.Dock = DockStyle.Fill;
			pgSetting.ToolbarVisible = false;
			lblLive.Dock = lblStatus.Dock = DockStyle.Bottom;
			lblLive.AutoSize = lblStatus.AutoSize = true;
			Controls.AddRange(new Control[] { pgSetting, cmdPanel, connPanel, lblLive, lblStatus });
			FormClosing += delegate { opros.Stop(); };
		}

		void AddCommand(string text, EventHandler click)
		{
			Button button = new Button();
			button.Text = text;
			button.AutoSize = true;
			button.Click += click;
			cmdPanel.Controls.Add(button);
		}

		void SaveSetting()
		{
			setting.ComPortName = cbPort.Text;
			// Stored as the list index, not the rate: 19200 is saved as 4.
			setting.BaudRate = cbBaud.SelectedIndex;
			setting.mbAddrRele = (int)nudAddr.Value;
			setting.Save(iniPath);
		}

		void Connect_Click(object sender, EventArgs e)
		{
			if (setting.Connect)
				opros.Stop();
			else
			{
				SaveSetting();
				port.PortName = setting.ComPortName;
				port.BaudRate = BaudRates[setting.BaudRate];
				opros.rele.Address = (byte)setting.mbAddrRele;
				// Restarting from ReadSetting1 with Status 0 and an empty grid makes the first
				// passes read the settings, and ShowState attaches the grid again once Status
				// reaches 1.
				opros.rele.op = OperationRele.ReadSetting1;
				opros.rele.Status = 0;
				pgSetting.SelectedObject = null;
				lblStatus.Text = "";
				opros.Start();
			}
			// Follows opros._process rather than the branch taken, so a Start that fails to open
			// the port leaves the window disconnected.
			setting.Connect = opros._process;
			btnConnect.Text = setting.Connect ? "Disconnect" : "Connect";
			btnSearch.Enabled = setting.Connect;
			cmdPanel.Enabled = false;
		}

		// Raised on the polling thread between two passes, so the loop's state can be changed here.
		void OnComplete(object sender, EventArgs e)
		{
			if (!opros._process)
				return;
			clRele rele = opros.rele;
			// After a finished settings write the relay is looked for at its written address and
			// rate, and clearing the flag makes this happen once. mbAddr 9 and BaudRate 4 give
			// address 9 at 19200.
			bool moved = rele.WriteSettingEnd;

			if (moved)
			{
				rele.WriteSettingEnd = false;
				rele.Address = (byte)rele.setting.mbAddr;
				opros.SetBaudRate(BaudRates[rele.setting.BaudRate]);
			}
			// A search waits for the second half of a settings read or write.
			if (searchStart && rele.op != OperationRele.ReadSetting2 && rele.op != OperationRele.WriteSetting2)
			{
				searchStart = false;
				opros.SearchAddrOk = false;
				opros.SearchCurrentAddr = 1;
				opros.SearchAddr = true;
			}
			BeginInvoke((MethodInvoker)delegate { ShowState(moved); });
		}

		void ShowState(bool moved)
		{
			clRele rele = opros.rele;
			stSetting s = rele.setting;

			if (moved)
			{
				// The controls follow the relay and are saved, so the next start opens at the new
				// address and rate.
				nudAddr.Value = rele.Address;
				cbBaud.SelectedIndex = s.BaudRate;
				SaveSetting();
			}
			// The grid is attached once per connect; after that it is only refreshed for live
			// values, and not while the user is editing in it.
			if (rele.Status == 1 && pgSetting.SelectedObject == null)
				pgSetting.SelectedObject = s;
			else if (!pgSetting.ContainsFocus)
				pgSetting.Refresh();
			cmdPanel.Enabled = setting.Connect && rele.Status == 1;
			// Bit 0 is channel 1 and bit 1 is channel 2, so StateIn 2 shows In1 0 In2 1; a
			// protection value of 261 prints as 0105.
			lblLive.Text = string.Format("In1 {0}  In2 {1}  Out1 {2}  Out2 {3}  Count1 {4}  Count2 {5}  I1 {6}  I2 {7}  Prot1 {8:X4}  Prot2 {9:X4}  Errors {10}: {11}",
				rele.StateIn & 1, (rele.StateIn >> 1) & 1, rele.StateOut & 1, (rele.StateOut >> 1) & 1, s.CountImpIN1, s.CountImpIN2,
				s.CurrentOut1, s.CurrentOut2, s.iProtectOut1, s.iProtectOut2, opros.ErrorCount, opros.modbusMaster.modbusStatus);
		}

		// Raised on the polling thread after each address tried; a found relay is read from the next pass.
		void OnCompleteSearch(object sender, EventArgs e)
		{
			// Read here on the polling thread, so the UI delegate shows this try's values even if
			// the search moves on before it runs.
			bool found = opros.SearchAddrOk, searching = opros.SearchAddr;
			byte addr = opros.SearchCurrentAddr;

			if (found)
			{
				opros.rele.Address = addr;
				opros.rele.Status = 0;
				opros.rele.op = OperationRele.ReadSetting1;
			}
			BeginInvoke((MethodInvoker)delegate
			{
				if (found)
				{
					nudAddr.Value = addr;
					pgSetting.SelectedObject = null;
					lblStatus.Text = "Relay found at address " + addr;
				}
				else
					lblStatus.Text = searching ? "Searching: address " + addr : "Relay not found";
			});
		}
	}
}
