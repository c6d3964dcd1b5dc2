/*
 * Tests kineticIO by standing in for the receiver on the other end of its TCP connection. Start
 * tunes and starts the plug-in, then accepts its connection; AssertTuning and ReadRegisterWrite
 * undo the framing of what it writes and check each register write, while SendIQ, Frame and Send
 * feed it framed I/Q packets. The plug-in's sample callback copies each packet into _packets under
 * a lock, and WaitForPackets polls that list from the test thread. Start must run before anything
 * that reads or writes _stream.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

using SDRSharp.Radio;
using Xunit;

namespace SDRSharp.kinetic.Tests
{
    /// <summary>
    /// Drives kineticIO as the host does, with this class's listener on 127.0.0.1 as the
    /// receiver's end (App.config points the dialog at it). The tests share that port, so they
    /// stay in this one class, which xunit runs one test at a time.
    /// </summary>
    public class KineticIOTests : IDisposable
    {
        const byte DLE = 0x10;
        const byte STX = 0x02;
        const byte ETX = 0x03;

        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, int.Parse(ConfigurationManager.AppSettings["HostPort"]));
        readonly kineticIO _io = new kineticIO();
        readonly List<Complex[]> _packets = new List<Complex[]>();
        TcpClient _client;
        NetworkStream _stream;

        public KineticIOTests()
        {
            // Listening starts before any test calls Start, so the plug-in's connection waits in
            // the backlog until Start accepts it.
            _listener.Start();
            _io.Open();
        }

        public void Dispose()
        {
            // The receiver's end closes first, so the plug-in's receive loop returns and sees Stop.
            _client?.Close();
            _io.Stop();
            _io.Dispose();
            _listener.Stop();
        }

        [Fact]
        public void StartTunesWithTheCorrectionAndSampleWidth()
        {
            Start(100000000);
            // The expected value is the requested frequency times (1 + ppm / 1,000,000) for a
            // correction of -120 ppm: 100000000 × 0.99988 = 99988000.
            AssertTuning(99988000, 16);
        }

        [Fact]
        public void DecodesIQPacketsOfEachSampleWidthChosenOnTheDialog()
        {
            Start(100000000);
            AssertTuning(99988000, 16);
            SendIQ(0xFF, 0x7F, 0x00, 0x80);
            // Samples scale by 1/32768: bytes FF 7F give 0x7FFF, or 32767/32768, and 00 80 give
            // 0x8000, read as -32768, or -1.
            Assert.Equal(new[] { C(32767 / 32768f, -1f) }, WaitForPackets(1)[0]);

            // Choosing an item fires SelectedIndexChanged, which stores the width and retunes, so
            // a fresh tuning of three writes follows.
            Find<ComboBox>("sampleBits").SelectedItem = 12;
            AssertTuning(99988000, 12);
            SendIQ(0x34, 0x12, 0xAB);
            Assert.Equal(new[] { C(0x2340 / 32768f, (0xAB10 - 65536) / 32768f) }, WaitForPackets(2)[1]);

            Find<ComboBox>("sampleBits").SelectedItem = 8;
            AssertTuning(99988000, 8);
            SendIQ(0x80, 0x7F, 0x01, 0xFF);
            // Each 8-bit byte moves to the top byte: 0x80 gives -32768, or -1, and 0xFF gives
            // -0x0100.
            Assert.Equal(new[] { C(-1f, 0x7F00 / 32768f), C(0x0100 / 32768f, -0x0100 / 32768f) }, WaitForPackets(3)[2]);
        }

        [Fact]
        public void EditingTheCorrectionOnTheDialogRetunes()
        {
            Start(100000000);
            AssertTuning(99988000, 16);
            Find<NumericUpDown>("freqCorrection").Value = 10;
            // 100000000 × (1 + 10 / 1,000,000) = 100001000.
            AssertTuning(100001000, 16);
            Assert.Equal(10, _io.FrequencyCorrection);
        }

        [Fact]
        public void StopEndsTheStreamAndClosesTheConnection()
        {
            Start(100000000);
            AssertTuning(99988000, 16);
            var streaming = new ManualResetEvent(true);
            var sender = new Thread(() =>
            {
                try
                {
                    while (streaming.WaitOne(0))
                        SendIQ(0, 0, 0, 0);
                }
                catch (IOException) { }
            });
            sender.Start();
            // At least one packet must arrive before Stop, so the later count shows that delivery
            // stopped rather than never began.
            WaitForPackets(1);

            _io.Stop();
            int count = WaitForPackets(0).Length;
            streaming.Reset();
            sender.Join();
            Thread.Sleep(200);
            // Packets sent after Stop must not reach the callback; the 200 ms wait gives any late
            // delivery time to show.
            Assert.Equal(count, WaitForPackets(0).Length);

            // The plug-in's end is closed: the read gives the end of the stream, or a reset where
            // samples were still unread there.
            int read = -1;
            var error = Record.Exception(() => read = _stream.Read(new byte[1], 0, 1));
            Assert.True(error == null ? read == 0 : ((SocketException)error.InnerException).SocketErrorCode == SocketError.ConnectionReset, error?.ToString());
        }

        [Fact]
        public void FramingDoublesDLEAndDropsAllButWholeFrames()
        {
            _io.FrequencyCorrection = 0;
            // Every byte of 0x10101010 is DLE, so each frequency write carries doubled DLEs that
            // ReadRegisterWrite must undo; a correction of 0 keeps the tuned value equal to this
            // one.
            Start(0x10101010);
            AssertTuning(0x10101010, 16);

            SendIQ(DLE, DLE, 0x00, 0x00);
            // Stray bytes with no DLE STX before them, a frame with only the type, and a 4100-byte
            // frame must give no packet, as the count of 2 asserts.
            Send(new byte[] { 0x01, 0x02, DLE, ETX, 0x59, 0x00 });
            Send(Frame(new byte[] { 0x59 }));
            Send(Frame(new byte[4100].Select((b, i) => (byte)(i == 0 ? 0x59 : 0))));
            SendIQ(0x00, 0x40, 0x00, 0xC0);

            var packets = WaitForPackets(2);
            Assert.Equal(2, packets.Length);
            Assert.Equal(new[] { C(0x1010 / 32768f, 0) }, packets[0]);
            Assert.Equal(new[] { C(0.5f, -0.5f) }, packets[1]);
        }

        unsafe void Start(long frequency)
        {
            _io.Frequency = frequency;
            _io.Start((sender, data, count) =>
            {
                // The callback runs on the plug-in's thread, so the copy is taken here and added
                // under the lock.
                var samples = new Complex[Math.Max(count, 0)];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = data[i];
                lock (_packets)
                    _packets.Add(samples);
            });
            _client = _listener.AcceptTcpClient();
            _stream = _client.GetStream();
            // A missing write fails the read after 5 seconds instead of hanging the test.
            _stream.ReadTimeout = 5000;
        }

        T Find<T>(string name) where T : Control
        {
            _io.ShowSettingGUI(null);
            return (T)Application.OpenForms.OfType<kineticControllerDialog>().Single().Controls.Find(name, true).Single();
        }

        static Complex C(float real, float imag)
        {
            return new Complex { Real = real, Imag = imag };
        }

        Complex[][] WaitForPackets(int count)
        {
            // Polls every 10 ms and gives up after about 5 seconds, returning a copy of whatever
            // has arrived; a count of 0 returns at once.
            for (int wait = 0; ; wait += 10)
            {
                lock (_packets)
                    if (_packets.Count >= count || wait > 5000)
                        return _packets.ToArray();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Reads the three register writes that one tuning sends: tuner and SDR centre frequency
        /// (with the fixed 8 MHz value on the tuner), then the I/Q config.
        /// </summary>
        void AssertTuning(uint hz, int bits)
        {
            var frequency = BitConverter.GetBytes(hz);
            // After the four frequency bytes, 00 12 7A 00 is 0x007A1200, the fixed 8000000 Hz.
            Assert.Equal(frequency.Concat(new byte[] { 0x00, 0x12, 0x7A, 0x00, 0xFF }), ReadRegisterWrite(3, 0x10));
            Assert.Equal(frequency.Concat(new byte[] { 0x00, 0x03 }), ReadRegisterWrite(4, 0x00));
            // Device reads the width from the low seven bits, so 16 bits is sent as 0x90.
            Assert.Equal(new[] { (byte)(0x80 + bits) }, ReadRegisterWrite(1, 0x87));
        }

        /// <summary>
        /// Reads one register-write frame, checks its header after the tag and gives its data.
        /// </summary>
        byte[] ReadRegisterWrite(int group, int register)
        {
            var frame = new List<byte>();
            Assert.Equal(new[] { DLE, STX }, new[] { ReadByte(), ReadByte() });
            for (byte b = ReadByte(); ; b = ReadByte())
            {
                // DLE DLE leaves the second DLE in b to be added; DLE ETX ends the frame.
                if (b == DLE && (b = ReadByte()) == ETX)
                    break;
                frame.Add(b);
            }
            // The two checksum bytes are read and not checked.
            ReadByte();
            ReadByte();
            int dataLength = frame.Count - 12;
            // The 12-byte header is type, tag, opcode 0x01, a zero byte and four 16-bit fields;
            // the tag at index 1 is skipped, and only the low byte of each field is compared.
            Assert.Equal(new byte[] { 0x54, 0x01, 0, (byte)register, 0, 0, 0, (byte)group, 0, (byte)dataLength, 0 }, frame.Take(12).Where((b, i) => i != 1));
            return frame.Skip(12).ToArray();
        }

        byte ReadByte()
        {
            int b = _stream.ReadByte();
            Assert.NotEqual(-1, b);
            return (byte)b;
        }

        void SendIQ(params byte[] samples)
        {
            // Type 0x59, then the 8-byte header as Device sends it.
            Send(Frame(new byte[] { 0x59, 0, 0, 0, 0, 0, 0, 0, 0 }.Concat(samples)));
        }

        /// <summary>
        /// Frames as the receiver does: DLE STX, the type and data with each DLE doubled, DLE ETX
        /// and two checksum bytes.
        /// </summary>
        static IEnumerable<byte> Frame(IEnumerable<byte> body)
        {
            return new[] { DLE, STX }.Concat(body.SelectMany(b => b == DLE ? new[] { DLE, DLE } : new[] { b })).Concat(new byte[] { DLE, ETX, 0, 0 });
        }

        void Send(IEnumerable<byte> bytes)
        {
            var data = bytes.ToArray();
            _stream.Write(data, 0, data.Length);
        }
    }
}
