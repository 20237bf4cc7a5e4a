/*
 * Tests the call upload against a TCP server on the loopback interface. The helper points the
 * remote settings at a free port, accepts one connection, reads one packet by the size in its
 * header and answers with 12 zero bytes; the parser then walks every field and checks that no byte
 * is left over. The cases are a missed incoming call with a recording, an outgoing call without
 * one, and a port where nothing listens.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FenbeLio.Model.CallDb;
using FenbeLio.Properties;
using FenbeLio.Tools;
using Xunit;

namespace FenbeLio.Tests
{
    public class RemoteUploadTests
    {
        /// <summary>
        /// Uploads the call to a listener on this machine, named by the settings, and returns the
        /// packet it received after answering it.
        /// </summary>
        private static byte[] Upload(CallInfo callInfo)
        {
            TcpListener listener = ListenForUpload();
            // The server task starts before UploadRecord so there is something to accept; it hands
            // back the packet only after writing its answer.
            Task<byte[]> server = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    byte[] head = ReadExactly(stream, 8);
                    // Bytes 4 to 7 of the head hold the whole packet's size, so the rest is that
                    // size less the eight bytes already read.
                    byte[] packet = head.Concat(ReadExactly(stream, BitConverter.ToInt32(head, 4) - 8)).ToArray();
                    // Twelve zero bytes are written as the server's answer before the connection
                    // closes.
                    stream.Write(new byte[12], 0, 12);
                    return packet;
                }
            });
            try
            {
                RemoteUpload.UploadRecord(callInfo);
                // Waits at most ten seconds, so a stuck upload fails the test instead of hanging
                // it.
                Assert.True(server.Wait(10000));
                return server.Result;
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Starts a listener on a free port of this machine and points the upload settings at it.
        /// </summary>
        private static TcpListener ListenForUpload()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Settings.Default.RemoteAddress = "127.0.0.1";
            // The port is stored as text; it is the one the system chose for the listener.
            Settings.Default.RemotePort = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            return listener;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = stream.Read(data, read, count - read);
                // A zero read means the sender closed before count bytes arrived, which fails the
                // test.
                Assert.True(n > 0);
                read += n;
            }
            return data;
        }

        private sealed class Packet
        {
            public byte[] Mark;
            public int Size;
            public ushort PacketType;
            public string DeviceName;
            public string ChannelName;
            public double StartDateTime;
            public int Length;
            public short RingType;
            public string PhoneFrom;
            public string PhoneTo;
            public string FileName;
            public byte IsBodyFileExist;
            public byte[] BodyFile;
        }

        /// <summary>
        /// Reads the fields in the order of RemoteUpload.GetBytes, to the last byte.
        /// </summary>
        private static Packet Parse(byte[] data)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(data));
            // Each text field is one length byte followed by that many bytes in the given
            // encoding, so it holds at most 255 bytes.
            Func<Encoding, string> readText = encoding => encoding.GetString(reader.ReadBytes(reader.ReadByte()));
            Packet packet = new Packet();
            packet.Mark = reader.ReadBytes(4);
            packet.Size = reader.ReadInt32();
            packet.PacketType = reader.ReadUInt16();
            reader.ReadBytes(16 + 4);
            packet.DeviceName = readText(Encoding.ASCII);
            reader.ReadInt16();
            packet.ChannelName = readText(Encoding.Unicode);
            packet.StartDateTime = reader.ReadDouble();
            packet.Length = reader.ReadInt32();
            packet.RingType = reader.ReadInt16();
            packet.PhoneFrom = readText(Encoding.ASCII);
            packet.PhoneTo = readText(Encoding.ASCII);
            // Two further text fields are expected to be empty in both calls tested.
            Assert.Equal("", readText(Encoding.ASCII));
            Assert.Equal("", readText(Encoding.ASCII));
            reader.ReadBytes(2 + 1);
            packet.FileName = readText(Encoding.ASCII);
            reader.ReadByte();
            Assert.Equal(0, reader.ReadInt32());
            reader.ReadInt32();
            packet.IsBodyFileExist = reader.ReadByte();
            // The body is prefixed by its length as an unsigned 32-bit count.
            packet.BodyFile = reader.ReadBytes((int)reader.ReadUInt32());
            // Ending exactly on the last byte shows the parser and the packet agree on every
            // field.
            Assert.Equal(data.Length, reader.BaseStream.Position);
            return packet;
        }

        [Fact]
        public void MissedIncomingCallIsSentWithItsRecording()
        {
            string recordFile = Path.Combine(Path.GetTempPath(), "2026-12-13_10-20-30_+79120000002_in.wav");
            File.WriteAllBytes(recordFile, new byte[] { 1, 2, 3, 4, 5 });
            DateTime date = new DateTime(2026, 12, 13, 10, 20, 30);

            byte[] data = Upload(new CallInfo { ModemName = "Модем 1", DateTime = date, Duration = TimeSpan.FromSeconds(75), CallType = CallType.Incoming, CallResult = CallResult.Missed, LocalPhone = "+79120000001", RemotePhone = "+79120000002", RecordFilePath = recordFile });
            Packet packet = Parse(data);

            // The marker holds the size in network byte order.
            Assert.Equal(BitConverter.GetBytes(data.Length).Reverse(), packet.Mark);
            Assert.Equal(data.Length, packet.Size);
            Assert.Equal(1, packet.PacketType);
            Assert.Equal(Environment.MachineName, packet.DeviceName);
            Assert.Equal("Модем 1", packet.ChannelName);
            // StartDateTime is an OLE Automation date, a double counting days, which converts back
            // to the exact second.
            Assert.Equal(date, DateTime.FromOADate(packet.StartDateTime));
            Assert.Equal(75, packet.Length);
            // The test expects 4 for a missed incoming call; the outgoing case below expects 2.
            Assert.Equal(4, packet.RingType);
            // For an incoming call the remote phone is the sender and the local phone the
            // receiver; the outgoing case swaps them.
            Assert.Equal("+79120000002", packet.PhoneFrom);
            Assert.Equal("+79120000001", packet.PhoneTo);
            // Only the prefix built from the call time and the extension are checked, not the
            // middle of the name.
            Assert.StartsWith("2026-12-13_10-20-30_", packet.FileName);
            Assert.EndsWith(".wav", packet.FileName);
            Assert.Equal(1, packet.IsBodyFileExist);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, packet.BodyFile);
        }

        [Fact]
        public void OutgoingCallWithoutRecordingIsSentFromTheLocalPhone()
        {
            // No RecordFilePath is set, so the file name is empty and the body has no bytes.
            Packet packet = Parse(Upload(new CallInfo { ModemName = "Модем 1", DateTime = DateTime.Now, CallType = CallType.Outgoing, CallResult = CallResult.Rejected, LocalPhone = "+79120000001", RemotePhone = "+79120000002" }));

            Assert.Equal(2, packet.RingType);
            Assert.Equal("+79120000001", packet.PhoneFrom);
            Assert.Equal("+79120000002", packet.PhoneTo);
            Assert.Equal("", packet.FileName);
            Assert.Equal(0, packet.IsBodyFileExist);
            Assert.Empty(packet.BodyFile);
        }

        [Fact]
        public void UploadToAPortWhereNothingListensReturns()
        {
            // Stopping the listener at once leaves the settings naming a port where nothing
            // listens.
            ListenForUpload().Stop();

            // Passes when UploadRecord returns without throwing; there is no assertion.
            RemoteUpload.UploadRecord(new CallInfo { ModemName = "Модем 1", DateTime = DateTime.Now, CallType = CallType.Incoming, CallResult = CallResult.Accepted });
        }
    }
}
