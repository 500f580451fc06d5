using System;
using System.IO.Ports;
using System.Threading;

namespace ReleConfigurator
{
	/// <summary>
	/// ModbusRTU
	/// </summary>
	public class ModbusRTU
	{
		public static byte READ_COIL_STATUS = 0x01;
		public static byte READ_INPUT_STATUS = 0x02;

		private SerialPort serial_port;
		public string modbusStatus; // статус операции - то же, что тип исключения в протоколе MODBUS
		/// <summary>
		/// Every request sleeps this long after sending, so each exchange takes at least 300 ms.
		/// </summary>
		int delay = 300;  // Задержка после отправки запроса
        
		
		// Конструктор: в параметрах порт на который настраивается протокол
		public ModbusRTU(SerialPort serial_port)
		{
			this.serial_port = serial_port;
		}
		
        /// <summary>
        /// Установка заданной скорости обмена
        /// </summary>
        /// <param name="br"></param>
        /// <returns></returns>
		public bool SetBaudRate(int br)
		{
		    if (br==0)
		        return false;
            
			if (serial_port.BaudRate != br)
			{
				serial_port.Close();
				
				serial_port.BaudRate= br;
				serial_port.Open();
			}
            
			return true;
		}
        
		/// <summary>
		/// Вычисляет CRC  
		/// </summary>
		/// <param name="message"></param>
		/// <param name="CRC"></param>
		private void GetCRC(byte[] message, ref byte[] CRC)
		{
			ushort CRCFull = 0xFFFF;
			char CRCLSB;

			for (int i = 0; i < (message.Length) - 2; i++)
			{
				CRCFull =(ushort)( CRCFull  ^ message[i]); 

				for (int j = 0; j < 8; j++)
				{
					CRCLSB = (char)(CRCFull & 0x0001); 
					CRCFull =(ushort)( (CRCFull >> 1) & 0x7FFF); 

					if (CRCLSB == 1)
						CRCFull =(ushort)( CRCFull  ^ 0xA001);
				} 
			}
            
			CRC[1] = (byte)((CRCFull >> 8) & 0xFF); 
			CRC[0] = (byte)(CRCFull & 0xFF); 
		}
        
        /// <summary>
        /// Формирует пакет запроса
        /// </summary>
        /// <param name="address"></param>
        /// <param name="type"></param>
        /// <param name="register"></param>
        /// <param name="message"></param>
        public void BuildMessage(byte address, byte type, ushort register, ref byte[] message)
		{
			byte[] CRC = new byte[2];
            
			message[0] = address;
			message[1] = type;
			message[2] = (byte)(register >> 8);
			message[3] = (byte)register;
            
			GetCRC(message, ref CRC);
            
			message[message.Length - 2] = CRC[0];
			message[message.Length - 1] = CRC[1];
		}
        
        /// <summary>
        /// Формирует пакет запроса
        /// </summary>
        /// <param name="address"></param>
        /// <param name="type"></param>
        /// <param name="start"></param>
        /// <param name="registers"></param>
        /// <param name="message"></param>
        private void BuildMessage(byte address, byte type, ushort start, ushort registers, 
			ref byte[] message)
		{
			byte[] CRC = new byte[2];
            
			message[0] = address;
			message[1] = type;
			message[2] = (byte)(start >> 8);
			message[3] = (byte)start;
			message[4] = (byte)(registers >> 8);
			message[5] = (byte)registers;
            
			GetCRC(message, ref CRC);
            
			message[message.Length - 2] = CRC[0];
			message[message.Length - 1] = CRC[1];
		}

        /// <summary>
        /// Проверяет контрольную сумму
        /// </summary>
        /// <param name="response"></param>
        private bool CheckResponse(byte[] response)
		{
			//perform a basic CRC check:
			byte[] CRC = new byte[2];

			GetCRC(response, ref CRC);
            
			if ((CRC[0] == response[response.Length - 2]) && (CRC[1] == response[response.Length - 1]))
				return true;
			else                
				return false;
		}
        
        /// <summary>
        /// Функция чтения ответа по ModBus
        /// </summary>
        /// <param name="response"></param>
        private void GetResponse(ref byte[] response)
		{
			//Store response bytes to passed response array
			for (int i = 0; i < response.Length; i++)
			{
				// ReadByte blocks until a byte arrives or the port's ReadTimeout runs out, then
				// throws TimeoutException, which the callers catch.
				response[i] = (byte)serial_port.ReadByte();
			}
		}
        /// <summary>
        /// Функция записи в регистр 
        /// </summary>
        /// <param name="address"></param>
        /// <param name="register"></param>
        /// <param name="value"></param>
        /// <returns></returns>
		public bool PresetSingleRegister(byte address, ushort register, ushort value)
		{
			//Use serial_port.IsOpen property to check if serial port is open
			if (serial_port.IsOpen)
			{
				//Clear in/out buffers
				serial_port.DiscardInBuffer();
				serial_port.DiscardOutBuffer();
                
				//Use BuildMessage to format create a message
				byte[] write = new byte[8];
				byte[] response = new byte[8];

				//value bytes - important! BuildMessage does only handle register
				write[4] = (byte)(value >> 8);
				write[5] = (byte)value;
                
				BuildMessage(address, 0x06, register, ref write);

				//Send Modbus message to serial port
				try
				{
					// Stale bytes are discarded so that the reply read next belongs to this
					// request.
					serial_port.DiscardInBuffer();
					serial_port.Write(write, 0, write.Length);
					Thread.Sleep(delay);
					GetResponse(ref response);
				}
				catch (Exception err)
				{
					modbusStatus = "Error in write event: " + err.Message;
					return false;
				}

				//Evaluate message:
				if (CheckResponse(response))
				{
					//Function worked well
					modbusStatus = "Write successful";
					return true;
				}
				
				modbusStatus = "CRC error";
                
				return false;
			}
			else
			{
				modbusStatus = "Serial port not open";
				//Error: Port not open!
				return false;
			}
		}

        
        /// <summary>
        /// Функция записи в регистр 
        /// </summary>
        /// <param name="address"></param>
        /// <param name="start"></param>
        /// <param name="registers"></param>
        /// <param name="values"></param>
        /// <returns></returns>
		public bool PresetMultipleRegisters(byte address, ushort start, ushort registers, ushort[] values)
		{
			//Use serial_port.IsOpen property to check if serial port is open
			if (serial_port.IsOpen)
			{
				//Clear in/out buffers
				serial_port.DiscardInBuffer();
				serial_port.DiscardOutBuffer();
                
				//Use BuildMessage to format create a message
				byte[] write = new byte[9 + 2*registers];
				// A normal 0x10 reply is eight bytes: address, function, start, quantity and CRC.
				byte[] response = new byte[8];

				//value bytes - important! BuildMessage does only handle register
				write[6] = (byte)(registers*2);
                
				// values must hold at least registers items.
				for (int i=0; i<registers; i++)
				{
					
					write[7+2*i] = (byte)(values[i] >> 8);
					write[8+2*i] = (byte)values[i];
				}
                
				BuildMessage(address, 0x10, start, registers, ref write);

				//Send Modbus message to serial port
				try
				{
					serial_port.DiscardInBuffer();
					serial_port.Write(write, 0, write.Length);
					
					Thread.Sleep(delay);
					GetResponse(ref response);
				}
				catch (Exception err)
				{
					modbusStatus = "Error in write event: " + err.Message;
					return false;
				}

				//Evaluate message:
				if (CheckResponse(response))
				{
					//Function worked well
					modbusStatus = "Write successful";
					return true;
				}
				
				modbusStatus = "CRC error";
                
				return false;
			}
			else
			{
				modbusStatus = "Serial port not open";
				//Error: Port not open!
				return false;
			}
		}
        
		/// <summary>
		/// Чтение регистров
		/// </summary>
		/// <param name="address"></param>
		/// <param name="start"></param>
		/// <param name="registers"></param>
		/// <param name="values"></param>
		/// <returns></returns>
		public bool ReadHoldingRegisters(byte address, ushort start, ushort registers, ref ushort[] values)
		{
			//Use serial_port.IsOpen property to check if serial port is open
			if (serial_port.IsOpen)
			{
				//Clear in/out buffers
				serial_port.DiscardInBuffer();
				serial_port.DiscardOutBuffer();

				//Functions expects the response as an input!
				byte[] requestMessage = new byte[8];

				// The reply is address, function and byte count, then two bytes per register, then
				// the CRC; 10 registers give 25 bytes.
				byte[] response = new byte[5 + (2 * registers)];

				//Use BuildMessage to format our message
				BuildMessage(address, 03, start, registers, ref requestMessage);

				//Send Modbus message to Serial Port
				try
				{
					serial_port.DiscardInBuffer();
					serial_port.Write(requestMessage, 0, requestMessage.Length);
					
					Thread.Sleep(delay);
					
					int stateOk = 0;
					int maxTimeDelay = 200;
					int startTickCount = Environment.TickCount;
					int tickDelay = 0;
					
					// Waits up to 200 ms more for exactly the expected number of bytes to be
					// buffered; any other count fails the read. The loop spins for the full 200 ms
					// even after reading, so a read takes about 500 ms.
					while (tickDelay < maxTimeDelay)
					{
						tickDelay = Environment.TickCount - startTickCount;
						
						if (serial_port.BytesToRead == response.Length)
						{
							GetResponse(ref response);
							stateOk = 1;
						}							
					}
					
					if (stateOk == 0)
					{
					    modbusStatus = "No response";
					    return false;
					}
					    
				}
				catch (Exception err)
				{
					modbusStatus = "Error in read event: " + err.Message;
					return false;
				}

				//Evaluate message: 
				//CheckResponse() already know that we are expecting. So no more errorchecking needed.
				
				if (CheckResponse(response))
				{
					//Return requested register values 
					
					for(int i=0;i<((response.Length - 5)/2);i++)
					{
						// Registers are big-endian, high byte first; bytes 0x01 0x2C give 300.
						values[i] = response[2*i + 3];
						values[i] <<=8;
						values[i]+=response[2*i + 4];
					}
					modbusStatus = "Read successful";
					return true;
				}
				else
				{
					modbusStatus = "CRC error";
					return false;
				}
			}
			else
			{
				modbusStatus = "Serial port not open";
				//Error: Port not open!
				return false;
			}
		}
		
		/// <summary>
		/// Чтение регистров
		/// </summary>
		/// <param name="address"></param>
		/// <param name="start"></param>
		/// <param name="CountInput"></param>
		/// <param name="values"></param>
		/// <returns></returns>
		public bool ReadInputRegister(byte address, ushort start, ushort CountInput, ref byte[] values)
		{
			//Use serial_port.IsOpen property to check if serial port is open
			if (serial_port.IsOpen)
			{
				//Clear in/out buffers
				serial_port.DiscardInBuffer();
				serial_port.DiscardOutBuffer();

				//Functions expects the response as an input!
				byte[] requestMessage = new byte[8];

				// Function 02 reply: 5 fixed bytes plus one packed data byte per started group of
				// 8 inputs; CountInput 2 gives 6 bytes, 16 gives 7.
				byte[] response = new byte[5 + (CountInput + 7) / 8];
					
				//Use BuildMessage to format our message
				BuildMessage(address, READ_INPUT_STATUS, start, CountInput, ref requestMessage);

				//Send Modbus message to Serial Port
				try
				{
					serial_port.DiscardInBuffer();
					serial_port.Write(requestMessage, 0, requestMessage.Length);
					
					Thread.Sleep(delay);
					
					int stateOk = 0;
					int maxTimeDelay = 200;
					int startTickCount = Environment.TickCount;
					int tickDelay = 0;
					while (tickDelay < maxTimeDelay)
					{
						tickDelay = Environment.TickCount - startTickCount;
						
						if (serial_port.BytesToRead == response.Length)
						{
							GetResponse(ref response);
							stateOk = 1;
						}							
					}
					
					if (stateOk == 0)
					{
					    modbusStatus = "No response";
					    return false;
					}
				}
				catch (Exception err)
				{
					modbusStatus = "Error in read event: " + err.Message;
					return false;
				}

				//Evaluate message: 
				//CheckResponse() already know that we are expecting. So no more errorchecking needed.
				
				if (CheckResponse(response))
				{
					//Return requested register values 
					
					for(int i=0;i<response.Length - 5;i++)
					{
						values[i] = response[i + 3];
						
					}
					modbusStatus = "Read successful";
					return true;
				}
				else
				{
					modbusStatus = "CRC error";
					return false;
				}
			}
			else
			{
				modbusStatus = "Serial port not open";
				//Error: Port not open!
				return false;
			}
		}
		
		/// <summary>
		/// Чтение регистров
		/// </summary>
		/// <param name="address"></param>
		/// <param name="start"></param>
		/// <param name="CountInput"></param>
		/// <param name="values"></param>
		/// <returns></returns>
		public bool ReadCoilRegister(byte address, ushort start, ushort CountInput, ref byte[] values)
		{
			//Use serial_port.IsOpen property to check if serial port is open
			if (serial_port.IsOpen)
			{
				//Clear in/out buffers
				serial_port.DiscardInBuffer();
				serial_port.DiscardOutBuffer();

				//Functions expects the response as an input!
				byte[] requestMessage = new byte[8];

				// Function 01 uses the same reply layout and the same length rule as
				// ReadInputRegister.
				byte[] response = new byte[5 + (CountInput + 7) / 8];
					
				//Use BuildMessage to format our message
				BuildMessage(address, READ_COIL_STATUS, start, CountInput, ref requestMessage);

				//Send Modbus message to Serial Port
				try
				{
					serial_port.DiscardInBuffer();
					serial_port.Write(requestMessage, 0, requestMessage.Length);
					
					Thread.Sleep(delay);
					
					int stateOk = 0;
					int maxTimeDelay = 200;
					int startTickCount = Environment.TickCount;
					int tickDelay = 0;
					while (tickDelay < maxTimeDelay)
					{
						tickDelay = Environment.TickCount - startTickCount;
						
						if (serial_port.BytesToRead == response.Length)
						{
							GetResponse(ref response);
							stateOk = 1;
						}							
					}
					
					if (stateOk == 0)
					{
					    modbusStatus = "No response";
					    return false;
					}
					
				}
				catch (Exception err)
				{
					modbusStatus = "Error in read event: " + err.Message;
					return false;
				}

				//Evaluate message: 
				//CheckResponse() already know that we are expecting. So no more errorchecking needed.
				
				if (CheckResponse(response))
				{
					//Return requested register values 
					
					for (int i=0; i<response.Length - 5; i++)
					{
						values[i] = response[i + 3];
						
					}
					modbusStatus = "Read successful";
					return true;
				}
				else
				{
					modbusStatus = "CRC error";
					return false;
				}
			}
			else
			{
				modbusStatus = "Serial port not open";
				//Error: Port not open!
				return false;
			}
		}
		
		/// <summary>
		/// Записать в регистры
		/// </summary>
		/// <param name="address"></param>
		/// <param name="register"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public bool PresetCoilStatus(byte address, ushort register, bool value)
		{
			//Use serial_port.IsOpen property to check if serial port is open
			if (serial_port.IsOpen)
			{
				//Clear in/out buffers
				serial_port.DiscardInBuffer();
				serial_port.DiscardOutBuffer();
                
				//Use BuildMessage to format create a message
				byte[] write = new byte[8];
				byte[] response = new byte[8];
				//value bytes - important! BuildMessage does only handle register

				if (value)
				{
					write[4] = 0xFF;
					write[5] = 0;
				}
				else
				{
					write[4] =0;
					write[5] =0;
				}

				BuildMessage(address, 0x05, register, ref write);

				//Send Modbus message to serial port
				try
				{
					serial_port.DiscardInBuffer();
					serial_port.Write(write, 0, write.Length);
					Thread.Sleep(delay);
					GetResponse(ref response);
				}
				catch (Exception err)
				{
					modbusStatus = "Error in write event: " + err.Message;
					return false;
				}

				//Evaluate message:
				if (CheckResponse(response))
				{
					//Function worked well
					modbusStatus = "Write successful";
					return true;
				}
				
				modbusStatus = "CRC error";
                
				return false;
			}
			else
			{
				modbusStatus = "Serial port not open";
				//Error: Port not open!
				return false;
			}
		}
	}


}
