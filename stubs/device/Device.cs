// A plain stand-in for the receiver, a device that is not here. It listens on 127.0.0.1 at the
// port given on its command line, prints the tuning that the plug-in's register writes carry, and
// streams I/Q packets of a tone in the sample width last configured until the plug-in disconnects.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

class Device
{
    const byte DLE = 0x10;
    const byte STX = 0x02;
    const byte ETX = 0x03;

    const double SampleRate = 192000;
    const double ToneHz = 10000;
    const int SamplesPerPacket = 240;

    // No samples go out on a connection until the plug-in has configured their width.
    static volatile int sampleBits;

    static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("Listening on " + listener.LocalEndpoint);
        while (true)
        {
            using (var client = listener.AcceptTcpClient())
            {
                Console.WriteLine("Connected");
                sampleBits = 0;
                var stream = client.GetStream();
                var reader = new Thread(() => ReadFrames(stream)) { IsBackground = true };
                reader.Start();
                try
                {
                    StreamSamples(stream, reader);
                }
                catch (IOException)
                {
                }
                Console.WriteLine("Disconnected");
            }
        }
    }

    /// <summary>
    /// Takes the frames out of what the plug-in sends until it disconnects: DLE STX, the type and
    /// data with each DLE doubled, DLE ETX and two checksum bytes.
    /// </summary>
    static void ReadFrames(NetworkStream stream)
    {
        var frame = new List<byte>();
        bool inFrame = false, afterDLE = false;
        int checksumLeft = 0;
        try
        {
            for (int b; (b = stream.ReadByte()) >= 0; )
            {
                if (checksumLeft > 0)
                {
                    if (--checksumLeft == 0)
                        PrintRegisterWrite(frame.ToArray());
                }
                else if (afterDLE)
                {
                    afterDLE = false;
                    if (b == STX)
                    {
                        inFrame = true;
                        frame.Clear();
                    }
                    else if (b == ETX && inFrame)
                    {
                        inFrame = false;
                        checksumLeft = 2;
                    }
                    else if (b == DLE && inFrame)
                        frame.Add(DLE);
                }
                else if (b == DLE)
                    afterDLE = true;
                else if (inFrame)
                    frame.Add((byte)b);
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// A register access is the type 0x54, then tag, opcode, a zero byte, and register number,
    /// subgroup, group and byte count as 16-bit little-endian, then the data.
    /// </summary>
    static void PrintRegisterWrite(byte[] frame)
    {
        if (frame.Length < 13 || frame[0] != 0x54 || (frame[2] & 0x3) != 0x01)
            return;
        int register = frame[4] | frame[5] << 8;
        int group = frame[8] | frame[9] << 8;
        if (group == 3 && register == 0x10)
            Console.WriteLine("Tuner centre frequency: " + BitConverter.ToUInt32(frame, 12) + " Hz");
        else if (group == 4 && register == 0x00)
            Console.WriteLine("SDR centre frequency: " + BitConverter.ToUInt32(frame, 12) + " Hz");
        else if (group == 1 && register == 0x87)
        {
            sampleBits = frame[12] & 0x7F;
            Console.WriteLine("I/Q config: " + sampleBits + " bits");
        }
    }

    /// <summary>
    /// Once the width is configured, sends packets of a tone at half of full scale, as many as
    /// keep pace with the sample rate, while the plug-in stays connected.
    /// </summary>
    static void StreamSamples(NetworkStream stream, Thread reader)
    {
        while (sampleBits == 0 && reader.IsAlive)
            Thread.Sleep(5);
        var clock = Stopwatch.StartNew();
        long samplesSent = 0;
        double phase = 0;
        while (reader.IsAlive)
        {
            while (samplesSent < clock.Elapsed.TotalSeconds * SampleRate)
            {
                int bits = sampleBits;
                double amplitude = 0.5 * (1 << (bits - 1));
                // The type, then an 8-byte header.
                var packet = new List<byte> { 0x59, 0, 0, 0, 0, 0, 0, 0, 0 };
                for (int n = 0; n < SamplesPerPacket; n++)
                {
                    AddSample(packet, bits, (int)(amplitude * Math.Cos(phase)), (int)(amplitude * Math.Sin(phase)));
                    phase = (phase + 2 * Math.PI * ToneHz / SampleRate) % (2 * Math.PI);
                }
                SendFrame(stream, packet);
                samplesSent += SamplesPerPacket;
            }
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Encodes one sample as the plug-in decodes it: 16 bits as two little-endian values, 12 bits
    /// as two values packed in three bytes, 8 bits as one byte each.
    /// </summary>
    static void AddSample(List<byte> packet, int bits, int i, int q)
    {
        if (bits == 8)
        {
            packet.Add((byte)i);
            packet.Add((byte)q);
        }
        else if (bits == 12)
        {
            packet.Add((byte)i);
            packet.Add((byte)(((i >> 8) & 0x0F) | ((q & 0x0F) << 4)));
            packet.Add((byte)(q >> 4));
        }
        else
        {
            packet.Add((byte)i);
            packet.Add((byte)(i >> 8));
            packet.Add((byte)q);
            packet.Add((byte)(q >> 8));
        }
    }

    static void SendFrame(NetworkStream stream, List<byte> body)
    {
        var frame = new List<byte> { DLE, STX };
        foreach (byte b in body)
        {
            frame.Add(b);
            if (b == DLE)
                frame.Add(DLE);
        }
        frame.AddRange(new byte[] { DLE, ETX, 0, 0 });
        stream.Write(frame.ToArray(), 0, frame.Count);
    }
}
