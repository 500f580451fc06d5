/*
 * Exercises clOpros and ModbusRTU end to end over a socat pseudo-terminal pair. RelayStandIn.exe
 * runs under mono on the far end and prints one line per request it answers. Assertions watch both
 * the polling object's fields and those printed lines. Relay owns socat, that process and a
 * temporary directory holding the two link names, and Dispose kills both processes and deletes the
 * directory. Connected wraps a job in Start, a wait for Status 1 and Stop, and WaitFor polls
 * because exchanges run on the polling thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

namespace ReleConfigurator.Tests
{
	/// <summary>
	/// A socat pseudo-terminal pair: the program opens Port, and the stand-in relay from stubs/, when
	/// started, the other end.
	/// </summary>
	sealed class Relay : IDisposable
	{
		public readonly string Port, Other;
		readonly List<string> lines = new List<string>();
		readonly Process socat, standIn;
		readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

		public Relay(string registers)
		{
			Directory.CreateDirectory(dir);
			Port = Path.Combine(dir, "program");
			Other = Path.Combine(dir, "relay");
			// socat makes two linked pseudo-terminals with links at Port and Other; raw,echo=0
			// passes bytes unchanged and sends nothing back on its own.
			socat = Process.Start("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + Other);
			Assert.True(RelayTests.WaitFor(() => File.Exists(Port) && File.Exists(Other)));
			// With null the pair stays bare, so a test can open Other and play the far end itself.
			if (registers == null)
				return;
			ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RelayStandIn.exe") + " " + Other + " " + registers);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = info.RedirectStandardInput = true;
			standIn = Process.Start(info);
			// Lines arrive on another thread, hence the lock here and in Printed; Data is null at
			// end of stream, which Printed skips.
			standIn.OutputDataReceived += (sender, e) => { lock (lines) lines.Add(e.Data); };
			standIn.BeginOutputReadLine();
			// Waiting for the banner means the far end's port is open before any request is sent.
			Assert.True(RelayTests.WaitFor(() => Printed("relay stand-in on")));
		}

		public bool Printed(string text)
		{
			lock (lines)
				return lines.Exists(line => line != null && line.StartsWith(text));
		}

		public void Type(string line)
		{
			standIn.StandardInput.WriteLine(line);
		}

		public void Dispose()
		{
			if (standIn != null)
				standIn.Kill();
			socat.Kill();
			Directory.Delete(dir, true);
		}
	}

	public class RelayTests
	{
		/// <summary>
		/// Holding registers 1 to 20 and the input bits; the relay's address stays at its default
		/// of 1.
		/// </summary>
		const string Registers = "1=515 2=7 4=3 5=10 6=100 7=200 8=1 9=30 10=1 11=261 12=1000 13=258 14=2000 15=1500 16=2500 17=1 18=2 19=3 20=4 in=2";

		internal static bool WaitFor(Func<bool> condition, int seconds = 10)
		{
			Stopwatch watch = Stopwatch.StartNew();
			// Checks every 50 ms up to the limit and returns the condition's last value, so a
			// condition met right at the deadline still passes.
			while (!condition() && watch.Elapsed.TotalSeconds < seconds)
				Thread.Sleep(50);
			return condition();
		}

		// Joined as MainForm joins them: a port with timeouts, clLog, clOpros and a Complete handler.
		static clOpros Create(Relay relay, string log = "/dev/null")
		{
			SerialPort port = new SerialPort(relay.Port, 9600);
			port.ReadTimeout = port.WriteTimeout = 500;
			clOpros opros = new clOpros(port, new clLog(log));
			opros.rele.Address = 1;
			opros.Complete += delegate { };
			return opros;
		}

		static void Connected(Relay relay, Action<clOpros> job)
		{
			clOpros opros = Create(relay);
			opros.Start();
			try
			{
				Assert.True(WaitFor(() => opros.rele.Status == 1));
				job(opros);
			}
			finally
			{
				// Stop runs even when an assertion fails, so no polling thread outlives the test
				// or the socat pair that Dispose kills next.
				opros.Stop();
			}
		}

		[Fact]
		public void ConnectReadsTheSettingsAndDisconnectClosesThePort()
		{
			using (Relay relay = new Relay(Registers))
			{
				clOpros opros = null;
				// The job only keeps opros, so the checks below run after Stop, which must have
				// closed the port.
				Connected(relay, o => opros = o);
				stSetting s = opros.rele.setting;
				Assert.Equal(new[] { 515, 2, 7, 1, 3, 10, 1, 30, 1 },
					new[] { s.VerHard, s.VerDevice, s.VerFW, s.mbAddr, s.BaudRate, s.TimeDrebezg, s.ModeConnect, s.TimeNoConnect, s.ModeEEPROM });
				Assert.Equal(new[] { 261, 1000, 258, 2000, 1, 2, 3, 4 },
					new[] { s.ProtectOut1, s.MaxCurrentOut1, s.ProtectOut2, s.MaxCurrentOut2, s.ModeOUT11, s.ModeOUT12, s.ModeOUT21, s.ModeOUT22 });
				Assert.False(opros.transport.IsOpen);
			}
		}

		[Fact]
		public void PollingFollowsTheLiveValues()
		{
			using (Relay relay = new Relay(Registers))
				Connected(relay, opros =>
				{
					stSetting s = opros.rele.setting;
					// in=1 leaves only input 1 on, so StateIn becomes 1; 6=150 changes the count
					// register while polling goes on.
					relay.Type("in=1");
					relay.Type("6=150");
					Assert.True(WaitFor(() => opros.rele.StateIn == 1 && s.CountImpIN1 == 150));
					Assert.Equal(new[] { 200, 261, 258, 1500, 2500, 0 },
						new[] { s.CountImpIN2, s.iProtectOut1, s.iProtectOut2, s.CurrentOut1, s.CurrentOut2, opros.ErrorCount });
				});
		}

		[Fact]
		public void OutputsSwitchOnAndOff()
		{
			using (Relay relay = new Relay(Registers))
				Connected(relay, opros =>
				{
					// StateOut holds output 1 in bit 0 and output 2 in bit 1: output 2 alone is 2,
					// both are 3, output 1 alone is 1.
					opros.rele.StateOut2 = 1;
					opros.rele.SetOut2 = true;
					Assert.True(WaitFor(() => opros.rele.StateOut == 2));
					opros.rele.StateOut1 = 1;
					opros.rele.SetOut1 = true;
					Assert.True(WaitFor(() => opros.rele.StateOut == 3));
					opros.rele.StateOut2 = 0;
					opros.rele.SetOut2 = true;
					Assert.True(WaitFor(() => opros.rele.StateOut == 1));
				});
		}

		[Fact]
		public void WriteSettingsSendsBothBlocks()
		{
			using (Relay relay = new Relay(Registers))
				Connected(relay, opros =>
				{
					stSetting s = opros.rele.setting;
					s.mbAddr = 9;
					s.TimeDrebezg = 20;
					s.CountImpIN1wr = 5;
					s.CountImpIN2wr = 6;
					s.MaxCurrentOut2 = 2100;
					s.ModeOUT22 = 8;
					opros.rele.WriteSetting = true;
					Assert.True(WaitFor(() => opros.rele.WriteSettingEnd));
					// The write goes as two function-16 blocks: registers 11 to 20 with 2100 and 8
					// in them, and registers 3 to 10 starting with the new address 9.
					Assert.True(relay.Printed("16 addr=1 reg=11 values=261 1000 258 2100 0 0 1 2 3 8"));
					Assert.True(relay.Printed("16 addr=1 reg=3 values=9 3 20 5 6 1 30 1"));
					// The window then follows the relay to its new address, where it holds what was written.
					opros.rele.Address = 9;
					// The relay answers only its own address, so this read at address 9 proves the
					// new values were stored.
					Assert.True(WaitFor(() => relay.Printed("03 addr=9 reg=6 values=5 6 1 30 1 261 1000 258 2100 0 0")));
				});
		}

		[Fact]
		public void ProtectionResetsWriteBackTheLowByte()
		{
			using (Relay relay = new Relay(Registers))
				Connected(relay, opros =>
				{
					// Registers 11 and 13 are read back live; each reset writes only its own.
					stSetting s = opros.rele.setting;
					// Register 11 holds 261, 0x0105, and writing back its low byte leaves 5;
					// register 13's 258, 0x0102, stays until its own reset leaves 2.
					opros.rele.ResetProtectOut1 = true;
					Assert.True(WaitFor(() => s.iProtectOut1 == 5));
					Assert.Equal(258, s.iProtectOut2);
					opros.rele.ResetProtectOut2 = true;
					Assert.True(WaitFor(() => s.iProtectOut2 == 2));
				});
		}

		[Fact]
		public void RequestsMadeTogetherAreAllSentAndDoNotCutAWriteInTwo()
		{
			using (Relay relay = new Relay(Registers))
				Connected(relay, opros =>
				{
					clRele rele = opros.rele;
					rele.StateOut1 = rele.StateOut2 = 1;
					rele.SetOut1 = rele.SetOut2 = rele.WriteSetting = rele.ResetProtectOut1 = rele.ResetProtectOut2 = rele.CalibrZero = true;
					// Every flag is set at once; once the calibration write is seen, each other
					// request must also have been answered.
					Assert.True(WaitFor(() => relay.Printed("06 addr=1 reg=21")));
					foreach (string line in new[] { "05 addr=1 reg=0", "05 addr=1 reg=1", "16 addr=1 reg=11", "16 addr=1 reg=3", "06 addr=1 reg=11", "06 addr=1 reg=13" })
						Assert.True(relay.Printed(line), line);
				});
		}

		[Fact]
		public void ZeroCalibrationWritesRegister21()
		{
			using (Relay relay = new Relay(Registers))
				Connected(relay, opros =>
				{
					opros.rele.CalibrZero = true;
					Assert.True(WaitFor(() => relay.Printed("06 addr=1 reg=21 values=1")));
				});
		}

		[Theory]
		[InlineData(1, true, 4)]
		[InlineData(253, false, 255)]
		public void SearchStopsAtTheRelayOrAfter255(byte from, bool found, byte last)
		{
			// The relay answers only at 4. From 1 the search tries 1, 2, 3 and 4 and stops found;
			// from 253 it tries 253, 254 and 255 and gives up after three tries.
			using (Relay relay = new Relay("3=4"))
			{
				clOpros opros = Create(relay);
				int tried = 0;
				// A request made during the search waits for its end.
				opros.CompleteSearch += delegate { tried++; opros.rele.CalibrZero = true; };
				opros.SearchCurrentAddr = from;
				opros.SearchAddr = true;
				opros.Start();
				Assert.True(WaitFor(() => !opros.SearchAddr));
				opros.Stop();
				Assert.Equal(found, opros.SearchAddrOk);
				Assert.Equal(last, opros.SearchCurrentAddr);
				Assert.Equal(last - from + 1, tried);
				Assert.False(relay.Printed("06"));
			}
		}

		[Fact]
		public void FailuresAreLoggedAndAPortThatWillNotOpenRaisesErrorConnect()
		{
			string log = Path.GetTempFileName();
			using (Relay relay = new Relay(Registers))
			{
				clOpros opros = Create(relay, log);
				// The relay answers at 1, so every exchange at address 2 times out; setting mbAddr
				// to 2 beforehand shows whether a failed read changed the settings.
				opros.rele.Address = 2;
				opros.rele.setting.mbAddr = 2;
				opros.Start();
				Assert.True(WaitFor(() => opros.ErrorCount >= 2));
				opros.Stop();
				// A failed settings read keeps the settings held before.
				Assert.Equal(2, opros.rele.setting.mbAddr);
			}
			Assert.Contains("ReadSetting1: No response", File.ReadAllText(log));

			// The adapter is unplugged while polling: reopening its port at the written baud rate, as the
			// window does after a write, stops polling and raises ErrorConnect, and the process goes on.
			string unplugged = null;
			using (Relay relay = new Relay(Registers))
			{
				clOpros opros = Create(relay, log);
				// Once the write finishes, this handler reopens the port at a new rate, as
				// OnComplete in the window does.
				opros.Complete += delegate { if (opros.rele.WriteSettingEnd) opros.SetBaudRate(19200); };
				opros.ErrorConnect += delegate { unplugged = relay.Port; };
				opros.Start();
				Assert.True(WaitFor(() => opros.rele.Status == 1));
				File.Delete(relay.Port);
				opros.rele.WriteSetting = true;
				Assert.True(WaitFor(() => unplugged != null && !opros._process));
			}
			Assert.Contains("Port " + unplugged + ":", File.ReadAllText(log));

			clOpros closed = new clOpros(new SerialPort("/nonexistent/tty"), new clLog(log));
			bool raised = false;
			closed.ErrorConnect += delegate { raised = true; };
			closed.Start();
			// ErrorConnect is raised within Start itself, before it returns, and polling never
			// begins.
			Assert.True(raised);
			Assert.False(closed._process);
			Assert.Contains("Port /nonexistent/tty:", File.ReadAllText(log));
			File.Delete(log);
		}

		[Fact]
		public void BitReadsTakeOneDataByteForEachStartedEightBits()
		{
			// 513 sets input bits 0 and 9, so the 16 bits come back as two bytes: 1 for bit 0, and
			// 2 for bit 9, which is bit 1 of the second byte.
			using (Relay relay = new Relay("in=513"))
			using (SerialPort port = new SerialPort(relay.Port))
			{
				port.Open();
				ModbusRTU modbus = new ModbusRTU(port);
				byte[] bits = new byte[2];
				Assert.True(modbus.ReadInputRegister(1, 0, 16, ref bits));
				Assert.Equal(new byte[] { 1, 2 }, bits);
				Assert.False(modbus.ReadInputRegister(2, 0, 16, ref bits));
				Assert.Equal("No response", modbus.modbusStatus);
				Assert.True(modbus.PresetCoilStatus(1, 3, true));
				Assert.True(modbus.ReadCoilRegister(1, 0, 8, ref bits));
				Assert.Equal(8, bits[0]);
				Assert.False(modbus.ReadCoilRegister(2, 0, 8, ref bits));
				Assert.Equal("No response", modbus.modbusStatus);
			}
		}

		[Fact]
		public void ModbusCallsFailOnAClosedPortNoReplyAndABadCrc()
		{
			using (Relay pair = new Relay(null))
			using (SerialPort other = new SerialPort(pair.Other))
			{
				SerialPort port = new SerialPort(pair.Port);
				port.ReadTimeout = 500;
				ModbusRTU modbus = new ModbusRTU(port);
				ushort[] values = new ushort[1];
				Assert.False(modbus.ReadHoldingRegisters(1, 1, 1, ref values));
				Assert.Equal("Serial port not open", modbus.modbusStatus);

				port.Open();
				other.Open();
				Assert.False(modbus.ReadHoldingRegisters(1, 1, 1, ref values));
				Assert.Equal("No response", modbus.modbusStatus);
				Assert.False(modbus.PresetSingleRegister(1, 21, 1));
				Assert.StartsWith("Error in write event", modbus.modbusStatus);

				// The far end echoes the next write request with its CRC spoilt.
				other.DiscardInBuffer();
				Thread answer = new Thread(() =>
				{
					byte[] request = new byte[8];
					for (int i = 0; i < 8; i++)
						request[i] = (byte)other.ReadByte();
					request[7] ^= 0xFF;
					other.Write(request, 0, 8);
				});
				answer.IsBackground = true;
				answer.Start();
				Assert.False(modbus.PresetSingleRegister(1, 21, 1));
				Assert.Equal("CRC error", modbus.modbusStatus);
				port.Close();
			}
		}
	}
}
