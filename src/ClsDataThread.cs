/*
 * Reads a framed byte stream from an FTDI USB device on a BackgroundWorker, finds each frame by a
 * four-byte sync pattern, checks a byte-sum checksum and reports decoded frames through the
 * worker's progress event. FindPort selects and opens the device. DoWork polls it, calls FindPort
 * again whenever the port is closed, and hands completed raw-type frames to UpdateFrameHeader to
 * decode the status fields of the header. The parser state (sync flag, write index, header length)
 * lives across reads, so one frame may span several USB reads and one read may hold the end of one
 * frame and the start of the next. SetDetectorConfig must be called before frames arrive, and an
 * optional ClsDataWriter receives each raw-type frame while logging is on.
 */
using System;
using System.ComponentModel;
using System.Threading;
using FTD2XX_NET;

namespace uBolometerDLL
{
    public class ClsDataThread
    {
        #region constants
        /// <summary>
        /// Header lengths in bytes as the parser uses them, counting the four sync bytes at the
        /// start; 255 and 2047 are the only values _headerLength takes, and the checksum sits right
        /// after header plus payload.
        /// </summary>
        private const int HeaderLength256 = 255;
        private const int HeaderLength2048 = 2047;

        #endregion

        #region private variables

        private readonly ClsUtils _utils;
        /// <summary>
        /// Set from the sender when DoWork starts, so RequestStop does nothing before then.
        /// </summary>
        private BackgroundWorker _worker;
        /// <summary>
        /// Stored by SetDetectorConfig; DoWork reads its DetectorType for the frame temperature and
        /// its ActiveArea to recognise lock-in frames.
        /// </summary>
        private DetectorConfig _detectorConfig;

        /// <summary>
        /// track bad header checksum errors, used to switch between header lengths
        /// </summary>        
        private uint _headerCheckSumErrors;

        /// <summary>
        /// Assembly buffer for one frame (header, payload, checksum), filled at index state; its
        /// size, 10 MiB plus 2048 = 10,487,808 bytes, caps frameLength, and larger frames are
        /// dropped.
        /// </summary>
        private readonly byte[] _rxData = new byte[10 * 1024 * 1024 + 2048];
        /// <summary>
        /// Counter byte of the previous completed frame, wrapping at 255; the next frame is
        /// compared with it to count sequence errors.
        /// </summary>
        private byte _lastFrameCount;
        /// <summary>
        /// True until the first frame with a good checksum, so that frame is never counted as a
        /// sequence error.
        /// </summary>
        private bool _firstFrame;
        /// <summary>
        /// While true, DoWork abandons each read block at its first byte and drops sync.
        /// </summary>
        private bool _resetAcq;

        /// <summary>
        /// Vendor ID in the upper 16 bits and product ID in the lower, so it compares directly with
        /// the ID of a device list entry.
        /// </summary>
        private readonly uint _usbId;
        private readonly uint _quanozoUsbId;
        /// <summary>
        /// Device list scanned by FindPort; replaced by UpdateFtdiDevices.
        /// </summary>
        private FTDI.FT_DEVICE_INFO_NODE[] _ftdiDevices;
        /// <summary>
        /// Holds the short length until DoWork's first sync sets it from use2048; UpdateFrameHeader
        /// also reads this field to decide whether the long header fields exist.
        /// </summary>
        private int _headerLength = HeaderLength256;
        private readonly DebugLogger _debugLogger;
        private string _serialNumber;
        /// <summary>
        /// Non-null only while logging; each decoded raw-type frame is passed to it.
        /// </summary>
        private ClsDataWriter _dataWriter;
        /// <summary>
        /// Latest raw-type frame published by DoWork.
        /// </summary>
        private FrameData _proxyFrameData;

        private FTDI _port; // uBolo USB 

        /// <summary>
        /// Working frame reused for every raw-type frame; its data, counters and status are
        /// overwritten before it is reported.
        /// </summary>
        private FrameData _aFrame;
        #endregion

        /// <summary>
        /// Returns the last raw, averaged or lock-in frame DoWork decoded, or the field's initial
        /// value until one arrives.
        /// </summary>
        public FrameData GetProxyFrameData()
        {
            return _proxyFrameData;
        }

        /// <summary>
        /// Only stores settings; no device is opened here. IDs are packed as vid &lt;&lt; 16 | pid,
        /// e.g. vid 0x1234 and pid 0x5678 give 0x12345678.
        /// </summary>
        public ClsDataThread(string serialNumber, FTDI.FT_DEVICE_INFO_NODE[] ftdiDevices, ushort vid, ushort pid, ushort quanozoVid,
            ushort quanozoPid, DebugLogger debugLogger)
        {
            _utils = new ClsUtils();
            _firstFrame = true;
            _usbId = (uint)(vid << 16 | pid);
            _quanozoUsbId = (uint)(quanozoVid << 16 | quanozoPid);
            _ftdiDevices = ftdiDevices;
            _debugLogger = debugLogger;
            _serialNumber = serialNumber;

        }

        /// <summary>
        /// Releases the FTDI handle if the object is collected without CloseDown having been
        /// called.
        /// </summary>
        ~ClsDataThread()
        {
            CloseDown();
        }

        /// <summary>
        /// Takes effect on the next FindPort call, which DoWork makes whenever the port is closed.
        /// </summary>
        public void UpdateFtdiDevices(FTDI.FT_DEVICE_INFO_NODE[] ftdiDevices)
        {
            _ftdiDevices = ftdiDevices;
        }

        /// <summary>
        /// DoWork checks for cancellation at the top of each poll, so a read block already being
        /// parsed is finished first.
        /// </summary>
        public void RequestStop()
        {
            _worker?.CancelAsync();
        }

        /// <summary>
        /// Setting _port to null makes DoWork's next poll take the reconnect path, where FindPort
        /// creates a fresh FTDI object.
        /// </summary>
        public void CloseDown()
        {
            // Close down FTDI port
            _port?.Close();
            _port = null;
        }

        public bool DebugUsbComms { get; set; }

        /// <summary>
        /// Opens the first listed device whose ID matches either stored ID, whose description ends
        /// with "Port A" and whose serial number equals the given one plus "A", an empty serial
        /// matching any. The index passed to OpenByIndex is the entry's position in the list,
        /// counting every entry until a null one ends the search. Returns whether the port is open
        /// afterwards; an empty or null list returns false after closing any old port.
        /// </summary>
        public bool FindPort(string serialNumber)
        {
            // Cleared first so it reflects only the device opened by this call.
            UsingQuanozoUsbIds = false;
            if (_port == null)
                _port = new FTDI();
            else
                _port.Close();

            // Stored so DoWork's reconnect attempts look for the same device.
            _serialNumber = serialNumber;
            if (_ftdiDevices == null || _ftdiDevices.Length == 0)
                return _port.IsOpen;

            uint index = 0;
            foreach (var info in _ftdiDevices)
            {
                if (info == null) break;

                // E.g. with serial "X12" only a device reporting "X12A" matches.
                bool isDevice = (_serialNumber + "A" == info.SerialNumber) || (_serialNumber == "");
                bool cond = (info.ID == _usbId || info.ID == _quanozoUsbId) && isDevice;

                if (cond && info.Description.EndsWith("Port A"))
                {
                    // now open this device
                    uint rxBytesAvailable = 0;
                    // Opening is not enough on its own: the search stops only when InTransferSize
                    // also succeeds, otherwise later entries are tried.
                    if (_port.OpenByIndex(index) == FTDI.FT_STATUS.FT_OK)
                    {
                        // Device setup before use: bit mode, a 64 KiB USB transfer size and a 16
                        // ms latency timer; only the transfer-size status decides success.
                        _port.SetBitMode(255, 0x40);
                        var status = _port.InTransferSize(0x10000);
                        _port.GetRxBytesAvailable(ref rxBytesAvailable);
                        _port.SetLatency(16);
                        if (status == FTDI.FT_STATUS.FT_OK)
                        {
                            if (info.ID == _quanozoUsbId)
                                UsingQuanozoUsbIds = true;
                            break;
                        }
                    }
                }

                index++;
            }
            return _port.IsOpen;
        }

        #region public properties

        /// <summary>
        /// True when the opened device matched the alternate vendor and product pair rather than
        /// the first.
        /// </summary>
        public bool UsingQuanozoUsbIds { get; private set; }

        /// <summary>
        /// Count of frames whose byte sum did not match the trailing checksum; copied into every
        /// decoded frame.
        /// </summary>
        public uint CheckSumErrors { get; private set; }

        /// <summary>
        /// Count of good frames whose counter byte was not one more than the previous frame's.
        /// </summary>
        public uint SequenceErrors { get; private set; }

        #endregion

        /// <summary>
        /// Clears both public counters; the internal count that drives header-length switching is
        /// left as it is.
        /// </summary>
        public void ResetErrors()
        {
            CheckSumErrors = SequenceErrors = 0;
        }

        /// <summary>
        /// Stores the config for DoWork; call it before frames arrive, because decoding reads
        /// DetectorType and ActiveArea from it.
        /// </summary>
        public void SetDetectorConfig(ref DetectorConfig dc)
        {
            _detectorConfig = dc;
        }

        // 21.4.29 moved the status out of the frame now the entire frame is in elect units
        public FrameData UpdateFrameHeader(FrameData f, byte[] rxData, float frameTemperature, int headerLength)
        {
            // Decodes the status fields of the header in rxData into f and returns f for the
            // caller to store. Fields come from fixed byte offsets, read by BitConverter in the
            // machine's byte order. The common ones lie within the first 252 bytes, so they fit
            // the short header, while the block guarded by the _headerLength field, not the
            // headerLength argument, reads up to byte 2046. A zero or negative headerLength or an
            // empty buffer returns f unchanged.
            if (headerLength <= 0 || rxData.Length == 0) return f;

            // Status words are 16-bit; the system status takes a second 16-bit word from offset
            // 138 as its upper half, e.g. 0x0001 at 102 and 0x0002 at 138 give 0x00020001.
            f.DetectorStatus.Ds = BitConverter.ToUInt16(rxData, 26);
            f.SystemStatus.Ds = BitConverter.ToUInt16(rxData, 102);
            f.SystemStatus.Ds += (uint)BitConverter.ToUInt16(rxData, 138) * 65536;

            // Board temperatures arrive as signed tenths of a degree (raw 253 becomes 25.3), while
            // TEC, probe and external readings are 4-byte floats; Detector starts as the value
            // DoWork derived and may be replaced from the long header.
            StTemperatureStatus t = new StTemperatureStatus
            {
                MainBoard = 0.1f * BitConverter.ToInt16(rxData, 28),
                PSUBoard = 0.1f * BitConverter.ToInt16(rxData, 30),
                DetectorBoard = 0.1f * BitConverter.ToInt16(rxData, 32),
                TECSetPoint = BitConverter.ToSingle(rxData, 34),
                TECActual = BitConverter.ToSingle(rxData, 174),
                ExternalTemperature1 = BitConverter.ToSingle(rxData, 110),
                ExternalTemperature2 = BitConverter.ToSingle(rxData, 114),
                ExternalTemperature3 = BitConverter.ToSingle(rxData, 118),
                ExternalTemperature4 = BitConverter.ToSingle(rxData, 122),
                SagnacDriverTemperature = 0.1f * BitConverter.ToInt16(rxData, 96),
                SagnacTECSetPoint = BitConverter.ToSingle(rxData, 84),
                SagnacTECActual = BitConverter.ToSingle(rxData, 80),
                DipProbeTemp = BitConverter.ToSingle(rxData, 162),
                ExtProbeTemp1 = BitConverter.ToSingle(rxData, 166),
                ExtProbeTemp2 = BitConverter.ToSingle(rxData, 170),
                ExternalHumidity = BitConverter.ToSingle(rxData, 126),
                ExternalRHTemperature = BitConverter.ToSingle(rxData, 130),
                Detector = frameTemperature
            };

            // Voltages and currents arrive as signed thousandths (raw 5012 becomes 5.012), emitter
            // values are floats and DAC settings are raw 16-bit codes.
            StElectricalStatus e = new StElectricalStatus            
            {
                V_Minus5 = 0.001f * BitConverter.ToInt16(rxData, 38),
                V_Minus6 = 0.001f * BitConverter.ToInt16(rxData, 40),
                V_In = 0.001f * BitConverter.ToInt16(rxData, 42),
                V_5V = 0.001f * BitConverter.ToInt16(rxData, 44),
                V_3V3 = 0.001f * BitConverter.ToInt16(rxData, 46),
                V_2V5 = 0.001f * BitConverter.ToInt16(rxData, 48),
                V_1V5 = 0.001f * BitConverter.ToInt16(rxData, 50),
                V_1V1 = 0.001f * BitConverter.ToInt16(rxData, 52),
                V_DetectorMinusV = 0.001f * BitConverter.ToInt16(rxData, 54),
                V_DetectorVa = 0.001f * BitConverter.ToInt16(rxData, 56),
                V_DetectorVb = 0.001f * BitConverter.ToInt16(rxData, 58),
                V_DetectorVc = 0.001f * BitConverter.ToInt16(rxData, 60),
                V_TEC = 0.001f * BitConverter.ToInt16(rxData, 62),
                V_EmitterOn = BitConverter.ToSingle(rxData, 64),
                V_EmitterOff = BitConverter.ToSingle(rxData, 150),
                V_Sagnac_TEC = 0.001f * BitConverter.ToInt16(rxData, 70),
                V_SagnacSupply = 0.001f * BitConverter.ToInt16(rxData, 218),

                I_In = 0.001f * BitConverter.ToInt16(rxData, 72),
                I_TEC = 0.001f * BitConverter.ToInt16(rxData, 74),
                I_Sagnac_TEC = 0.001f * BitConverter.ToInt16(rxData, 68),
                I_EmitterOn = BitConverter.ToSingle(rxData, 76),
                I_EmitterOff = BitConverter.ToSingle(rxData, 158),
                I_Detector = 0.001f * BitConverter.ToInt16(rxData, 108),
                I_Usb2Fibre = 0.001f * BitConverter.ToInt16(rxData, 98),
                I_ChopperIDrive = 0.001f * BitConverter.ToInt16(rxData, 140),

                P_EmitterOn = BitConverter.ToSingle(rxData, 88),
                P_EmitterOff = BitConverter.ToSingle(rxData, 134),
                R_EmitterOn = BitConverter.ToSingle(rxData, 92),
                R_EmitterOff = BitConverter.ToSingle(rxData, 142),

                Det_TempSet_DAC = BitConverter.ToUInt16(rxData, 100),
                EmitterOn_DAC = BitConverter.ToUInt16(rxData, 104),
                EmitterOff_DAC = BitConverter.ToUInt16(rxData, 106),
                Detector_DACA = BitConverter.ToUInt16(rxData, 178),
                Detector_DACB = BitConverter.ToUInt16(rxData, 180),
                Detector_DACC = BitConverter.ToUInt16(rxData, 182),
                Detector_DACD = BitConverter.ToUInt16(rxData, 184),
                Sag_TempSet_DAC = BitConverter.ToUInt16(rxData, 146),
                Sag_VLim_DAC = BitConverter.ToUInt16(rxData, 148),
                Sag_CLim_DAC = BitConverter.ToUInt16(rxData, 154),
                Sag_HLim_DAC = BitConverter.ToUInt16(rxData, 156),

                // 21.4.29 LabViewer Multiplexed Values
                DAC_MonModHighSet = BitConverter.ToSingle(rxData, 220),
                DAC_MonModLowSet = BitConverter.ToSingle(rxData, 224),
                DAC_MonTempSet = BitConverter.ToSingle(rxData, 228),
                DAC_MonTempSetCoarse = BitConverter.ToSingle(rxData, 232),
                DAC_MonSagnacTempSet = BitConverter.ToSingle(rxData, 236),
                DAC_MonSagnacILimH = BitConverter.ToSingle(rxData, 240),
                DAC_MonSagnacILimC = BitConverter.ToSingle(rxData, 244),
                DAC_MonSagnacVLim = BitConverter.ToSingle(rxData, 248),
                
                // ed1.6
                VInFaultCount = _headerLength == HeaderLength2048 ? BitConverter.ToUInt16(rxData, 441) : (ushort)0
            };
            f.ElectricalStatus = e;

            // The running counters are copied, so each frame carries the totals as of its own
            // decoding.
            f.FrameChecksumErrors = CheckSumErrors;
            f.FrameSequenceErrors = SequenceErrors;
            f.SystemUptime = BitConverter.ToUInt32(rxData, 186);
            f.CRC32_SystemCal = BitConverter.ToUInt32(rxData, 190);
            f.CRC32_DetectorCal = BitConverter.ToUInt32(rxData, 194);
            f.CRC32_DetectorROCal = BitConverter.ToUInt32(rxData, 198);
            f.CRC32_DetectorFactoryCal = BitConverter.ToUInt32(rxData, 202);
            f.CRC32_FPGA_Firmware = BitConverter.ToUInt32(rxData, 206);
            f.CRC32_Micro_Firmware = BitConverter.ToUInt32(rxData, 210);
            f.FrameTime = BitConverter.ToSingle(rxData, 214);

            // Zero-filled arrays are attached even for the short header, so consumers get arrays
            // of ArrLen entries either way.
            var i2C = new StI2CStatus();
            var i2CErrors = new ushort[i2C.Errors.ArrLen];
            i2C.Errors.aU16 = i2CErrors;
            var raw = new StAdcRawValues();
            var raw_az = new uint[raw.ArrLen];

            // Defaults for the short header, which lacks these fields: -100 for the second
            // humidity sensor readings and the plain TEC set point as the adjusted one.
            t.ExternalHumidity2 = -100.0f;
            t.ExternalRHTemperature2 = -100.0f;
            t.TECAdjustedSetPoint = t.TECSetPoint;

            if (_headerLength == HeaderLength2048)
            {
                f.EmitterElapsedTime = BitConverter.ToUInt32(rxData, 257);
                // Found and Ok are 32-bit counts split across two 16-bit words, low halves at 261
                // and 263, high halves at 473 and 475.
                i2C.Found = BitConverter.ToUInt16(rxData, 261) + BitConverter.ToUInt16(rxData, 473) * 65536u;
                i2C.Ok = BitConverter.ToUInt16(rxData, 263) + BitConverter.ToUInt16(rxData, 475) * 65536u;
                // The first 16 error counters sit at bytes 265 to 296; any beyond 16 continue at
                // 477, two bytes each.
                for (int j = 0; j < i2C.Errors.ArrLen; j++)
                    if (j < 16)
                        i2CErrors[j] = BitConverter.ToUInt16(rxData, 265 + 2 * j);
                    else
                        i2CErrors[j] = BitConverter.ToUInt16(rxData, 477 + 2 * (j - 16));
                i2C.Errors = i2CErrors;
                i2C.DipProbeEepromWrites = BitConverter.ToUInt32(rxData, 509);
                // Raw ADC values are 16-bit from offset 297; the last two entries are then
                // overwritten with the 32-bit encoder values.
                for (var j = 0; j < raw.ArrLen; j++)
                    raw_az[j] = BitConverter.ToUInt16(rxData, 297 + 2 * j);

                // encoders
                raw_az[raw.ArrLen - 2] = BitConverter.ToUInt32(rxData, 425);
                raw_az[raw.ArrLen - 1] = BitConverter.ToUInt32(rxData, 429);

                // External RH sensor
                t.ExternalHumidity2 = BitConverter.ToSingle(rxData, 433);
                t.ExternalRHTemperature2 = BitConverter.ToSingle(rxData, 437);

                // Fine TEC				
                t.TECAdjustedSetPoint = BitConverter.ToSingle(rxData, 443);
                f.CRC32_ArbWaveformFile = BitConverter.ToUInt32(rxData, 447);

                // The detector temperature is replaced only when this reading is strictly between
                // -25 and 80; otherwise the value from DoWork stays.
                float p68Temp = BitConverter.ToSingle(rxData, 451);
                if (p68Temp > -25.0f && p68Temp < 80.0f)
                    t.Detector = p68Temp;

                // v6.2.2                                                      
                f.CRC32_GainCal = BitConverter.ToUInt32(rxData, 455);
                f.CRC32_DarkCal = BitConverter.ToUInt32(rxData, 459);
                f.MicroControlReg = new StMicroControlReg(BitConverter.ToUInt32(rxData, 463));
                f.WatchdogEnabled = !f.MicroControlReg.WatchdogDisable;
                f.RemoteCommsResetCounter = BitConverter.ToUInt16(rxData, 467);
                f.WatchdogCounter = BitConverter.ToUInt16(rxData, 469);
                f.DdrResetCounter = BitConverter.ToUInt16(rxData, 471);
                f.CRC32_LabviewStorage = BitConverter.ToUInt32(rxData, 513);
                // A zero detector status from offset 26 falls back to the 32-bit word at 517.
                if (f.DetectorStatus.Ds == 0)
                    f.DetectorStatus.Ds = BitConverter.ToUInt32(rxData, 517);

                // chopper information
                f.FrameOutputTime = BitConverter.ToUInt32(rxData, 2039) * 25.0E-9f;
                // The output time set just above is a tick count times 25e-9 seconds, e.g. 40,000
                // ticks give 1 ms.
                f.AzDiagnostics.U32_2035 = BitConverter.ToUInt32(rxData, 2035);
                f.AzDiagnostics.U32_2031 = BitConverter.ToUInt32(rxData, 2031);
                f.AzDiagnostics.U32_2027 = BitConverter.ToUInt32(rxData, 2027);
                f.AzDiagnostics.U32_2023 = BitConverter.ToUInt32(rxData, 2023);
                f.AzDiagnostics.U16_2021 = BitConverter.ToUInt16(rxData, 2021);
                f.AzDiagnostics.U16_2019 = BitConverter.ToUInt16(rxData, 2019);
                f.AzDiagnostics.U16_2017 = BitConverter.ToUInt16(rxData, 2017);
                f.AzDiagnostics.U16_2015 = BitConverter.ToUInt16(rxData, 2015);
                f.AzDiagnostics.U8_2014 = rxData[2014];
                f.AzDiagnostics.U8_2013 = rxData[2013];
                f.AzDiagnostics.U8_2012 = rxData[2012];
                f.AzDiagnostics.U8_2011 = rxData[2011];

                // Chopper statistics come from the end of the long header, just below the
                // diagnostics block.
                var c = new StChopper
                {
                    DutyCycle = BitConverter.ToUInt16(rxData, 2009),
                    MaxFrequencyError = BitConverter.ToUInt16(rxData, 2007),
                    MaxPhaseError = BitConverter.ToInt16(rxData, 2003),
                    MinPhaseError = BitConverter.ToInt16(rxData, 2001),
                    AvgPhaseError = BitConverter.ToInt16(rxData, 1999)
                };
                f.SystemStatus.FpgaControlReg = BitConverter.ToUInt16(rxData, 2005);
                f.ChopperStatus = c;
                // FPGA control register bits 2 and 3 are ORed into frame status bits 8 and 9,
                // keeping the bits DoWork set from offset 14; e.g. register value 0x000C adds
                // 0x0300.
                f.FrameStatus.Ds |= (ushort)(((f.SystemStatus.FpgaControlReg & (1 << 2)) > 0) ? 1 << 8 : 0);
                f.FrameStatus.Ds |= (ushort)(((f.SystemStatus.FpgaControlReg & (1 << 3)) > 0) ? 1 << 9 : 0);
            }

            // Attached after the branch so both header lengths yield the same set of fields.
            f.AdcRawValues = raw_az;
            f.I2CStatus = i2C;
            f.TemperatureStatus = t;

            // One bit per fault, several of them from negated found or initialised flags; e.g. an
            // uninitialised detector plus a Sagnac shutdown gives 256 + 512 = 768.
            var errorBits = 0u;
            errorBits |= (uint)(f.FrameStatus.MemoryFailed ? 1 : 0);
            errorBits |= (uint)(!f.DetectorStatus.FlashFound ? 2 : 0);
            errorBits |= (uint)(f.DetectorStatus.RoCalInvalid ? 4 : 0);
            errorBits |= (uint)(f.DetectorStatus.DetectorCalInvalid ? 8 : 0);
            errorBits |= (uint)(f.DetectorStatus.SysCalInvalid ? 16 : 0);
            errorBits |= (uint)(f.DetectorStatus.GainCalInvalid ? 32 : 0);
            errorBits |= (uint)(f.DetectorStatus.DarkCalInvalid ? 64 : 0);
            errorBits |= (uint)(f.DetectorStatus.FactoryCalInvalid ? 128 : 0);
            errorBits |= (uint)(!f.DetectorStatus.DetectorInitialised ? 256 : 0);
            errorBits |= (uint)(f.SystemStatus.SagnacShutdown ? 512 : 0);
            errorBits |= (uint)(!f.DetectorStatus.ExtTempSensorsFound ? 1024 : 0);
            errorBits |= (uint)(!f.DetectorStatus.ExtHumidSensorFound ? 2048 : 0);
            errorBits |= (uint)(f.SystemStatus.FPGAError ? 4096 : 0);
            errorBits |= (uint)(f.SystemStatus.VInFault ? 8192 : 0);
            errorBits |= (uint)(f.DetectorStatus.LabviewStorageInvalid ? 16384 : 0);
            f.Errors = new StErrors(errorBits);

            // Warnings use the same scheme, from frame status flags set from offset 14 and the
            // FPGA bits ORed in above.
            var warningBits = 0u;
            warningBits |= (uint)(f.FrameStatus.CpUnHappy ? 1 : 0);
            warningBits |= (uint)(f.FrameStatus.TecUnHappy ? 2 : 0);
            warningBits |= (uint)(f.FrameStatus.SagnacTecUnHappy ? 4 : 0);
            f.Warnings = new StWarnings(warningBits);
            return f;
        }

        /// <summary>
        /// BackgroundWorker body: polls the device, reconnects when needed and parses the byte
        /// stream into frames until cancellation. Each frame with a good checksum is reported
        /// through ReportProgress, with the operating mode as the progress value and the decoded
        /// data as user state.
        /// </summary>
        public void DoWork(object sender, DoWorkEventArgs args)
        {
            // Specified packet length for USB read. A whole number divisor of 32k is probably a good plan
            var packet = new byte[65536];
            // Parser state kept across reads: syncFound says the sync pattern has been seen, and
            // state is both the sync hunt step and the next write index into _rxData.
            var syncFound = false;

            // Computed once per frame when the header is complete and kept until the next header.
            var payloadLength = 0U;
            var frameLength = 0U;

            _worker = sender as BackgroundWorker;

            // reset header parser (idle until header detected)
            var state = 0; // State machine for hunting for the beginning of the Frame

            // track hearbeat and trigger to close port if error
            int idlePolls = 0;
            // Rises on each failed status poll and falls on each good one; reaching 10 closes the
            // port.
            int errorCounter = 0;

            // Select 2048 or 256 length header (used in parser of incoming message box)
            var use2048 = true;
            // use2048 picks the header length at the next sync; headerLengthFixed becomes 1 after
            // the first good checksum and stops any further switching.
            var headerLengthFixed = 0;
            var frameCols = 0;
            var frameRows = 0;
            
            // A thread's name can be set only once, hence the null check.
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "data thread";

            // Each run re-arms the first-frame exemption from the sequence check.
            _firstFrame = true;

            // Loop to handle incoming data transfers
            while (!_worker.CancellationPending)
            {
                var bytesLeft = 0U;
                var numBytesAvailable = 0U;
                // Starts as an error so a failed or skipped status poll never leads to a read.
                var rxStatus = FTDI.FT_STATUS.FT_IO_ERROR;

                try
                {
                    if (_port != null && _port.IsOpen)
                    {
                        rxStatus = _port.GetRxBytesAvailable(ref numBytesAvailable);
                        if (rxStatus != FTDI.FT_STATUS.FT_OK)
                        {
                            errorCounter++;
                            Thread.Sleep(10);
                            // The == test closes the port once, when the count reaches 10; the
                            // next poll then takes the reconnect path.
                            if (errorCounter == 10)
                                CloseDown();
                        }
                        else if (errorCounter > 0)
                        {
                            errorCounter--;
                        }
                    }
                    else
                    {
                        // Reconnect path: waits a second per attempt and reuses the last serial
                        // number; the error count restarts only once a port opens.
                        Thread.Sleep(1000);
                        if (FindPort(_serialNumber))
                        {
                            errorCounter = 0;
                        }
                    }
                }
                catch (Exception )
                {
                }

                // Debug mode suppresses every read, so the loop only idles.
                if (DebugUsbComms)
                    numBytesAvailable = 0;

                if (numBytesAvailable > 0 && rxStatus == FTDI.FT_STATUS.FT_OK)
                {
                    idlePolls = 0; // reset idle poll counter

                    // bytesLeft receives the count actually read and drives the inner loop.
                    _port.Read(packet, numBytesAvailable, ref bytesLeft);

                    // Index into packet; reset to 0 when leftover bytes of a finished frame are
                    // moved to the front of packet.
                    var i = 0U; // buffer index 

                    while (bytesLeft > 0)
                    {
                        // While _resetAcq is set, the rest of the block is discarded and the hunt
                        // restarts with the next read.
                        if (_resetAcq)
                        {
                            syncFound = false;
                            break;
                        }

                        // search payload header
                        if (!syncFound)
                        {
                            // Hunts for the bytes 0xDE 0xED 0xF1 0xF0 one byte per iteration; a
                            // mismatch returns to state 0, and reaching state 4 sets syncFound.
                            switch (state)
                            {
                                case 0:
                                    if (packet[i] == 0xDE)
                                        state++;
                                    else
                                        state = 0;
                                    break;
                                case 1:
                                    if (packet[i] == 0xED)
                                        state++;
                                    else
                                        state = 0;
                                    break;
                                case 2:
                                    if (packet[i] == 0xF1)
                                        state++;
                                    else
                                        state = 0;

                                    break;
                                case 3:
                                    if (packet[i] == 0xF0)
                                    {
                                        state++;
                                        syncFound = true;
                                        // The header length is chosen here, so a flip of use2048
                                        // takes effect at the next sync, not mid-frame.
                                        _headerLength = use2048 ? HeaderLength2048 : HeaderLength256;
                                    }
                                    else
                                        state = 0;
                                    break;
                                default:
                                    state = 0;
                                    break;
                            }

                            // stick this byte into the buffer for checksum
                            if (state > 0)
                                _rxData[state - 1] = packet[i];

                            // housekeeping....
                            bytesLeft--;
                            // The store above keeps the sync bytes at _rxData[0..3], so they are
                            // part of the checksummed bytes.
                            i++;
                            if (state > 4) bytesLeft = 0;
                        }
                        else
                        {
                            // Header bytes are copied one per iteration so state lands exactly on
                            // _headerLength, where the frame size is worked out once.
                            if (state < _headerLength) // Read the payload header into _rxData one byte at a time
                            {
                                _rxData[state++] = packet[i++];
                                bytesLeft--;
                            }


                            if (state > (_headerLength - 1))
                            {
                                // This is the payload information header...
                                // After header we have multiple reads to get the actual data frame until...
                                if (state == _headerLength)
                                {
                                    // calculate the length of the responding frame given the request parameters and update byte counter
                                    frameRows = _rxData[7] * 256 + _rxData[6];
                                    frameCols = _rxData[5] * 256 + _rxData[4];
                                    var format = _rxData[8];
                                    // Rows and columns are little-endian 16-bit values at bytes
                                    // 6-7 and 4-5, and byte 8 is bytes per pixel; e.g. 240 rows,
                                    // 320 columns and format 2 give 153,600 payload bytes and,
                                    // with the 2047-byte header, a frameLength of 155,651.
                                    payloadLength = (uint)(frameRows * frameCols * format);
                                    // payloadLength is in bytes. frameLength is the total bytes
                                    // needed: header, then payload, then a 4-byte checksum.
                                    frameLength = (uint)(payloadLength + _headerLength + 4);
                                } 

                                // the payload header has said we have a frame about to be transferred that's larger than the receive buffer
                                if (frameLength > _rxData.Length)
                                {
                                    // An oversized frame resets the parser, so later reads hunt
                                    // for a new sync pattern.
                                    Console.Write(@"!");
                                    state = 0;
                                    syncFound = false;
                                }

                                // Retrieve the FrameCount now in case we have a USB read that has a 'bonus' bit of the next frame too
                                var frameCount = _rxData[10];

                                // Copies the rest of the block in one go, clamped to the end of
                                // _rxData; bytes past this frame are dealt with after the
                                // checksum.
                                if (bytesLeft > 0) // We have a 'payload' of bytes to write...
                                {
                                    // Check that writing all the remaining bytes from packet (from index i = loc) to rxData (from index startByte = state)
                                    // with a length of bytesLeft isn't going to exceed the length of rxData.

                                    if (state + bytesLeft > _rxData.Length)
                                    {
                                        // We only want to copy as many bytes as are left in rxData, so that it's end is reached in the following copy).

                                        var numBytesToCopy = (_rxData.Length - state);

                                        Buffer.BlockCopy(packet, (int)i, _rxData, state, numBytesToCopy);
                                        state += numBytesToCopy;
                                        bytesLeft -= (uint)numBytesToCopy;
                                    }
                                    else
                                    {
                                        Buffer.BlockCopy(packet, (int)i, _rxData, state, (int)bytesLeft); state += (int)bytesLeft; bytesLeft = 0;
                                    }
                                }

                                // got everything we requested
                                if (state >= frameLength)
                                {
                                    // The checksum is the 32-bit wrapping sum of every byte before
                                    // the trailing four, sync and header included; e.g. bytes
                                    // summing to 70,000 must be followed by 0x00011170.
                                    var checksumValue = 0U;
                                    for (var sums = 0; sums < frameLength - 4; sums++)
                                        checksumValue += _rxData[sums];

                                    // The expected sum sits immediately after the payload.
                                    if (BitConverter.ToUInt32(_rxData, (int)payloadLength + _headerLength) != checksumValue)
                                    {
                                        CheckSumErrors++;
                                        _headerCheckSumErrors++;

                                        // Until the header length is locked, every third checksum
                                        // failure flips between the short and long header so the
                                        // parser can try the other size; the flip applies at the
                                        // next sync.
                                        if (_headerCheckSumErrors >= 3 && headerLengthFixed == 0)
                                        {
                                            use2048 = !use2048;
                                            _headerCheckSumErrors = 0;
                                        }
                                        
                                        syncFound = false;
                                    }
                                    else
                                    {
                                        // On the first good frame up to three errors are taken
                                        // back from the public count, e.g. 4 errors before the
                                        // lock leave 1.
                                        if (headerLengthFixed == 0 && CheckSumErrors >= 3)
                                            CheckSumErrors -= 3;

                                        headerLengthFixed = 1;

                                        syncFound = false;
                                        

                                        // Counters wrap as bytes, so 0 after 255 is in sequence.
                                        if (frameCount != (byte)(_lastFrameCount + 1) && !_firstFrame)
                                            SequenceErrors++;
                                        
                                        _firstFrame = false;

                                        // Unknown data format values (e.g. 0xFF error state) fall back to a raw frame
                                        EnOperatingModes dataFormatType;
                                        try
                                        {
                                            // Byte 9 gives the operating mode; a value with no
                                            // enum name makes GetName return null and Parse throw,
                                            // which lands on RawFrame.
                                            dataFormatType = (EnOperatingModes)Enum.Parse(typeof(EnOperatingModes), Enum.GetName(typeof(EnOperatingModes), _rxData[9]));
                                        }
                                        catch (Exception)
                                        {
                                            dataFormatType = EnOperatingModes.RawFrame;
                                        }

                                        Console.WriteLine("\nF" + dataFormatType.ToString() + "(" + frameCount + ") ");

                                        // Raw capture frames are decoded and reported as raw
                                        // frames.
                                        if (dataFormatType == EnOperatingModes.RawCapture)
                                            dataFormatType = EnOperatingModes.RawFrame;

                                        // The detector reading is 24-bit, low byte at 13, middle
                                        // at 11 and high at 12; e.g. 0x10, 0x20 and 0x01 give 16 +
                                        // 8192 + 65536 = 73,744.
                                        var frameTemperature = _utils.CalculateDetectorTemperature(_detectorConfig.DetectorType, (uint)(_rxData[13] + _rxData[11] * 256 + _rxData[12] * 65536.0));

                                        switch (dataFormatType)
                                        {
                                            case EnOperatingModes.LabviewStorageFile:
                                                byte[] lvsf;
                                                // Copies LabviewStorageLength bytes when it is set
                                                // and fits in the rows * cols * 4 payload, otherwise
                                                // the whole payload; e.g. 1 row of 1024 with a
                                                // length of 3000 copies 3000 of the 4096 bytes.
                                                if (frameRows * frameCols * 4 >= LabviewStorageLength && LabviewStorageLength > 0)
                                                {
                                                    lvsf = new byte[LabviewStorageLength];
                                                    Buffer.BlockCopy(_rxData, _headerLength, lvsf, 0, (int)LabviewStorageLength);
                                                }
                                                else
                                                {
                                                    lvsf = new byte[frameRows * frameCols * 4];
                                                    Buffer.BlockCopy(_rxData, _headerLength, lvsf, 0, lvsf.Length);
                                                }
                                                _worker.ReportProgress((int)dataFormatType, lvsf
                                            );

                                                break;
                                            case EnOperatingModes.GainCalData:
                                            case EnOperatingModes.DarkCalData:
                                                var vframe = new float[frameRows, frameCols];
                                                // Calibration frames are 32-bit floats, frameRows
                                                // rows by frameCols columns. BlockCopy counts bytes,
                                                // so the element count is multiplied by 4.
                                                Buffer.BlockCopy(_rxData, _headerLength, vframe, 0, vframe.Length * 4);

                                                // Both calibration modes report the same float
                                                // array, told apart only by the mode value.
                                                if (dataFormatType == EnOperatingModes.DarkCalData)
                                                    _worker.ReportProgress((int)dataFormatType, vframe);
                                                else
                                                    _worker.ReportProgress((int)dataFormatType, vframe
                                                );
                                                break;
                                            case EnOperatingModes.RawFrame:
                                            case EnOperatingModes.AveragedRawFrames:
                                            case EnOperatingModes.FiltLockedInFrames:
                                            case EnOperatingModes.AvgLockedInFrames:
                                                // offset is 0, so rows are copied starting right
                                                // after the header.
                                                var offset = 0;
                                                var nf = frameRows - offset;

                                                short[,] frame;

                                                // Lock-in frames with twice the active-area columns
                                                // hold pairs of adjacent values; each pair becomes
                                                // one pixel of magnitude sqrt(a*a + b*b), truncated
                                                // to short (3 and 4 give 5), and the frame is
                                                // reported as AvgLockedInFrames.
                                                if ((dataFormatType == EnOperatingModes.AvgLockedInFrames || dataFormatType == EnOperatingModes.FiltLockedInFrames)
                                                    && nf == _detectorConfig.ActiveArea.Rows && frameCols == _detectorConfig.ActiveArea.Cols * 2)
                                                {
                                                    dataFormatType = EnOperatingModes.AvgLockedInFrames;

                                                    frame = new short[nf, frameCols / 2];
                                                    try
                                                    {
                                                        var frame_temp = new short[nf, frameCols];
                                                        Buffer.BlockCopy(_rxData, _headerLength + offset * frameCols * 2, frame_temp, 0, nf * frameCols * 2);
                                                        for (var row = 0; row < nf; row++)
                                                            for (var col = 0; col < frameCols; col += 2)
                                                                frame[row, col / 2] = (short)Math.Sqrt(frame_temp[row, col] * frame_temp[row, col] + frame_temp[row, col + 1] * frame_temp[row, col + 1]);

                                                    }
                                                    catch (Exception errMsg)
                                                    {
                                                        // On failure the message is printed and the partly
                                                        // filled frame is still reported.
                                                        Console.WriteLine(errMsg.Message + errMsg.InnerException?.Message);
                                                    }

                                                }
                                                else
                                                {
                                                    frame = new short[nf, frameCols];
                                                    // Raw frames are 16-bit values: nf rows by frameCols
                                                    // columns, so nf * frameCols * 2 bytes are copied
                                                    // after the header.
                                                    Buffer.BlockCopy(_rxData, _headerLength + offset * frameCols * 2, frame, 0, nf * frameCols * 2);
                                                }
                                                
                                                _aFrame.Data = frame;
                                                _aFrame.FrameSequenceErrors = SequenceErrors;
                                                _aFrame.FrameChecksumErrors = CheckSumErrors;
                                                _aFrame.FrameNumber = frameCount;

                                                // Frame status comes from the short part of the
                                                // header; the pixel counts keep only their low 24
                                                // bits.
                                                var st = new StFrameStatus
                                                {
                                                    Ds = BitConverter.ToUInt16(_rxData, 14),
                                                    FrameAverage = BitConverter.ToInt16(_rxData, 16),
                                                    OverRangePixels = (BitConverter.ToUInt32(_rxData, 18) & 0xFFFFFF),
                                                    UnderRangePixels = (BitConverter.ToUInt32(_rxData, 22) & 0xFFFFFF)
                                                };

                                                // Light and dark averages exist only in the last
                                                // four bytes of the long header.
                                                if (_headerLength == HeaderLength2048)
                                                {
                                                    st.LightAverage = BitConverter.ToInt16(_rxData, 2043);
                                                    st.DarkAverage = BitConverter.ToInt16(_rxData, 2045);
                                                }

                                                _aFrame.FrameStatus = st;
                                                // Runs after FrameStatus is set because it ORs FPGA
                                                // bits into it and reads its flags for the warnings.
                                                _aFrame = UpdateFrameHeader(_aFrame, _rxData, frameTemperature, _headerLength);
                                                // Published before reporting so GetProxyFrameData
                                                // returns this frame; the writer, if logging, is
                                                // given it next.
                                                _proxyFrameData = _aFrame;
                                                _worker.ReportProgress((int)dataFormatType, _aFrame);
                                                _dataWriter?.LogData(_aFrame);
                                                break;
                                            default:
                                                // Any other mode reports only the progress value 99,
                                                // with no data.
                                                _worker.ReportProgress(99);
                                                break;
                                        }
                                    }

                                    // got a partial frame at the end of the message block.. better save this?
                                    if (state > frameLength)
                                    {
                                        // Bytes past frameLength belong to the next frame; they
                                        // are moved to the front of packet and parsed in the same
                                        // loop, e.g. frameLength 155,651 and state 160,000 leave
                                        // 4,349 bytes. If the copy reached the end of _rxData they
                                        // are dropped.
                                        if (state < _rxData.Length)
                                        {
                                            // Move partial frame in bytes: frameLength ->  state - frameLength
                                            bytesLeft = (uint)(state - frameLength);
                                            Buffer.BlockCopy(_rxData, (int)frameLength, packet, 0, (int)bytesLeft);
                                        }
                                        else
                                            bytesLeft = 0;
                                        i = 0;
                                    }

                                    // header reset when frame completed
                                    state = 0;
                                    // Stored even after a checksum failure, so the next frame is
                                    // compared with this one's counter.
                                    _lastFrameCount = frameCount;
                                }
                            }
                        }
                    }

                    // Empty packet
                    Array.Clear(packet, 0, packet.Length);
                }
                else
                {

                    // No data: each idle poll sleeps 10 ms, and after more than 100 in a row,
                    // about a second, any partial frame is dropped and the hunt restarts, printing
                    // the abandoned state.
                    Thread.Sleep(10);
                    idlePolls++;
                    if (idlePolls > 100)
                    {
                        Console.Write(@"T" + state + @" ");
                        syncFound = false;
                        idlePolls = state = 0;
                        Array.Clear(packet, 0, packet.Length);
                    }
                }
            } // end for loop

            // Mark the work as cancelled once the loop has exited
            args.Cancel = true;

            // all done, clean up and release memory
            GC.Collect();
        }

        /// <summary>
        /// Starts logging decoded raw-type frames to folder; returns ErrAlreadyLogging if a writer
        /// exists and ErrFileError if the writer cannot be created, leaving logging off.
        /// </summary>
        public EnErrorCodes StartLoggingToFolder(string folder, CardProperties cp, bool oneCycle, bool logBitmap, bool logColour, int offset, int scale,
            string filePrefix, int logDecimate)
        {
            if (_dataWriter != null)
                return EnErrorCodes.ErrAlreadyLogging;

            try
            {
                _dataWriter = new ClsDataWriter(folder, cp, oneCycle, logBitmap, logColour, offset, scale, filePrefix, logDecimate);

            }
            catch (Exception )
            {
                return EnErrorCodes.ErrFileError;
            }

            return EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// Stops and drops the writer; calling it when not logging also returns ErrNone.
        /// </summary>
        public EnErrorCodes StopLogging()
        {
            if (_dataWriter == null)
                return EnErrorCodes.ErrNone;
            _dataWriter.Stop();
            _dataWriter = null;
            return EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// Logging figures fall back to 0, and StoppedLogging to true, when no writer exists.
        /// </summary>
        public int FramesLogged => _dataWriter?.FramesLogged ?? 0;

        public int FramesPending => _dataWriter?.FramesPending ?? 0;

        public bool StoppedLogging => _dataWriter?.StoppedLogging ?? true;

        public int FramesToLog => _dataWriter?.FramesToLog ?? 0;

        /// <summary>
        /// Byte length of the storage file expected in LabviewStorageFile frames; 0 copies the
        /// whole payload area.
        /// </summary>
        public uint LabviewStorageLength { get; set; }
    }
}
