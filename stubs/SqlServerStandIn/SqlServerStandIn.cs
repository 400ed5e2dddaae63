// A stand-in for SQL Server, so that JsonWrapper's jobs can run where no SQL Server can be had.
// It does not run T-SQL. It speaks just enough TDS for Microsoft.Data.SqlClient (Encrypt=false) to log in
// and send scripts; it keeps every script it receives and answers each with the one row it was given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
	public class SqlServerStandIn
	{
		private const int _packetSize = 4096;
		// Options VERSION (13.0.4001) and ENCRYPTION (0x02: not supported), 0xFF, then their data.
		private static readonly byte[] _preLoginReply = { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 13, 0, 0x0F, 0xA1, 0, 0, 0x02 };
		private TcpListener _listener;
		private List<KeyValuePair<string, object>> _row;
		private Action<string> _onScript;
		public List<string> Scripts { get; } = new List<string>();

		public SqlServerStandIn(int port, List<KeyValuePair<string, object>> row, Action<string> onScript = null)
		{
			_listener = new TcpListener(IPAddress.Loopback, port);
			_row = row;
			_onScript = onScript;
		}

		public static void Main(string[] args)
		{
			List<KeyValuePair<string, object>> row = new List<KeyValuePair<string, object>>();
			foreach (string pair in args.Skip(1))
			{
				int split = pair.IndexOf('=');
				string value = pair.Substring(split + 1);
				int number;
				object column = int.TryParse(value, out number) ? number : value.StartsWith("@") ? File.ReadAllBytes(value.Substring(1)) : value;
				row.Add(new KeyValuePair<string, object>(pair.Substring(0, split), column));
			}
			SqlServerStandIn server = new SqlServerStandIn(int.Parse(args[0]), row, Console.WriteLine);
			Console.WriteLine("Listening on 127.0.0.1," + server.Start());
			Thread.Sleep(Timeout.Infinite);
		}

		public int Start()
		{
			_listener.Start();
			new Thread(Accept) { IsBackground = true }.Start();
			return ((IPEndPoint)_listener.LocalEndpoint).Port;
		}

		private void Accept()
		{
			while (true)
			{
				TcpClient client = _listener.AcceptTcpClient();
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		private void Serve(TcpClient client)
		{
			using (client)
			using (NetworkStream stream = client.GetStream())
			{
				try
				{
					byte type;
					byte[] message;
					// Packet types other than these three, such as RPC requests or attention
					// signals, get no reply from this stub, while SQL Server answers them.
					while (ReadMessage(stream, out type, out message))
					{
						if (type == 0x12)
						{
							Send(stream, _preLoginReply);
						}
						else if (type == 0x10)
						{
							// Any login is answered with success, with no check of user or
							// password, unlike SQL Server, which refuses a wrong login.
							Send(stream, LoginReply());
						}
						else if (type == 0x01)
						{
							int headersLength = BitConverter.ToInt32(message, 0);
							string script = Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength);
							lock (Scripts)
							{
								Scripts.Add(script);
							}
							_onScript?.Invoke(script);
							Send(stream, Answer());
						}
					}
				}
				catch (IOException)
				{
				}
			}
		}

		private static bool ReadMessage(Stream stream, out byte type, out byte[] message)
		{
			MemoryStream body = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			message = null;
			do
			{
				if (stream.ReadAtLeast(header, 8, false) < 8)
				{
					return false;
				}
				type = header[0];
				byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
				stream.ReadExactly(data);
				body.Write(data);
			}
			while ((header[1] & 0x01) == 0);
			message = body.ToArray();
			return true;
		}

		private static void Send(Stream stream, byte[] payload)
		{
			int offset = 0;
			byte packetId = 1;
			do
			{
				int length = Math.Min(payload.Length - offset, _packetSize - 8);
				byte status = (byte)(offset + length == payload.Length ? 0x01 : 0x00);
				stream.Write(new byte[] { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
				stream.Write(payload, offset, length);
				offset += length;
			}
			while (offset < payload.Length);
		}

		private static byte[] LoginReply()
		{
			MemoryStream tokens = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(tokens);
			string program = "SqlServerStandIn";
			// LOGINACK: interface 1, TDS 7.4, program name, version 13.0.4001; then DONE.
			writer.Write((byte)0xAD);
			writer.Write((ushort)(1 + 4 + 1 + 2 * program.Length + 4));
			writer.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04, (byte)program.Length });
			writer.Write(Encoding.Unicode.GetBytes(program));
			writer.Write(new byte[] { 13, 0, 0x0F, 0xA1 });
			WriteDone(writer, 0x00, 0);
			return tokens.ToArray();
		}

		private byte[] Answer()
		{
			MemoryStream tokens = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(tokens);
			if (_row.Count == 0)
			{
				WriteDone(writer, 0x00, 0);
				return tokens.ToArray();
			}
			writer.Write((byte)0x81);
			writer.Write((ushort)_row.Count);
			foreach (KeyValuePair<string, object> column in _row)
			{
				// User type 0, flags: nullable; then INTN(4), NVARCHAR(8000) with its collation, or BIGVARBINARY(8000).
				writer.Write((uint)0);
				writer.Write((ushort)0x0001);
				if (column.Value is int)
				{
					writer.Write(new byte[] { 0x26, 4 });
				}
				else if (column.Value is string)
				{
					writer.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
				}
				else
				{
					writer.Write(new byte[] { 0xA5, 0x40, 0x1F });
				}
				writer.Write((byte)column.Key.Length);
				writer.Write(Encoding.Unicode.GetBytes(column.Key));
			}
			writer.Write((byte)0xD1);
			foreach (KeyValuePair<string, object> column in _row)
			{
				if (column.Value is int)
				{
					writer.Write((byte)4);
					writer.Write((int)column.Value);
				}
				else
				{
					byte[] data = column.Value as byte[] ?? Encoding.Unicode.GetBytes((string)column.Value);
					writer.Write((ushort)data.Length);
					writer.Write(data);
				}
			}
			WriteDone(writer, 0x10, 1);
			return tokens.ToArray();
		}

		private static void WriteDone(BinaryWriter writer, ushort status, long rowCount)
		{
			writer.Write((byte)0xFD);
			writer.Write(status);
			writer.Write((ushort)0xC1);
			writer.Write(rowCount);
		}
	}
}
