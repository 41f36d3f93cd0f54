// Stand-in for the CMSP SQL Server database, not SQL Server itself: it speaks just enough TDS for
// System.Data.SqlClient to log in (no TLS, no password check) and call the stored procedure
// GetIntegrationSystemMessage, which it answers from the rows of a CSV table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CmspDatabase
{
    public static class CmspDatabaseServer
    {
        private const string ProcedureName = "GetIntegrationSystemMessage";

        /// <summary>
        /// Collation sent at login and with the nvarchar column: 0x0409, sort id 52.
        /// </summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        /// <summary>
        /// Arguments: the port to listen on at 127.0.0.1 and the path of the table file.
        /// </summary>
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("CmspDatabase stand-in listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Reads the table (a header line, then IntegrationSystemId,ErrorCode,CmspMessageId,DisplayTypeId,
        /// an empty field being NULL) and starts listening on 127.0.0.1 in the background.
        /// </summary>
        public static void Start(int port, string tablePath)
        {
            List<string[]> table = File.ReadAllLines(tablePath).Skip(1)
                .Where(line => line.Length > 0)
                .Select(line => line.Split(',').Select(field => field.Length == 0 ? null : field).ToArray())
                .ToList();
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client, table)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private static void Serve(TcpClient client, List<string[]> table)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte[] message;
                    while ((message = ReadMessage(stream, out byte type)) != null)
                    {
                        if (type == 0x12)
                        {
                            // PRELOGIN: one option, ENCRYPTION, answered "not supported".
                            Send(stream, new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                        }
                        else if (type == 0x10)
                        {
                            Send(stream, LoginReply());
                        }
                        else if (type == 0x03)
                        {
                            Send(stream, RpcReply(message, table));
                        }
                        else
                        {
                            throw new InvalidDataException("unsupported TDS message type " + type);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("CmspDatabase: connection closed: " + ex.Message);
            }
        }

        /// <summary>
        /// Joins packets until the one marked last; returns null when the client has closed.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    return null;
                }
                type = header[0];
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(payload);
                message.Write(payload);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static void Send(Stream stream, byte[] payload)
        {
            int length = payload.Length + 8;
            byte[] header = { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 };
            stream.Write(header);
            stream.Write(payload);
        }

        private static byte[] LoginReply()
        {
            MemoryStream reply = new MemoryStream();
            // LOGINACK: interface 1, TDS version 7.4 (big-endian), empty program name, program version.
            reply.Write(new byte[] { 0xAD, 0x0A, 0x00, 0x01, 0x74, 0x00, 0x00, 0x04, 0x00, 0x0F, 0x00, 0x00, 0x00 });
            // ENVCHANGE collation: new value of 5 bytes, old value empty.
            reply.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
            reply.Write(Collation);
            reply.WriteByte(0x00);
            WriteDone(reply, 0xFD, 0x0000, 0);
            return reply.ToArray();
        }

        /// <summary>
        /// Answers the procedure with the table rows whose IntegrationSystemId and ErrorCode equal
        /// the parameters, in file order; a NULL parameter matches no row.
        /// </summary>
        private static byte[] RpcReply(byte[] request, List<string[]> table)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(request), Encoding.Unicode);
            reader.BaseStream.Position = reader.ReadInt32();
            string procedure = new string(reader.ReadChars(reader.ReadUInt16()));
            if (procedure != ProcedureName)
            {
                throw new InvalidDataException("unknown procedure " + procedure);
            }
            reader.ReadUInt16();
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            while (reader.BaseStream.Position < request.Length)
            {
                string name = new string(reader.ReadChars(reader.ReadByte()));
                reader.ReadByte();
                parameters[name] = ReadValue(reader);
            }

            string systemId = parameters["@IntegrationSystemId"];
            string errorCode = parameters["@ErrorCode"];
            string[][] rows = table
                .Where(row => systemId != null && errorCode != null && int.Parse(row[0]) == int.Parse(systemId) && row[1] == errorCode)
                .ToArray();

            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            // COLMETADATA: two nullable columns, CmspMessageId nvarchar(4000) and DisplayTypeId int.
            writer.Write((byte)0x81);
            writer.Write((ushort)2);
            writer.Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00, 0xE7, 0x40, 0x1F });
            writer.Write(Collation);
            WriteName(writer, "CmspMessageId");
            writer.Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00, 0x26, 0x04 });
            WriteName(writer, "DisplayTypeId");
            foreach (string[] row in rows)
            {
                writer.Write((byte)0xD1);
                if (row[2] == null)
                {
                    writer.Write((ushort)0xFFFF);
                }
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes(row[2]);
                    writer.Write((ushort)text.Length);
                    writer.Write(text);
                }
                if (row[3] == null)
                {
                    writer.Write((byte)0);
                }
                else
                {
                    writer.Write((byte)4);
                    writer.Write(int.Parse(row[3]));
                }
            }
            writer.Flush();
            WriteDone(reply, 0xFE, 0x0010, rows.Length);
            return reply.ToArray();
        }

        /// <summary>
        /// Reads one parameter value of the two types the procedure takes: int (INTN) and nvarchar.
        /// </summary>
        private static string ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type == 0x26)
            {
                reader.ReadByte();
                return reader.ReadByte() == 0 ? null : reader.ReadInt32().ToString();
            }
            if (type == 0xE7)
            {
                reader.ReadUInt16();
                reader.ReadBytes(5);
                ushort length = reader.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
            }
            throw new InvalidDataException("unsupported parameter type " + type);
        }

        private static void WriteName(BinaryWriter writer, string name)
        {
            writer.Write((byte)name.Length);
            writer.Write(Encoding.Unicode.GetBytes(name));
        }

        private static void WriteDone(Stream stream, byte token, ushort status, long rowCount)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rowCount);
            writer.Flush();
        }
    }
}
