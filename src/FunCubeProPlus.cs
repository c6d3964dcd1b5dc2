/*
 * Runs a receiver front end for SDR# through the IFrontendController interface, reaching the
 * hardware either over TCP or through the FTDI D2XX library, as chosen by the useUSB flag. Start
 * connects, launches a background thread that reads raw bytes, and sends the tuning registers. The
 * thread feeds each byte to a DLE-framed parser whose state lives in fields; each complete IQ
 * packet is converted through a 65536-entry lookup table into a shared 1024-sample complex buffer
 * that is handed to the SDR# callback. Outgoing register writes are framed the same way by
 * SendRegCommand and SendPacket.
 */
using System;
using System.Net.Sockets;

using System.Threading;
using System.Windows.Forms;

using SDRSharp.Radio;
using System.Runtime.InteropServices;

namespace SDRSharp.kinetic {
    /// <summary>
    /// Holds the connection, the receive thread, the frame parser state and the sample buffers.
    /// Register writes go out on the caller's thread, while frames are parsed on the sample thread
    /// that Start creates.
    /// </summary>
    public class kineticIO : IFrontendController, IDisposable
    {
        /// <summary>
        /// Members are numbered from zero in the order declared. The numeric Type field of a device
        /// list entry is cast to this enum only so the debug log can show a name.
        /// </summary>
        public enum FT_DEVICE_TYPE
        {
            FT_DEVICE_BM,
            FT_DEVICE_AM,
            FT_DEVICE_100AX,
            FT_DEVICE_UNKNOWN,
            FT_DEVICE_2232C,
            FT_DEVICE_232R,
            FT_DEVICE_2232H,
            FT_DEVICE_4232H
        }

        /// <summary>
        /// FT_OK is zero and the other members count up from one. Every native call below returns
        /// one of these, and any value other than FT_OK is turned into an ExternalException.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_NOT_SUPPORTED,
            FT_OTHER_ERROR
        }

        // FTD2XX constants
        public const int FT_BITS_8 = (8);
        /// <summary>
        /// The parameters of the native calls are byte or ushort. These int constants still convert
        /// implicitly because they are compile-time constants within range, so replacing them with
        /// non-constant values would need explicit casts.
        /// </summary>
        public const int FT_BITS_7 = (7);
        public const int FT_BITS_6 = (6);
        public const int FT_BITS_5 = (5);

        public const int FT_STOP_BITS_1 = (0);
        public const int FT_STOP_BITS_1_5 = (1);
        public const int FT_STOP_BITS_2 = (2);

        public const int FT_PARITY_NONE = (0);
        public const int FT_PARITY_ODD = (1);
        public const int FT_PARITY_EVEN = (2);
        public const int FT_PARITY_MARK = (3);
        public const int FT_PARITY_SPACE = (4);

        public const int FT_FLOW_NONE = (0x0000);
        public const int FT_FLOW_RTS_CTS = (0x0100);
        public const int FT_FLOW_DTR_DSR = (0x0200);
        public const int FT_FLOW_XON_XOFF = (0x0400);

        public const int FT_PURGE_RX = 1;
        public const int FT_PURGE_TX = 2;

        // FTD2XX functions
        [DllImport("ftd2xx.dll")]
        public static extern FT_STATUS FT_GetLibraryVersion(out UInt32 DLLVersion);
        [DllImport("ftd2xx.dll")]
        public static extern FT_STATUS FT_CreateDeviceInfoList(out UInt32 lpdwNumDevs);
        [DllImport("ftd2xx.dll")]
        public static extern FT_STATUS FT_GetDeviceInfoList([Out] [MarshalAs(UnmanagedType.LPArray)] FT_DEVICE_LIST_INFO_NODE[] ftdiDeviceList, ref UInt32 lpdwNumDevs);
        [DllImport("ftd2xx.dll")]
        public static extern FT_STATUS FT_GetDeviceInfoDetail(UInt32 dwIndex, out UInt32 lpdwFlags, out UInt32 lpdwType, out UInt32 lpdwID, out UInt32 lpdwLocID, out CHAR_BUF pcSerialNumber, out CHAR_BUF pcDescription, out IntPtr ftHandle);
        [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe FT_STATUS FT_ListDevices(void* pvArg1, out CHAR_BUF pvArg2, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 dwFlags);
        [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe FT_STATUS FT_Open([System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 iDeviceIndex, out void* ftHandle);
        [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe FT_STATUS FT_OpenEx([System.Runtime.InteropServices.In] void* pvArg1, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 dwFlags, out void* ftHandle);
        [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe FT_STATUS FT_Close([System.Runtime.InteropServices.In] void* ftHandle);
        [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe FT_STATUS FT_SetBaudRate([System.Runtime.InteropServices.In] void* ftHandle, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 dwBaudRate);
        [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe FT_STATUS FT_SetDataCharacteristics([System.Runtime.InteropServices.In] void* ftHandle, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] byte uWordLength, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] byte uStopBits, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] byte uParity);
        [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe FT_STATUS FT_SetFlowControl([System.Runtime.InteropServices.In] void* ftHandle, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)] ushort usFlowControl, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] byte uXon, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] byte uXoff);
        [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe FT_STATUS FT_Purge([System.Runtime.InteropServices.In] void* ftHandle, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 dwMask);
        /// <summary>
        /// Reports how many bytes are waiting in the driver's receive queue. The USB branch of the
        /// receive loop polls it until the count is non-zero.
        /// </summary>
        [DllImport("ftd2xx.dll")]
        public static extern unsafe FT_STATUS FT_GetQueueStatus([System.Runtime.InteropServices.In] void* ftHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] out UInt32 lpdwAmountInRxQueue);
        /// <summary>
        /// Fills the caller's array with up to dwBytesToRead bytes and reports the number actually
        /// read through the out parameter.
        /// </summary>
        [DllImport("ftd2xx.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe FT_STATUS FT_Read([System.Runtime.InteropServices.In] void* ftHandle, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.Out][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] lpBuffer, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 dwBytesToRead, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] out UInt32 lpdwBytesRead);

        /// <summary>
        /// Read from the settings store with -120 as the fallback argument. Only the
        /// FrequencyCorrection property reads or writes this field; the tuning calculation takes
        /// its correction from the dialog.
        /// </summary>
        private double _freqCorrection = Utils.GetDoubleSetting("funcubeProPlusFrequencyCorrection", -120);

        public const string VersionStr = "1.01";

        /// <summary>
        /// Packet-type bytes that follow DLE STX in a frame. Only KAL_PKT_REG_ACCESS is sent, and
        /// only KAL_PKT_IQ_DATA is acted on when received.
        /// </summary>
        public const int KAL_PKT_AUDIO_DATA = (0x3b);
        public const int KAL_PKT_REG_ACCESS = (0x54);
        public const int KAL_PKT_IQ_DATA = (0x59);

        /// <summary>
        /// Bytes at the start of an IQ packet's payload, after the type byte, that ProcessSamples
        /// skips before reading samples.
        /// </summary>
        public const int IQ_PACKET_HEADER_SIZE = (0x08);

        /// <summary>
        /// Values placed in the two-byte regGroup field of a register command.
        /// </summary>
        public const int KAL_REG_GROUP_GENERAL = 1;
        public const int KAL_REG_GROUP_NETWORK = 2;
        public const int KAL_REG_GROUP_TUNER = 3;
        public const int KAL_REG_GROUP_SDR = 4;
        public const int KAL_REG_GROUP_AUDIO = 5;

        /// <summary>
        /// SendRegCommand treats a command as a write when its low two bits equal KAL_REG_OP_WRITE.
        /// For example, 0x09 (write plus save) counts as a write, while 0x03 and 0x04 send only the
        /// header.
        /// </summary>
        public const int KAL_REG_OP_WRITE = 0x01;
        public const int KAL_REG_OP_RESTORE = 0x02;
        public const int KAL_REG_OP_DEFAULT = 0x03;
        public const int KAL_REG_OP_READ = 0x04;
        public const int KAL_REG_OP_SAVE = 0x08;
        public const int KAL_REG_OP_EEPROM_ONLY = 0x10;

        public const int KAL_REG_IQ_CONFIG = 0x87;

        public const int KAL_REG_TUNER_MIN_FREQ = 0x00;
        public const int KAL_REG_TUNER_MAX_FREQ = 0x04;
        public const int KAL_REG_TUNER_ID = 0x08;
        public const int KAL_REG_TUNER_CENTRE_FREQ = 0x10;
        public const int KAL_REG_TUNER_BANDWIDTH = 0x14;
        public const int KAL_REG_TUNER_POWERUP = 0x18;
        public const int KAL_REG_TUNER_SPECIFIC = 0x20;

        public const int KAL_REG_SDR_CENTRE_FREQ = 0x00;
        public const int KAL_REG_SDR_SOURCE = 0x04;
        public const int KAL_REG_SDR_DEMOD = 0x05;
        public const int KAL_REG_SDR_SQUELCH = 0x06;
        public const int KAL_REG_SDR_MUTE = 0x07;
        public const int KAL_REG_SDR_RSSI = 0x08;
        public const int KAL_REG_SDR_FLAGS = 0x09;

        /// <summary>
        /// The receive buffer caps a frame at 4095 stored bytes (type, payload and checksum). The
        /// transmit buffer holds a whole outgoing frame after DLE doubling.
        /// </summary>
        const int RX_MSG_BUF_SIZE = 4096;
        const int TX_MSG_BUF_SIZE = 4096;

        /// <summary>
        /// DLE starts each control pair: DLE STX opens a frame, DLE ETX closes it, and a DLE byte
        /// in the content is sent as DLE DLE.
        /// </summary>
        const byte DLE = 0x10;
        const byte STX = 0x02;
        const byte ETX = 0x03;

        /// <summary>
        /// Uncorrected tuning value; SetTheFrequency applies the correction only when it builds the
        /// value it sends.
        /// </summary>
        long _frequency;
        readonly kineticControllerDialog _dialog;
        /// <summary>
        /// Zero whenever no USB device is open; CloseKineticUSBDevice relies on this to skip a
        /// second close.
        /// </summary>
        unsafe void* ftHandle;

        private SamplesAvailableDelegate _callback;
        private Thread _sampleThread;
        /// <summary>
        /// Cleared by Stop; the receive loop checks it once per read.
        /// </summary>
        private bool runThread;

        /// <summary>
        /// 1024 complex samples reused for every IQ packet, so the callback sees data that is
        /// overwritten when the next packet is parsed.
        /// </summary>
        private UnsafeBuffer _iqBuffer;
        private unsafe Complex* _iqBufferPtr;

        private Socket sdrSocket;

        /// <summary>
        /// Maps every 16-bit pattern to a float, so all sample widths are converted by building a
        /// 16-bit index and making one table read.
        /// </summary>
        private UnsafeBuffer _lutBuffer = UnsafeBuffer.Create(65536, sizeof(float));
        private unsafe float* _lutPtr;

        /// <summary>
        /// One-byte tag placed first in each register command. It increments on every command and
        /// wraps from 255 to 0.
        /// </summary>
        private byte txPktTag = 0;

        /// <summary>
        /// False by its initializer, and nothing shown assigns it, so the TCP path is the one
        /// taken.
        /// </summary>
        private bool useUSB = false;

        /// <summary>
        /// Creates the dialog with a reference back to this object, fills the lookup table and
        /// allocates the sample buffer. The connection is made later, in Open (USB) or Start (TCP).
        /// </summary>
        public unsafe kineticIO()
        {
            _dialog = new kineticControllerDialog(this);
            _dialog.Text = _dialog.Text + "   v. " + VersionStr;

            _lutPtr = (float*)_lutBuffer;
            for (int i = 0; i < 65536; i++)
            {
                // Treats the index as a signed 16-bit value scaled by 1/32768. For example, 32767
                // maps to about 0.99997, 32768 maps to -1.0 and 65535 maps to about -0.00003.
                if (i < 32768) 
                    _lutPtr[i] = i * (1.0f / 32768.0f);
                else
                    _lutPtr[i] = (i - 65536) * (1.0f / 32768.0f);
            }

            _iqBuffer = UnsafeBuffer.Create(1024, sizeof(Complex));
            _iqBufferPtr = (Complex*)_iqBuffer;
        }

        /// <summary>
        /// The finalizer runs on the finalizer thread, so it leaves the dialog, which belongs to the
        /// UI thread, alone and releases only the device handle. Dispose suppresses it.
        /// </summary>
        ~kineticIO()
        {
            CloseKineticUSBDevice();
        }

        /// <summary>
        /// Close releases the USB handle when useUSB is set, then the dialog is closed and
        /// disposed. Suppressing finalization afterwards stops the finalizer from running a second
        /// close.
        /// </summary>
        public void Dispose()
        {
            Close();
            _dialog.Close();
            _dialog.Dispose();
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Runs the FTDI open sequence in order: library version, device list, logging of each
        /// entry, open, then line setup and a purge of both queues. Each step throws an
        /// ExternalException on a non-OK status. If a step after FT_Open fails, ftHandle stays set,
        /// so a later CloseKineticUSBDevice still releases it.
        /// </summary>
        private unsafe void OpenKineticUSBDevice()
        {
            UInt32 libraryVersion;
            FT_STATUS ftStatus = FT_GetLibraryVersion(out libraryVersion);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                throw new System.Runtime.InteropServices.ExternalException("FT_GetLibraryVersion returned " + ftStatus);
            }

            _dialog.WriteDebug("FTDI library version = " + libraryVersion.ToString("X8"));

            UInt32 numDevices;
            ftStatus = FT_CreateDeviceInfoList(out numDevices);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                throw new System.Runtime.InteropServices.ExternalException("FT_CreateDeviceInfoList returned " + ftStatus);
            }

            _dialog.WriteDebug("Num devices = " + numDevices);

            if (numDevices == 0)
            {
                throw new System.Runtime.InteropServices.ExternalException("No Kinetic devices present");
            }

            // The array is sized from the count just returned, and numDevices is passed by ref so
            // the call can update it. The logging loop then uses that updated count.
            FT_DEVICE_LIST_INFO_NODE[] deviceInfo = new FT_DEVICE_LIST_INFO_NODE[numDevices];
            ftStatus = FT_GetDeviceInfoList(deviceInfo, ref numDevices);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                throw new System.Runtime.InteropServices.ExternalException("FT_GetDeviceInfoList returned " + ftStatus);
            }

            for (UInt32 i = 0; i < numDevices; i++)
            { 
                _dialog.WriteDebug("Description = " + deviceInfo[i].Description);
                _dialog.WriteDebug("Serial Num = " + deviceInfo[i].SerialNumber);
                _dialog.WriteDebug("ID = " + deviceInfo[i].ID.ToString("X8"));
                _dialog.WriteDebug("Location = " + deviceInfo[i].LocId.ToString("X8"));
                _dialog.WriteDebug("Type = " + (FT_DEVICE_TYPE)deviceInfo[i].Type);
                _dialog.WriteDebug("Flags = " + deviceInfo[i].Flags.ToString("X8"));
            }

            // Opens the device at list index 1, whatever the enumeration above found.
            ftStatus = FT_Open(1, out ftHandle);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                throw new ExternalException("FT_Open returned " + ftStatus);
            }

            _dialog.WriteDebug("Device opened OK");

            // Line setup is 3,000,000 baud, 8 data bits, 1 stop bit, no parity and no flow
            // control.
            ftStatus = FT_SetBaudRate(ftHandle, 3000000);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                throw new ExternalException("FT_SetBaudRate returned " + ftStatus);
            }
            ftStatus = FT_SetDataCharacteristics(ftHandle, FT_BITS_8, FT_STOP_BITS_1, FT_PARITY_NONE);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                throw new ExternalException("FT_SetDataCharacteristics returned " + ftStatus);
            }
            ftStatus = FT_SetFlowControl(ftHandle, FT_FLOW_NONE, 0, 0);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                throw new ExternalException("FT_SetFlowControl returned " + ftStatus);
            }
            // Both queues are purged so that reads start with a fresh byte stream.
            ftStatus = FT_Purge(ftHandle, FT_PURGE_RX | FT_PURGE_TX);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                throw new ExternalException("FT_Purge returned " + ftStatus);
            }
        }

        /// <summary>
        /// Safe to call twice: the handle is cleared before the status is checked, so a failed
        /// close still leaves the object marked as closed and a repeat call returns at once.
        /// </summary>
        private unsafe void CloseKineticUSBDevice()
        {
            if (ftHandle == (void*)0) return;
            FT_STATUS ftStatus = FT_Close(ftHandle);
            ftHandle = (void*)0;
            if (ftStatus != FT_STATUS.FT_OK)
            {
                throw new ExternalException("FT_Close returned " + ftStatus);
            }
        }

        #region IFrontEndController

        /// <summary>
        /// The setter reassigns Frequency to its current value, which sends the tuning registers
        /// again.
        /// </summary>
        public double FrequencyCorrection
        {
            get { return _freqCorrection; }
            set { _freqCorrection = value; Frequency = _frequency; }
        }

        public bool IsOpen
        {
            get { return true; }
        }

        public bool IsStreaming
        {
            get { return true; }
        }

        public bool IsSoundCardBased {
            get { return false; }
        }

        /// <summary>
        /// Each assignment logs the value and calls SetTheFrequency. Before Start has connected the
        /// socket, the resulting packets are built but not sent, and Start sends the current value
        /// once connected.
        /// </summary>
        public long Frequency {
            get {
                return _frequency;
            }
            set {
                _frequency = value;

                _dialog.WriteDebug("Set frequency to " + _frequency);
                SetTheFrequency();
            }
        }

        public string SoundCardHint {
            get {
                return string.Empty;
            }
        }

        /// <summary>
        /// Fixed value reported to SDR#; nothing here sends a sample rate to the hardware.
        /// </summary>
        public double Samplerate {
            get {
                return 192000.0;
            }
        }

        /// <summary>
        /// Only the USB path does any work here. The TCP connection is made in Start because it
        /// reads the address and port from the dialog at that moment.
        /// </summary>
        public void Open() {
            _dialog.WriteDebug("Open");

            if (useUSB) {
                OpenKineticUSBDevice();
            }
        }

        public void ShowSettingGUI(IWin32Window parent) {
            _dialog.Show();
            _dialog.Activate();
            _dialog.WriteDebug("Show settings dialog...");
        }

        public void HideSettingGUI() {
            _dialog.Hide();
            _dialog.WriteDebug("Hide settings dialog...");
        }

        /// <summary>
        /// Connects to the host and port currently entered in the dialog. NoDelay is set so the
        /// small register packets are sent without waiting to be merged with later data.
        /// </summary>
        private void OpenSdrSocket() {

            string addr = _dialog.HostIPAddr;
            int port = _dialog.HostPort;

            _dialog.WriteDebug("Opening port..." + addr + ":" + port);

            sdrSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            sdrSocket.NoDelay = true;
            try
            {
                sdrSocket.Connect(addr, port);
            }
            catch
            {
                // A failed Start need not be followed by Stop, so the socket is released here.
                CloseSdrSocket();
                throw;
            }
        }

        private void CloseSdrSocket() {
            if (sdrSocket != null)
            {
                sdrSocket.Close();
                sdrSocket = null;
            }
        }

        /// <summary>
        /// The callback is stored before the thread starts so that the first parsed packet can be
        /// delivered. The socket is opened first because the thread reads from it right away, and
        /// the tuning registers go out last, once the socket exists to carry them.
        /// </summary>
        public void Start(SamplesAvailableDelegate callback) {
            _dialog.WriteDebug("Start");

            _callback = callback;
            if (!useUSB) {
                OpenSdrSocket();
            }

            _sampleThread = new Thread(RecieveSamples);
            runThread = true;
            _sampleThread.Start();

            SetTheFrequency();
        }

        public void Stop() {
            _dialog.WriteDebug("Stop");

            // The flag is cleared before Join so the thread's loop can finish. Shutting the socket
            // down ends a receive that is waiting for data; the socket is closed only after the
            // thread has exited.
            runThread = false;
            if (sdrSocket != null && sdrSocket.Connected)
            {
                sdrSocket.Shutdown(SocketShutdown.Both);
            }
            if (_sampleThread != null)
            {
                _sampleThread.Join();
                _sampleThread = null;
            }
            // Cleared only after Join, when the thread can no longer reach the callback.
            _callback = null;

            if (!useUSB)
            {
                CloseSdrSocket();
            }
        }

        /// <summary>
        /// Releases the USB handle when that path is in use and hides the dialog. It leaves the TCP
        /// socket and the sample thread to Stop.
        /// </summary>
        public void Close() {
            _dialog.WriteDebug("Close");

            if (useUSB)
            {
                CloseKineticUSBDevice();
            }

            _dialog.Hide();
        }
        #endregion

        /// <summary>
        /// Applies the dialog's correction as parts per million and truncates to uint. For example,
        /// 100,000,000 with a correction of -120 gives 100,000,000 × 0.99988 = 99,988,000.
        /// </summary>
        public void SetTheFrequency()
        {
            SetFrequency((uint)(_frequency * (1.0 + _dialog.FrequencyCorrection * 1.0e-6)));
        }

        /// <summary>
        /// Sends three register writes in order: the tuner centre frequency, the SDR centre
        /// frequency and the IQ configuration. Every multi-byte value is stored little-endian; for
        /// example, 100,000,000 (0x05F5E100) becomes 00 E1 F5 05.
        /// </summary>
        private void SetFrequency(uint tunerFreq)
        {
            // Written as the second four-byte value of the tuner centre-frequency register.
            UInt32 ifreq = 8000000;

            // One array is reused for all three commands. Only the first byteCount bytes of each
            // are copied, so bytes left over from an earlier command are not sent.
            Byte[] regData = new Byte[100];

            _dialog.WriteDebug("Tuning to " + tunerFreq);

            regData[0] = (byte)(tunerFreq & 0xff);
            regData[1] = (byte)((tunerFreq >> 8) & 0xff);
            regData[2] = (byte)((tunerFreq >> 16) & 0xff);
            regData[3] = (byte)((tunerFreq >> 24) & 0xff);
            regData[4] = (byte)(ifreq & 0xff);
            regData[5] = (byte)((ifreq >> 8) & 0xff);
            regData[6] = (byte)((ifreq >> 16) & 0xff);
            regData[7] = (byte)((ifreq >> 24) & 0xff);
            regData[8] = 0xff;

            SendRegCommand(KAL_REG_OP_WRITE, KAL_REG_GROUP_TUNER, 0x00, KAL_REG_TUNER_CENTRE_FREQ, 9, regData);

            regData[0] = (byte)(tunerFreq & 0xff);
            regData[1] = (byte)((tunerFreq >> 8) & 0xff);
            regData[2] = (byte)((tunerFreq >> 16) & 0xff);
            regData[3] = (byte)((tunerFreq >> 24) & 0xff);

            regData[4] = 0x00;
            regData[5] = 0x03;

            SendRegCommand(KAL_REG_OP_WRITE, KAL_REG_GROUP_SDR, 0x00, KAL_REG_SDR_CENTRE_FREQ, 6, regData);

            // The IQ configuration byte is 0x80 plus the dialog's sample width in bits. The same
            // width later sets the bytes per sample in ProcessSamples.
            regData[0] = (byte)(0x80 + (_dialog.SampleBits & 0xff));
            SendRegCommand(KAL_REG_OP_WRITE, KAL_REG_GROUP_GENERAL, 0x00, KAL_REG_IQ_CONFIG, 1, regData);
        }

        /// <summary>
        /// Logs the buffer as hex, sixteen bytes per line; the last line is shorter when nBytes is
        /// not a multiple of 16.
        /// </summary>
        private void DisplayHexBuf(byte[] buffer, int nBytes)
        {

            for (int i = 0; i < nBytes; i += 16)
            {

                String s = "";
                for (int j = 0; (j < 16) && (i + j < nBytes); j++)
                {
                    s = s + buffer[i + j].ToString("X2") + " ";
                }
                _dialog.WriteDebug(s);
            }
        }

        /// <summary>
        /// Builds the frame in the shared txBuf: DLE STX, the type byte, the data with each DLE
        /// doubled, DLE ETX, then the checksum high byte and low byte without doubling. For
        /// example, data 10 05 goes out as 10 10 05. The frame is sent over TCP only when a socket
        /// exists.
        /// </summary>
        private void SendPacket(byte packetType, byte[] packetData, int nBytes)
        {
            uint checksum = 0;


            int txPos = 0;
            // Start frame
            txBuf[txPos++] = DLE;
            txBuf[txPos++] = STX;
            // Type
            txBuf[txPos++] = packetType;
            if (packetType == DLE) txBuf[txPos++] = DLE;
            for (int i = 0; i < nBytes; i++)
            {
                txBuf[txPos++] = packetData[i];
                if (packetData[i] == DLE) txBuf[txPos++] = DLE;
            }
            txBuf[txPos++] = DLE;
            txBuf[txPos++] = ETX;
            txBuf[txPos++] = (byte)(checksum >> 8);
            txBuf[txPos++] = (byte)(checksum & 0xff);

            if (useUSB)
            {

            }
            else
            {
                if (sdrSocket != null)
                {
                    SocketError socketError;
                    // Uses the Send overload that reports errors through socketError rather than
                    // throwing. The bytes actually sent are logged before the error is raised as a
                    // SocketException.
                    int bytesSent = sdrSocket.Send(txBuf, 0, txPos, SocketFlags.None, out socketError);

                    _dialog.WriteDebug("Bytes Sent = " + bytesSent);
                    DisplayHexBuf(txBuf, bytesSent);
                    if (socketError != SocketError.Success)
                    {
                        throw new SocketException((int)socketError);
                    }
                }
            }
        }

        /// <summary>
        /// Builds an 11-byte header: tag, opcode, a zero byte, then register number, subgroup,
        /// group and byte count, each as two bytes little-endian. For a write the data follows at
        /// offset 11. For example, a 9-byte tuner write sends a 20-byte payload.
        /// </summary>
        private void SendRegCommand(int opcode,
                                    int regGroup,
                                    int subGroup,
                                    int regNum,
                                    int byteCount,
                                    byte[] regData)
        {

            byte[] regCmd = new byte[TX_MSG_BUF_SIZE];

            regCmd[0] = txPktTag++;
            regCmd[1] = (byte)(opcode & 0xff);
            regCmd[2] = 0;
            regCmd[3] = (byte)(regNum & 0xff);
            regCmd[4] = (byte)(regNum >> 8);
            regCmd[5] = (byte)(subGroup & 0xff);
            regCmd[6] = (byte)(subGroup >> 8);
            regCmd[7] = (byte)(regGroup & 0xff);
            regCmd[8] = (byte)(regGroup >> 8);
            regCmd[9] = (byte)(byteCount & 0xff);
            regCmd[10] = (byte)(byteCount >> 8);

            if ((opcode & 0x3) == KAL_REG_OP_WRITE)
            {
                for (int i = 0; i < byteCount; i++)
                {
                    regCmd[i + 11] = regData[i];
                }
                SendPacket(KAL_PKT_REG_ACCESS, regCmd, byteCount + 11);
            }
            else
            {
                SendPacket(KAL_PKT_REG_ACCESS, regCmd, 11);
            }
        }

        /// <summary>
        /// Runs on the sample thread until runThread is cleared. Parser state is kept in fields, so
        /// a frame split across two reads is rebuilt byte by byte.
        /// </summary>
        private unsafe void RecieveSamples()
        {
            Byte[] usbBuf = new Byte[100000];

            while (runThread)
            {
                UInt32 nBytes;
                UInt32 nBytesRead;
                if (useUSB)
                {
                    FT_STATUS ftStatus;
                    do
                    {
                        // Polls the driver without sleeping until the receive queue reports some
                        // bytes.
                        ftStatus = FT_GetQueueStatus(ftHandle, out nBytes);
                        if (ftStatus != FT_STATUS.FT_OK)
                        {
                            throw new System.Runtime.InteropServices.ExternalException("FT_GetQueueStatus returned " + ftStatus);
                        }
                    } while (nBytes == 0);

                    // Caps the request at the 100,000-byte buffer; any remaining bytes are picked
                    // up by the next pass.
                    if (nBytes > usbBuf.Length)
                        nBytesRead = (uint)usbBuf.Length;
                    else
                        nBytesRead = nBytes;

                    ftStatus = FT_Read(ftHandle, usbBuf, nBytesRead, out nBytesRead);
                    if (ftStatus != FT_STATUS.FT_OK)
                    {
                        throw new System.Runtime.InteropServices.ExternalException("FT_Read returned " + ftStatus);
                    }
                }
                else
                {
                    SocketError socketError;
                    // This overload reports failures through socketError instead of throwing.
                    // After Stop shuts the socket down the receive returns, no bytes are
                    // processed, and the loop sees runThread cleared and exits.
                    nBytesRead = (uint)sdrSocket.Receive(usbBuf, 0, usbBuf.Length, SocketFlags.None, out socketError);
                }

                for (int i = 0; i < nBytesRead; i++)
                {
                    ProcessRXChar(usbBuf[i]);
                }

            }
        }


        /// <summary>
        /// Idle ignores bytes until DLE STX. Data collects the type and payload. After DLE ETX the
        /// two checksum bytes move the state through CRC1 and CRC2.
        /// </summary>
        private enum RX_STATE_TYPE {
            rxsIdle,
            rxsData,
            rxsCRC1,
            rxsCRC2,
        }

        /// <summary>
        /// Set when the previous byte was an unpaired DLE, so the next byte is read as a control
        /// code.
        /// </summary>
        Boolean DLEFlag = false;
        RX_STATE_TYPE RXState = RX_STATE_TYPE.rxsIdle;
        int RXCount = 0;

        byte[] RXMsgBuf = new byte[RX_MSG_BUF_SIZE];
        byte[] txBuf = new byte[TX_MSG_BUF_SIZE];

        /// <summary>
        /// Removes the DLE escaping. DLE DLE stores one DLE. DLE STX starts a new frame and
        /// discards any partial one. DLE ETX moves to the checksum state only if a frame was open.
        /// A DLE followed by any other byte discards both.
        /// </summary>
        private void ProcessRXChar(byte ch)
        {
            if (DLEFlag)
            {
                if (ch == DLE)
                {
                    AddToRXBuf(DLE);
                }
                else if (ch == STX)
                {
                    RXState = RX_STATE_TYPE.rxsData;
                    RXCount = 0;
                }
                else if (ch == ETX)
                {
                    if (RXState == RX_STATE_TYPE.rxsData)
                        RXState = RX_STATE_TYPE.rxsCRC1;
                    else
                        RXState = RX_STATE_TYPE.rxsIdle;
                }
                DLEFlag = false;
            }
            else if (ch == DLE)
            {
                DLEFlag = true;
            }
            else
            {
                AddToRXBuf(ch);
            }
        }

        /// <summary>
        /// Once the count reaches 4095 the parser returns to idle and drops the byte, so an
        /// oversized frame is discarded until the next DLE STX resets the count. The second
        /// checksum byte completes the frame, which is passed on with its count including the type
        /// and both checksum bytes.
        /// </summary>
        private void AddToRXBuf(byte ch)
        {
            if (RXCount >= (RX_MSG_BUF_SIZE - 1))
            {
                RXState = RX_STATE_TYPE.rxsIdle;
                return;
            }
            if (RXState != RX_STATE_TYPE.rxsIdle)
            {
                RXMsgBuf[RXCount++] = ch;
            }
            if (RXState == RX_STATE_TYPE.rxsCRC1)
                RXState = RX_STATE_TYPE.rxsCRC2;
            else if (RXState == RX_STATE_TYPE.rxsCRC2)
            {
                ProcessRXPacket(RXMsgBuf, RXCount);
                RXState = RX_STATE_TYPE.rxsIdle;
            }
        }

        private void ProcessRXPacket(byte[] msgBuf, int nBytes)
        {
            byte packetType;
            // The count includes the two checksum bytes. A frame needs at least a type byte plus
            // data, so anything shorter is dropped.
            if (nBytes < 4) return;

            // For IQ data the payload starts after the type byte, and its length excludes the type
            // and the two checksum bytes. For example, a count of 1000 gives a length of 997.
            packetType = msgBuf[0];

            switch (packetType)
            {
                case KAL_PKT_IQ_DATA:
                    ProcessSamples(msgBuf, 1, nBytes - 3);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The sample width in the dialog sets the bytes per complex sample: 8 bits gives 2, 12
        /// bits gives 3 and 16 bits gives 4. Any other width is read with the 4-byte layout, but
        /// the count is still divided by the computed size. Samples beyond 1024 in one packet are
        /// dropped.
        /// </summary>
        private unsafe void ProcessSamples(byte[] msgBuf, Int32 offset, Int32 len) {

            Int32 bytesPerSample = _dialog.SampleBits / 4;
            Int32 cplxCount = (len - IQ_PACKET_HEADER_SIZE) / bytesPerSample;
            if (cplxCount > _iqBuffer.Length)
                cplxCount = _iqBuffer.Length;
            var dest = _iqBufferPtr;

            offset += IQ_PACKET_HEADER_SIZE;
            for (int j = 0; j < cplxCount; j++) {

                if (bytesPerSample == 2)
                {
                    // Each 8-bit sample becomes the high byte of the 16-bit index. For example,
                    // 0x80 gives index 32768, which is -1.0, and 0x7F gives 32512, which is about
                    // 0.992.
                    dest->Real = _lutPtr[msgBuf[offset] * 256];
                    offset++;
                    dest->Imag = _lutPtr[msgBuf[offset] * 256];
                    offset++;
                }
                else if (bytesPerSample == 3)
                {
                    // Two 12-bit values share three bytes. Real is byte 0 plus the low nibble of
                    // byte 1, and Imag is byte 2 plus the high nibble of byte 1; each is shifted
                    // left by 4 to fill 16 bits. For example, FF 07 gives Real index 0x7FF0.
                    dest->Real = _lutPtr[((msgBuf[offset + 1] & 0x0f) * 0x1000) + (msgBuf[offset] * 0x10)];
                    dest->Imag = _lutPtr[(msgBuf[offset + 2] * 0x100) + (msgBuf[offset + 1] & 0xf0)];
                    offset += 3;
                }
                else  // 4
                {
                    // Each value is 16 bits stored low byte first, so the bytes 00 80 give index
                    // 0x8000, which is -1.0.
                    dest->Real = _lutPtr[msgBuf[offset + 1] * 256 + msgBuf[offset]];
                    offset += 2;
                    dest->Imag = _lutPtr[msgBuf[offset + 1] * 256 + msgBuf[offset]];
                    offset += 2;
                }

                dest++;
            }

            // The pointer passed is always the start of the shared buffer and the count is the
            // number of samples filled. The call runs on the sample thread.
            if (_callback != null) {
                _callback(this, _iqBufferPtr, cplxCount);
            }
        }

    }

    /// <summary>
    /// Marshalled as an inline, fixed-length character array rather than a pointer.
    /// </summary>
    public struct CHAR_BUF
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 100)]
        public String Str; // Must be %100 long
    }

    /// <summary>
    /// The fields are marshalled in the order declared: four 32-bit values, a 16-character serial
    /// number, a 64-character description, then the native handle. The layout has to match the
    /// entries filled by FT_GetDeviceInfoList.
    /// </summary>
    public struct FT_DEVICE_LIST_INFO_NODE
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
        public UInt32 Flags;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
        public UInt32 Type;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
        public UInt32 ID;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
        public UInt32 LocId;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 16)]
        public String SerialNumber;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 64)]
        public String Description;
        public unsafe void* ftHandle;
    }

}
