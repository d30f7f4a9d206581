// Stand-in for the OpenNETCF serial library of the .NET Compact Framework, which no registry
// serves: only the members ConnectionSerial calls, handing on to System.IO.Ports.SerialPort.
using System;
using System.IO.Ports;

namespace OpenNETCF.IO.Serial
{
	public enum BaudRates
	{
		CBR_9600 = 9600,
		CBR_19200 = 19200,
		CBR_38400 = 38400,
		CBR_57600 = 57600,
		CBR_115200 = 115200
	}

	public class PortSettings
	{
		private BaudRates baudRate = BaudRates.CBR_9600;

		public BaudRates BaudRate
		{
			get { return baudRate; }
			set { baudRate = value; }
		}
	}

	public class Port
	{
		private SerialPort serialPort;
		private PortSettings settings = new PortSettings();
		private int rThreshold = 1;
		private int sThreshold = 1;
		private int inputLen = 0;

		/// <summary>
		/// A Windows CE name such as "COM1:" loses its trailing colon.
		/// </summary>
		public Port(string portName)
		{
			serialPort = new SerialPort(portName.TrimEnd(':'));
		}

		public PortSettings Settings
		{
			get { return settings; }
		}

		/// <summary>
		/// Bytes that raise a receive event; kept, no event is raised here.
		/// </summary>
		public int RThreshold
		{
			get { return rThreshold; }
			set { rThreshold = value; }
		}

		public int SThreshold
		{
			get { return sThreshold; }
			set { sThreshold = value; }
		}

		/// <summary>
		/// Most bytes one read of Input gives; 0 means all that are waiting.
		/// </summary>
		public int InputLen
		{
			get { return inputLen; }
			set { inputLen = value; }
		}

		public void Open()
		{
			serialPort.BaudRate = (int)settings.BaudRate;
			serialPort.Open();
		}

		public void Close()
		{
			serialPort.Close();
		}

		public bool IsOpen
		{
			get { return serialPort.IsOpen; }
		}

		public byte[] Output
		{
			set { serialPort.Write(value, 0, value.Length); }
		}

		public int InBufferCount
		{
			get { return serialPort.BytesToRead; }
		}

		public byte[] Input
		{
			get
			{
				int count = serialPort.BytesToRead;
				if (inputLen > 0 && inputLen < count)
					count = inputLen;

				byte[] data = new byte[count];
				int read = serialPort.Read(data, 0, count);
				if (read < count)
					Array.Resize(ref data, read);
				return data;
			}
		}
	}
}
