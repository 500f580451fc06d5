using System;
using System.IO.Ports;
using System.Threading;


namespace ReleConfigurator
{
	/// <summary>
	/// Класс работы с прибором
	/// </summary>
	public class clOpros
	{
		public clRele rele;

		public bool _process;
		public bool ready;
		private bool error;

		public bool SearchAddr;
		public bool SearchAddrOk;
		public byte SearchCurrentAddr;

		public int ErrorCount;
		public bool PortOpen;
		
		public ModbusRTU modbusMaster;
		public SerialPort transport;
		
		private clLog log;
		public event EventHandler Complete;
		public event EventHandler CompleteSearch;
		public event EventHandler ErrorConnect;

		
		private Object lockThis = new Object();
		

		public clOpros(SerialPort port, clLog ilog)
		{
			SearchAddrOk =false;
			SearchAddr=false;
			SearchCurrentAddr = 1;
			log = ilog;
			transport = port;
			modbusMaster = new ModbusRTU(transport);
			rele = new clRele();
		}

		
		/// <summary>
		/// Zero is rejected and the port is left as it is. The port is closed only when the rate
		/// changes, and CheckPort opens it again.
		/// </summary>
		public bool SetBaudRate(int br)
		{
		    if (br==0)
                return false;
            
			if (transport.BaudRate != br)
			{
				transport.Close();
				transport.BaudRate = br;
			}
            
			return CheckPort();
		}

		/// <summary>
		/// Opens the port if it is closed. When it will not open (the adapter unplugged or the port
		/// busy), PortFailed stops polling, as in Start.
		/// </summary>
		public bool CheckPort()
		{
			try
			{
				if (transport.IsOpen == false)
					transport.Open();
			}
			catch (Exception ex)
			{
				PortFailed(ex);
				return false;
			}
			
			return true;
		}

		/// <summary>
		/// The port would not open: polling stops, the failure is logged and ErrorConnect is raised.
		/// </summary>
		private void PortFailed(Exception ex)
		{
			_process = false;
			log.write_log_file("Port " + transport.PortName + ": " + ex.Message);
			if (ErrorConnect != null)
				ErrorConnect(this, EventArgs.Empty);
		}
		
		/// <summary>
		/// Функция опроса прибора
		/// </summary>
		private void MeasurementLoop()
		{
			ErrorCount = 0;

			// Each pass makes one Modbus exchange, chosen by op. Each case sets the next op, so
			// plain polling cycles ReadInput, ReadOutput, ReadImp.
			while (_process)
			{
				//Проверяем, чтобы порт был открыт
				CheckPort();
				
				//Делаем всю работу по davice в критической секции.
				lock (lockThis)
				{
					ready = true;

					if (ready)
					{
						byte count = 0;
						bool res = false;
						byte _addr = rele.Address;

						byte _register =0; 
				
						// During a search, the candidate address replaces rele.Address and only a
						// ReadInput is sent. Any valid reply means the address answered.
						if (SearchAddr)
						{
							_addr = SearchCurrentAddr;
							rele.op = OperationRele.ReadInput;
						}
						// Otherwise, unless a settings read or the second half of a write is due,
						// the first flag set, in this order, decides this pass and is cleared; the
						// others stay set for the next passes.
						else if (rele.op == OperationRele.ReadSetting1 || rele.op == OperationRele.ReadSetting2 || rele.op == OperationRele.WriteSetting2)
						{
						}
						else if (rele.SetOut1) 
						{
							rele.SetOut1=false; 
							rele.op = OperationRele.WriteOutput;
						}
						
						else if (rele.SetOut2) 
						{
							rele.SetOut2=false; 
							rele.op = OperationRele.WriteOutput1;
						}
						
						else if (rele.WriteSetting) 
						{
							rele.WriteSetting=false; 
							rele.op = OperationRele.WriteSetting1;
						}
						
						else if (rele.ResetProtectOut1) 
						{
							rele.ResetProtectOut1=false; 
							rele.op = OperationRele.ResetProt1;
						}
						else if (rele.ResetProtectOut2) 
						{
							rele.ResetProtectOut2=false; 
							rele.op = OperationRele.ResetProt2;
						}
						

						else if (rele.CalibrZero) 
						{
							rele.CalibrZero=false; 
							rele.op = OperationRele.CalbrZero;
						}

						OperationRele _op = rele.op;
						switch (rele.op)
						{

							case OperationRele.ReadInput:
								_register=0;
								count=2;
				
								byte[] buffer_in  = new byte[count];

								res = modbusMaster.ReadInputRegister(_addr, _register, count, ref buffer_in);

								// Only the first data byte is kept; with two inputs, bit 0 is
								// input 1 and bit 1 is input 2.
								rele.StateIn = buffer_in[0] ;
                                
								rele.op = OperationRele.ReadOutput;
								break;
							case OperationRele.ReadOutput:
								_register = 0;
								count = 2;
				
								byte[] buffer_out = new byte[count];

								res = modbusMaster.ReadCoilRegister(_addr, _register, count, ref buffer_out);

								rele.StateOut = buffer_out[0];
								rele.op = OperationRele.ReadImp;
								break;
                                
							case OperationRele.ReadImp:
								// reg[i] is holding register 6+i: CountImpIN1 is register 6,
								// iProtectOut1 is 11, iProtectOut2 is 13, and CurrentOut2 is 16.
								_register = 6;
								count = 11; 
				
								ushort[] reg = new ushort[count];

								res = modbusMaster.ReadHoldingRegisters(_addr, _register, count, ref reg);

								rele.setting.CountImpIN1= reg[0];
								rele.setting.CountImpIN2= reg[1];
								rele.setting.iProtectOut1= reg[5];
								rele.setting.iProtectOut2= reg[7];
								rele.setting.CurrentOut1 = reg[9];
								rele.setting.CurrentOut2 = reg[10];
								rele.op = OperationRele.ReadInput;
								break;

							case OperationRele.WriteOutput:
								_register = 0; //всего 1 регистра для выходных дискретных

								// The coil is switched on only when StateOut1 is exactly 1; any
								// other value switches it off.
								bool val = rele.StateOut1 == 1;

								res =modbusMaster.PresetCoilStatus(_addr, _register, val);

								rele.op = OperationRele.ReadInput;
								break;

							case OperationRele.WriteOutput1:
								_register = 1; //всего 1 регистра для выходных дискретных

								bool val1 = rele.StateOut2 == 1;

								res = modbusMaster.PresetCoilStatus(_addr, _register, val1);

								rele.op = OperationRele.ReadInput;
								break;

							// The low byte of ProtectOut1 is written back to register 11, as
							// ResetProt2 writes that of ProtectOut2 to register 13.
							case OperationRele.ResetProt1:
								_register =  11;
								
								res = modbusMaster.PresetSingleRegister(_addr, _register, Convert.ToUInt16(rele.setting.ProtectOut1&0xFF));
								
								rele.op = OperationRele.ReadInput;
								break;

							case OperationRele.ResetProt2:
								_register =  13;
								
								res = modbusMaster.PresetSingleRegister(_addr, _register, Convert.ToUInt16(rele.setting.ProtectOut2 & 0xFF));
								
								rele.op = OperationRele.ReadInput;
								break;

							case OperationRele.CalbrZero:
								_register =  21;
								
								res = modbusMaster.PresetSingleRegister(_addr, _register, 1);
								
								rele.op = OperationRele.ReadInput;
								break;

							// Settings are read in two passes: registers 1..10 here and 11..20 in
							// ReadSetting2. The fields are assigned only when the read succeeds.
							case OperationRele.ReadSetting1:
								_register = 1;
                            
								count = 10;
				
								ushort[] reg_set = new ushort[count];

								res = modbusMaster.ReadHoldingRegisters(_addr, _register, count, ref reg_set);

								if (res)
								{
									rele.setting.VerHard = reg_set[0];
                                    // VerDevice is the high byte of VerHard; for example, 0x0203 gives
                                    // 2.
                                    rele.setting.VerDevice = rele.setting.VerHard >> 8;
                                    rele.setting.VerFW = reg_set[1];
									rele.setting.mbAddr = reg_set[2];
									rele.setting.BaudRate = reg_set[3];
									rele.setting.TimeDrebezg = reg_set[4];
									rele.setting.CountImpIN1 = reg_set[5];
									rele.setting.CountImpIN2 = reg_set[6];
									rele.setting.ModeConnect = reg_set[7];
									rele.setting.TimeNoConnect = reg_set[8];
									rele.setting.ModeEEPROM = reg_set[9];
								}
								
								rele.op = OperationRele.ReadSetting2;
								break;
							case OperationRele.ReadSetting2:
								_register = 11;
                            
								count = 10;
				
								ushort[] reg_set2 = new ushort[count];

								res = modbusMaster.ReadHoldingRegisters(_addr, _register, count, ref reg_set2);
								
								// Status becomes 1 only when this second block reads successfully,
								// so it marks a complete settings read.
								if (res==true)
								{
									rele.setting.ProtectOut1 = reg_set2[0];
									rele.setting.MaxCurrentOut1 = reg_set2[1];
									rele.setting.ProtectOut2 = reg_set2[2];
									rele.setting.MaxCurrentOut2 = reg_set2[3];

									// Indices 4 and 5 are registers 15 and 16, which ReadImp reads
									// as the output currents.
									rele.setting.ModeOUT11= reg_set2[6];
									rele.setting.ModeOUT12 = reg_set2[7];
									rele.setting.ModeOUT21 = reg_set2[8];
									rele.setting.ModeOUT22 = reg_set2[9];

									rele.Status =1; //считано.
								}

								rele.op = OperationRele.ReadInput;
								break;

							// Registers 11..20 are written here, then WriteSetting2 writes 3..10.
							// Slots 4 and 5 (registers 15 and 16) are sent as zero.
							case OperationRele.WriteSetting1:
								_register = 11;
                            
								count = 10;
								
								ushort[] reg_set3 = new ushort[count];
							
								reg_set3[0] = rele.setting.ProtectOut1;
								reg_set3[1] = rele.setting.MaxCurrentOut1;
								reg_set3[2] = rele.setting.ProtectOut2;
								reg_set3[3] = rele.setting.MaxCurrentOut2 ;

								reg_set3[6] = Convert.ToUInt16(rele.setting.ModeOUT11);
								reg_set3[7] = Convert.ToUInt16(rele.setting.ModeOUT12);
								reg_set3[8] = Convert.ToUInt16(rele.setting.ModeOUT21);
								reg_set3[9] = Convert.ToUInt16(rele.setting.ModeOUT22);

								
								res = modbusMaster.PresetMultipleRegisters(_addr, _register, count, reg_set3);

								rele.op = OperationRele.WriteSetting2;
								break;

							case OperationRele.WriteSetting2:
								_register = 3;
                            
								count = 8;
								
								ushort[] reg_set4 = new ushort[count];
							
								reg_set4[0] = Convert.ToUInt16(rele.setting.mbAddr);
								reg_set4[1] = Convert.ToUInt16(rele.setting.BaudRate);
								reg_set4[2] = Convert.ToUInt16(rele.setting.TimeDrebezg);
								// The counters are written from the wr fields, which the reads
								// never assign, so polling cannot overwrite the values to be sent.
								reg_set4[3] = Convert.ToUInt16(rele.setting.CountImpIN1wr);
								reg_set4[4] = Convert.ToUInt16(rele.setting.CountImpIN2wr);
								reg_set4[5] = Convert.ToUInt16(rele.setting.ModeConnect) ;
								reg_set4[6] = Convert.ToUInt16(rele.setting.TimeNoConnect);
								reg_set4[7] = Convert.ToUInt16(rele.setting.ModeEEPROM);
								
								res = modbusMaster.PresetMultipleRegisters(_addr, _register, count, reg_set4);

								rele.op = OperationRele.ReadInput;
								
								rele.WriteSettingEnd=true;
								
								// The lock is held for two seconds after the address and baud rate
								// are written, before the next exchange.
								Thread.Sleep(2000);
								
								break;

							
						}

						// error reflects only the last Modbus call of this pass.
						error = !res;

						if (error)
							log.write_log_file(_op + ": " + modbusMaster.modbusStatus);
					}
				}

				// Nothing is counted or raised until Complete has a handler. CompleteSearch is
				// invoked without a null check, so during a search it needs a handler too.
				if (Complete != null)
				{
					
					PortOpen = transport.IsOpen;
					
					if (SearchAddr)
					{
						if (error)
						{
							// The search stops after address 255 or at the first address that
							// answers; only the latter sets SearchAddrOk.
							if (SearchCurrentAddr < 255)
								SearchCurrentAddr++;
							else
								SearchAddr = false;
						}
						else
						{
							SearchAddr = false;
							SearchAddrOk = true;
						}
						
						CompleteSearch(this, EventArgs.Empty);
					}
					else
					{
						// ErrorCount counts consecutive failed passes, and any success resets it
						// to zero.
						if (error)
							ErrorCount++;
						else
							ErrorCount = 0;
						
						Complete(this, EventArgs.Empty);
					}
				}
			}
		}
		
		
		/// <summary>
		/// Запустить опрос		
		/// </summary>
		public void Start()
		{
			try
			{
				// _process is set before the thread starts so the loop does not exit at once. If
				// Open throws, no thread is started.
				_process = true;
				transport.Open();

				Thread device = new Thread(MeasurementLoop);
				device.Start();
			}
			catch (Exception ex)
			{
				PortFailed(ex);
			}
		}
		
		/// <summary>
		///  Остановить опрос
		/// </summary>
		public void Stop()
		{
			// The loop sees this only after its current pass ends. Closing the port may make an
			// exchange in progress fail.
			_process = false;
			transport.Close();
		}
	}
}
