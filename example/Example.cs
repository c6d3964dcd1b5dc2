// Does the host program's part: opens the plug-in, shows its settings dialog, tunes it to each
// frequency given on the command line (Hz) and prints what samples came back.
using System;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

using SDRSharp.kinetic;

class Example
{
    /// <summary>
    /// Guards sampleCount and peakMagnitude, which the sample callback adds to and the loop below
    /// prints and resets.
    /// </summary>
    static readonly object samplesLock = new object();
    static long sampleCount;
    static double peakMagnitude;

    /// <summary>
    /// Windows Forms needs a single-threaded apartment for the settings dialog shown below.
    /// </summary>
    [STAThread]
    static unsafe int Main(string[] args)
    {
        using (var io = new kineticIO())
        {
            io.Open();
            io.ShowSettingGUI(null);
            Console.WriteLine("Sample rate: " + io.Samplerate);
            try
            {
                for (int n = 0; n < args.Length; n++)
                {
                    io.Frequency = long.Parse(args[n]);
                    // Streaming starts only once, on the first frequency, and later arguments just
                    // retune the running stream.
                    if (n == 0)
                        io.Start((sender, data, count) =>
                        {
                            lock (samplesLock)
                            {
                                sampleCount += count;
                                // Keeps the largest I/Q magnitude seen, so Real 0.3 and Imag 0.4
                                // give 0.5.
                                for (int i = 0; i < count; i++)
                                    peakMagnitude = Math.Max(peakMagnitude, Math.Sqrt(data[i].Real * data[i].Real + data[i].Imag * data[i].Imag));
                            }
                        });
                    // Waits two seconds per frequency while pumping window messages, so the
                    // settings dialog stays usable.
                    for (var until = DateTime.Now.AddSeconds(2); DateTime.Now < until; Thread.Sleep(10))
                        Application.DoEvents();
                    lock (samplesLock)
                    {
                        // Each line covers only the samples counted since the last reset, because
                        // both totals are zeroed right after printing.
                        Console.WriteLine(args[n] + " Hz: " + sampleCount + " samples, peak magnitude " + peakMagnitude.ToString("0.000"));
                        sampleCount = 0;
                        peakMagnitude = 0;
                    }
                }
            }
            catch (SocketException e)
            {
                // A socket failure raised anywhere in the loop ends the run with exit code 1.
                Console.Error.WriteLine("Cannot reach the receiver: " + e.Message);
                io.Stop();
                return 1;
            }
            io.Stop();
            io.Close();
        }
        return 0;
    }
}
