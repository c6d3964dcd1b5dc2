// A plain stand-in for the host program's radio library, written from the plug-in's calls:
// only the members that the plug-in uses, so that it builds and runs without the host.
using System;
using System.Configuration;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SDRSharp.Radio
{
    public struct Complex
    {
        public float Real;
        public float Imag;
    }

    public unsafe delegate void SamplesAvailableDelegate(object sender, Complex* data, int length);

    public interface IFrontendController
    {
        double FrequencyCorrection { get; set; }
        bool IsOpen { get; }
        bool IsStreaming { get; }
        bool IsSoundCardBased { get; }
        long Frequency { get; set; }
        string SoundCardHint { get; }
        double Samplerate { get; }
        void Open();
        void ShowSettingGUI(IWin32Window parent);
        void HideSettingGUI();
        void Start(SamplesAvailableDelegate callback);
        void Stop();
        void Close();
    }

    /// <summary>
    /// Fixed, unmanaged memory of Length elements, freed when the buffer is collected.
    /// </summary>
    public sealed unsafe class UnsafeBuffer
    {
        private readonly IntPtr _memory;

        private UnsafeBuffer(int length, int elementSize)
        {
            Length = length;
            _memory = Marshal.AllocHGlobal(length * elementSize);
        }

        ~UnsafeBuffer()
        {
            Marshal.FreeHGlobal(_memory);
        }

        public int Length { get; }

        public static UnsafeBuffer Create(int length, int elementSize)
        {
            return new UnsafeBuffer(length, elementSize);
        }

        public static implicit operator void*(UnsafeBuffer buffer)
        {
            return (void*)buffer._memory;
        }
    }

    /// <summary>
    /// Reads the running program's appSettings; a missing or unreadable value gives the default.
    /// </summary>
    public static class Utils
    {
        public static string GetStringSetting(string name, string defaultValue)
        {
            return ConfigurationManager.AppSettings[name] ?? defaultValue;
        }

        public static int GetIntSetting(string name, int defaultValue)
        {
            int value;
            return int.TryParse(GetStringSetting(name, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static double GetDoubleSetting(string name, double defaultValue)
        {
            double value;
            return double.TryParse(GetStringSetting(name, null), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }
    }
}
