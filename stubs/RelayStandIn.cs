// Stand-in for the two-channel relay module, which these machines lack; it is not the device's firmware.
// It answers Modbus RTU (functions 01, 02, 03, 05, 06, 16) on the serial port named first on its command
// line, one end of a socat pseudo-terminal pair, by the register map in JOBS.md. It answers only frames
// with a good CRC sent to its own address (holding register 3) and is silent otherwise. Its registers,
// coils and inputs are its state: writes stay. "N=V" sets holding register N and "in=V" the input bits,
// as arguments and as lines typed while it runs. It prints one line per request it answers.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace ReleConfigurator
{
	static class RelayStandIn
	{
		static ushort[] holding = new ushort[65536];
		static bool[] coils = new bool[65536];
		static bool[] inputs = new bool[65536];
		static object sync = new object();

		static void Main(string[] args)
		{
			holding[3] = 1;
			holding[4] = 3;
			for (int i = 1; i < args.Length; i++)
				Assign(args[i]);
			SerialPort port = new SerialPort(args[0], 9600);
			port.Open();
			Console.WriteLine("relay stand-in on {0} at address {1}", args[0], holding[3]);
			Thread console = new Thread(delegate ()
			{
				System.IO.TextReader input = new System.IO.StreamReader(Console.OpenStandardInput());
				string line;
				while ((line = input.ReadLine()) != null)
					Assign(line);
			});
			console.IsBackground = true;
			console.Start();

			// A frame ends when no byte arrives for 20 ms.
			List<byte> frame = new List<byte>();
			while (true)
			{
				Thread.Sleep(20);
				int count = port.BytesToRead;
				if (count > 0)
				{
					byte[] data = new byte[count];
					count = port.Read(data, 0, count);
					for (int i = 0; i < count; i++)
						frame.Add(data[i]);
				}
				else if (frame.Count > 0)
				{
					byte[] reply;
					lock (sync)
						reply = Answer(frame.ToArray());
					if (reply != null)
						port.Write(reply, 0, reply.Length);
					frame.Clear();
				}
			}
		}

		static void Assign(string text)
		{
			string[] parts = text.Split('=');
			try
			{
				lock (sync)
				{
					if (parts[0].Trim() == "in")
					{
						int bits = int.Parse(parts[1]);
						for (int i = 0; i < 16; i++)
							inputs[i] = (bits >> i & 1) == 1;
					}
					else
						holding[int.Parse(parts[0])] = ushort.Parse(parts[1]);
				}
			}
			catch (Exception)
			{
				Console.WriteLine("not understood: " + text + " (N=V or in=V)");
			}
		}

		static ushort Crc(byte[] data, int length)
		{
			ushort crc = 0xFFFF;
			for (int i = 0; i < length; i++)
			{
				crc ^= data[i];
				for (int bit = 0; bit < 8; bit++)
					crc = (ushort)((crc & 1) == 1 ? (crc >> 1) ^ 0xA001 : crc >> 1);
			}
			return crc;
		}

		// Returns the reply with its CRC, or null to stay silent.
		static byte[] Answer(byte[] request)
		{
			int n = request.Length;
			if (n < 8 || Crc(request, n - 2) != (request[n - 2] | request[n - 1] << 8) || request[0] != holding[3])
				return null;
			byte function = request[1];
			int start = request[2] << 8 | request[3];
			int value = request[4] << 8 | request[5];
			List<byte> reply = new List<byte>(new byte[] { request[0], function });
			List<int> shown = new List<int>();

			if (function == 1 || function == 2)
			{
				bool[] bits = function == 1 ? coils : inputs;
				reply.Add((byte)((value + 7) / 8));
				for (int i = 0; i < value; i += 8)
				{
					int packed = 0;
					for (int j = 0; j < 8 && i + j < value; j++)
						packed |= (bits[(start + i + j) & 0xFFFF] ? 1 : 0) << j;
					reply.Add((byte)packed);
					shown.Add(packed);
				}
			}
			else if (function == 3)
			{
				reply.Add((byte)(value * 2));
				for (int i = 0; i < value; i++)
				{
					ushort register = holding[(start + i) & 0xFFFF];
					reply.Add((byte)(register >> 8));
					reply.Add((byte)register);
					shown.Add(register);
				}
			}
			else if (function == 5 || function == 6)
			{
				if (function == 5)
					coils[start] = value == 0xFF00;
				else
					holding[start] = (ushort)value;
				reply.AddRange(new byte[] { request[2], request[3], request[4], request[5] });
				shown.Add(value);
			}
			else if (function == 16 && n == 9 + 2 * value)
			{
				for (int i = 0; i < value; i++)
				{
					holding[(start + i) & 0xFFFF] = (ushort)(request[7 + 2 * i] << 8 | request[8 + 2 * i]);
					shown.Add(holding[(start + i) & 0xFFFF]);
				}
				reply.AddRange(new byte[] { request[2], request[3], request[4], request[5] });
			}
			else
				return null;

			Console.WriteLine("{0:D2} addr={1} reg={2} values={3}", function, request[0], start, string.Join(" ", shown));
			ushort crc = Crc(reply.ToArray(), reply.Count);
			reply.Add((byte)crc);
			reply.Add((byte)(crc >> 8));
			return reply.ToArray();
		}
	}
}
