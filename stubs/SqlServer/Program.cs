/*
 * A stand-in for SQL Server, not the real server, with only what Security uses: a TDS listener on
 * localhost:1433 that answers PRELOGIN without encryption, takes any LOGIN7 (the integrated
 * sign-in token is accepted unchecked) with LOGINACK and DONE, and runs the RPC sp_password on the
 * logins kept in a state file of login=password lines, named as the first argument. An unknown
 * procedure or login gets an ERROR token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

internal static class Program
{
	private static readonly object stateLock = new object();

	private static string statePath;

	private static void Main(string[] args)
	{
		statePath = args[0];
		TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
		listener.Start();
		Console.WriteLine("SQL Server stand-in listening on localhost:1433");
		while (true)
		{
			TcpClient client = listener.AcceptTcpClient();
			new Thread(() => Serve(client)) { IsBackground = true }.Start();
		}
	}

	private static void Serve(TcpClient client)
	{
		using (client)
		using (NetworkStream stream = client.GetStream())
		{
			try
			{
				byte type;
				byte[] message;
				while ((message = ReadMessage(stream, out type)) != null)
				{
					if (type == 0x12)
						Send(stream, PreLoginReply());
					else if (type == 0x10)
						Send(stream, Tokens(Collation(), LoginAck(), Done(0)));
					else if (type == 0x03)
						Send(stream, RunProcedure(message));
					else
						Send(stream, Tokens(Error(40000, "Only sp_password is served here."), Done(2)));
				}
			}
			catch (IOException)
			{
			}
		}
	}

	/// <summary>
	/// Joins the packets of one message until the end-of-message status bit; null when the client
	/// has closed the connection.
	/// </summary>
	private static byte[] ReadMessage(Stream stream, out byte type)
	{
		MemoryStream message = new MemoryStream();
		byte[] header = new byte[8];
		type = 0;
		do
		{
			if (!ReadFully(stream, header))
				return null;
			type = header[0];
			byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
			if (!ReadFully(stream, body))
				return null;
			message.Write(body, 0, body.Length);
		}
		while ((header[1] & 1) == 0);
		return message.ToArray();
	}

	private static bool ReadFully(Stream stream, byte[] buffer)
	{
		for (int done = 0, read; done < buffer.Length; done += read)
		{
			read = stream.Read(buffer, done, buffer.Length - done);
			if (read == 0)
				return false;
		}
		return true;
	}

	private static void Send(Stream stream, byte[] body)
	{
		int length = body.Length + 8;
		stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
		stream.Write(body, 0, body.Length);
	}

	/// <summary>
	/// Options VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID and MARS (off), each as
	/// token, big-endian offset and length, then 0xFF and their data.
	/// </summary>
	private static byte[] PreLoginReply()
	{
		byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
		MemoryStream reply = new MemoryStream();
		int offset = options.Length * 5 + 1;
		for (int token = 0; token < options.Length; token++)
		{
			reply.Write(new byte[] { (byte)token, (byte)(offset >> 8), (byte)offset, 0, (byte)options[token].Length }, 0, 5);
			offset += options[token].Length;
		}
		reply.WriteByte(0xFF);
		foreach (byte[] data in options)
			reply.Write(data, 0, data.Length);
		return reply.ToArray();
	}

	/// <summary>
	/// Reads ALL_HEADERS, the procedure name, the option flags and the NVARCHAR parameters, then
	/// sets the new password of the login named by @loginame.
	/// </summary>
	private static byte[] RunProcedure(byte[] message)
	{
		int pos = BitConverter.ToInt32(message, 0);
		int nameLength = BitConverter.ToUInt16(message, pos);
		string procedure = nameLength == 0xFFFF ? "#" + BitConverter.ToUInt16(message, pos + 2) : Encoding.Unicode.GetString(message, pos + 2, nameLength * 2);
		pos += (nameLength == 0xFFFF ? 4 : 2 + nameLength * 2) + 2;
		Dictionary<string, string> parameters = new Dictionary<string, string>();
		while (pos < message.Length)
		{
			string name = Encoding.Unicode.GetString(message, pos + 1, message[pos] * 2);
			pos += 1 + message[pos] * 2 + 1;
			if (message[pos] != 0xE7)
				return Tokens(Error(8016, "Parameter " + name + " is not nvarchar."), Done(2));
			int size = BitConverter.ToUInt16(message, pos + 8);
			pos += 10;
			parameters[name] = size == 0xFFFF ? null : Encoding.Unicode.GetString(message, pos, size);
			pos += size == 0xFFFF ? 0 : size;
		}
		if (!string.Equals(procedure, "sp_password", StringComparison.OrdinalIgnoreCase))
			return Tokens(Error(2812, "Could not find stored procedure '" + procedure + "'."), Done(2));
		string login;
		parameters.TryGetValue("@loginame", out login);
		lock (stateLock)
		{
			string[] lines = File.ReadAllLines(statePath);
			int index = Array.FindIndex(lines, line => line.StartsWith(login + "="));
			if (login == null || index < 0)
				return Tokens(Error(15151, "Cannot alter the login '" + login + "', because it does not exist or you do not have permission."), Done(2));
			string password;
			parameters.TryGetValue("@new", out password);
			lines[index] = login + "=" + password;
			File.WriteAllLines(statePath, lines);
		}
		return Tokens(Done(0));
	}

	/// <summary>
	/// ENVCHANGE of the default collation (Latin1_General, case-insensitive), which the client
	/// writes into its string parameters.
	/// </summary>
	private static byte[] Collation()
	{
		return Token(0xE3, new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
	}

	private static byte[] LoginAck()
	{
		byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
		MemoryStream body = new MemoryStream();
		body.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) }, 0, 6);
		body.Write(name, 0, name.Length);
		body.Write(new byte[] { 16, 0, 0, 0 }, 0, 4);
		return Token(0xAD, body.ToArray());
	}

	/// <summary>
	/// ERROR token with class 16, which the client raises as SqlException.
	/// </summary>
	private static byte[] Error(int number, string text)
	{
		byte[] message = Encoding.Unicode.GetBytes(text);
		byte[] server = Encoding.Unicode.GetBytes("localhost");
		MemoryStream body = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(body);
		writer.Write(number);
		writer.Write(new byte[] { 1, 16 });
		writer.Write((ushort)text.Length);
		writer.Write(message);
		writer.Write((byte)(server.Length / 2));
		writer.Write(server);
		writer.Write((byte)0);
		writer.Write(1);
		writer.Flush();
		return Token(0xAA, body.ToArray());
	}

	private static byte[] Token(byte token, byte[] body)
	{
		byte[] result = new byte[body.Length + 3];
		result[0] = token;
		result[1] = (byte)body.Length;
		result[2] = (byte)(body.Length >> 8);
		body.CopyTo(result, 3);
		return result;
	}

	/// <summary>
	/// DONE token: status (2 marks an error), current command and an 8-byte row count.
	/// </summary>
	private static byte[] Done(ushort status)
	{
		byte[] done = new byte[13];
		done[0] = 0xFD;
		done[1] = (byte)status;
		return done;
	}

	private static byte[] Tokens(params byte[][] tokens)
	{
		MemoryStream body = new MemoryStream();
		foreach (byte[] token in tokens)
			body.Write(token, 0, token.Length);
		return body.ToArray();
	}

}
