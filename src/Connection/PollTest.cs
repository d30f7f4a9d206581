using System;

namespace PDAAnwendung.Connection
{
	/// <summary>
	/// Verbindungstest: sendet eine Testzeichenkette wiederholt und misst, was zurückkommt.
	/// </summary>
	public class PollTest
	{
		/// <summary>
		/// Poll waits for each echo before sending again; Burst sends without waiting.
		/// </summary>
		public enum TestMode
		{
			Poll,
			Burst
		}

		private ConnectionUtil o_Connection;
		private TestMode e_Mode = TestMode.Poll;
		private byte[] testString = new byte[] { (byte)'\n' };

		public PollTest(ConnectionUtil connection)
		{
			this.o_Connection = connection;
		}

		public TestMode Mode
		{
			get
			{
				return this.e_Mode;
			}
			set
			{
				this.e_Mode = value;
			}
		}

		/// <summary>
		/// That many random printable characters, the last one a newline, so the server takes
		/// them as one line.
		/// </summary>
		public void GeneratRandomTestString(int bytes)
		{
			Random random = new Random();
			this.testString = new byte[bytes];

			for(int i = 0; i < bytes - 1; i++)
			{
				this.testString[i] = (byte)random.Next(32, 127);
			}
			this.testString[bytes - 1] = (byte)'\n';
		}

		/// <summary>
		/// Sends for the given seconds and returns {bytes sent, bytes received, send kb/s,
		/// receive kb/s}.
		/// </summary>
		public float[] StartPoll(int seconds)
		{
			float sent = 0;
			float received = 0;

			this.o_Connection.PollMode = true;

			DateTime start = DateTime.Now;
			DateTime end = start.AddSeconds(seconds);
			while(DateTime.Now < end)
			{
				byte[] answer = this.o_Connection.SendPollString(this.testString, this.Mode);
				sent += this.testString.Length;
				if(answer != null)
				{
					received += answer.Length;
				}
			}

			this.o_Connection.PollMode = false;

			float time = (float)(DateTime.Now - start).TotalSeconds;
			return new float[] { sent, received, sent / 1024 / time, received / 1024 / time };
		}
	}
}
