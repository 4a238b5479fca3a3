// Stand-in for the microbolometer camera card itself (a device), reached only through the FTDI
// calls in FTDI.cs. It is not the card's firmware: it keeps the card's registers and files in
// memory, answers the commands that arrive on the control port, and streams frames on the data
// port, computing every answer from what was written to it. One card is shared by every FTDI
// instance in the process.
//
// Framing on the control port, both ways little-endian:
//   command: EnCommands value (2), payload length (2), payload, checksum (1)
//   reply:   the same command (2), status (1, 0 = good), payload length (2), payload, checksum (1)
//   The checksum is the low byte of the sum of every byte before it.
//
// Power-up state, one ULIS_UL05251_026 detector:
//   USB, in list order: TTL232RG-VIP service cable FT232R 0x04036001 serial FTVIP001 at LocId
//     0x1021; control port FT232R 0x415A1001 serial 12345 at 0x1011; data port FT2232H 0x415A1002
//     serial 12345 at 0x1012 (its channel A lists as 12345A).
//   Micro (EnMicroRegs): firmware 6.2 build 1234, boot version 1.3, device type 1.2, HW rev 2;
//     control register 0x40000000 (watchdog disabled, both TECs enabled); board temperatures
//     31.2, 30.5 and 29.8 C; TEC current, voltage and temperature readings 850, 1200, 3000, and
//     the Sagnac TEC's 420, 900, 2500; emitter 200 mW on, 20 mW off, 5 Hz, duty cycle 5,
//     internal modulation, constant power, 12.5 / 11.0 ohm; detector set point 30 C; Sagnac set
//     point 25 C, heat and cool limits 2000, voltage limit 5000; pixel thresholds -2000 / 2000;
//     detector HW rev 3, ESN 0x05251000..0x05251003, dip probe ESN 0x00D1B0E5, detector serial
//     UL05251-0417; I2C devices 0x1F found and ok, with 3 errors on the main DAC and 1 on the
//     first sensor.
//   FPGA (EnFpgaRegs): version 7.16 build 55; control 0x0060 (running continuously); maximum and
//     active area 320 x 240; pixel clock 10000 kHz; exposure 100 clocks (10 us); grab time 4;
//     duty cycle 50 %; DRAM 256 MiB; detector type 2; raw frames; pixel thresholds -2000 / 2000;
//     chopper park trim 128.
//   Files: none, so the gain, dark and LabVIEW storage calibrations are invalid.
//   Frames: one every 50 ms while running; one that finds the 1 MiB USB FIFO full is lost, though
//     its number is used. Raw, averaged and raw capture pixels are row + column + frame number
//     (detector coordinates); locked-in pixels are the pair (3 x that, 4 x that), whose magnitude
//     is 5 x that.
//   The detector temperature in a frame is the TEC set point, as this detector's 24-bit reading
//     and as the probe's float reading at 451.
//   The watchdog, once enabled, resets the micro if it is not pinged for 2 s. An SCD action
//   runs for 300 ms.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace FTD2XX_NET
{
    internal class UsbPort
    {
        public FTDI.FT_DEVICE Type;
        public uint LocId;
        public ushort VendorId;
        public ushort ProductId;
        public string Serial;
        public string Description;
        public bool IsOpen;
        private byte[] _rx = new byte[0];
        private int _rxStart;

        // an FT2232H lists its channel A under the EEPROM's serial and description followed by A
        public string ListedSerial => Type == FTDI.FT_DEVICE.FT_DEVICE_2232H ? Serial + "A" : Serial;
        public string ListedDescription => Type == FTDI.FT_DEVICE.FT_DEVICE_2232H ? Description + " A" : Description;

        public int Pending => _rx.Length - _rxStart;

        public void Add(byte[] data)
        {
            var rx = new byte[Pending + data.Length];
            Buffer.BlockCopy(_rx, _rxStart, rx, 0, Pending);
            Buffer.BlockCopy(data, 0, rx, Pending, data.Length);
            _rx = rx;
            _rxStart = 0;
        }

        public int Take(byte[] buffer, int count)
        {
            count = Math.Min(count, Pending);
            Buffer.BlockCopy(_rx, _rxStart, buffer, 0, count);
            _rxStart += count;
            return count;
        }

        public void Clear()
        {
            _rx = new byte[0];
            _rxStart = 0;
        }
    }

    internal static class Card
    {
        internal static readonly object Lock = new object();

        internal static readonly UsbPort[] Ports =
        {
            new UsbPort { Type = FTDI.FT_DEVICE.FT_DEVICE_232R, LocId = 0x1021, VendorId = 0x0403, ProductId = 0x6001, Serial = "FTVIP001", Description = "TTL232RG-VIP" },
            new UsbPort { Type = FTDI.FT_DEVICE.FT_DEVICE_232R, LocId = 0x1011, VendorId = 0x415A, ProductId = 0x1001, Serial = "12345", Description = "Microbolometer Control Port" },
            new UsbPort { Type = FTDI.FT_DEVICE.FT_DEVICE_2232H, LocId = 0x1012, VendorId = 0x415A, ProductId = 0x1002, Serial = "12345", Description = "Microbolometer Data Port" }
        };

        private static UsbPort Control => Ports[1];
        private static UsbPort Data => Ports[2];

        // commands (EnCommands)
        private const ushort FwVerGet = 0x03, ResetSoft = 0x04, GetDevType = 0x05, HwRevision = 0x06, ResetCold = 0x07,
            DownloadInit = 0x10, DownloadChunk = 0x11, DownloadEnd = 0x12, ResetFpga = 0x104, ReadVersion = 0x105,
            ReadGeneric = 0x118, WriteGeneric = 0x119, FwErase = 0x201, FwEraseStat = 0x202, DownloadFile = 0x300,
            UploadFile = 0x301, EraseFile = 0x302, FormatStorage = 0x310, SaveRuntimeSettings = 0x380,
            ForceCalReload = 0x381, ReadDetectorSernum = 0x382, HandleRtc = 0x400, ResetI2CErrors = 0x501,
            HeaderData = 0x700, WatchdogReset = 0x800, WatchdogDisable = 0x801;

        private static readonly ushort[] BootloaderCommands = { ResetSoft, ResetCold, FwErase, FwEraseStat, DownloadInit, DownloadChunk, DownloadEnd };

        // micro registers (EnMicroRegs), byte addresses
        private const int MicroVersion = 0x0, MicroControl = 0xA, BoardTemp2 = 0x10, BoardTemp1 = 0x12, DetectorPcbTemp = 0x14,
            TecCurrent = 0x1E, TecVoltage = 0x20, TecTemperature = 0x26, IrModPower = 0x99, IrModFreq = 0x9D, IrModDuty = 0xA7,
            MicroBuild = 0xA9, ModSource = 0xC0, DetectorStatus = 0xC1, IrResistance = 0x15E, IrLivepower = 0x166,
            LabviewStorageLength = 0x1D2, PowerMode = 0x1F8, BootVersion = 0x209, IrModPowerOff = 0x213, IrResistanceOff = 0x227, IrLivepowerOff = 0x22F,
            SagnacCurrent = 0x270, SagnacTemperature = 0x274, SagnacVoltage = 0x276, MicroStatus = 0x2A2,
            SagnacSetpoint = 0x2AE, SagnacHeatLimit = 0x2B2, SagnacCoolLimit = 0x2B4, SagnacVoltLimit = 0x2B6,
            DetectorSetpoint = 0x2C2, UnderRange = 0x302, OverRange = 0x304, DetectorHwRev = 0x402, Esn = 0x403,
            DipProbeEsn = 0x427;

        // FPGA registers (EnFpgaRegs), byte addresses from FpgaBase
        private const int FpgaBase = 100000, FpgaVersion = 100000, FpgaControl = 100010, AreaStartCol = 100020,
            AreaEndCol = 100024, AreaStartRow = 100028, AreaEndRow = 100032, ModDutyPercent = 100046, GrabTime = 100060,
            ExpTime = 100068, MaxCols = 100116, MaxRows = 100120, RamSize = 100128, PixelClockKhz = 100136,
            DetectorType = 100256, OperatingMode = 100258, FpgaUnderRange = 100598, FpgaOverRange = 100602,
            ChopperParkTrim = 100776, FpgaBuild = 100778;

        // micro control register bits
        private const uint TecDisable = 1, SagnacDisable = 1 << 3, ScdReset = 1 << 16, ScdRead = 1 << 19, ScdWrite = 1 << 20,
            ScdActions = ScdReset | 1 << 18 | ScdRead | ScdWrite, RexReset = 1u << 27 | 1u << 31, WatchdogOff = 1 << 30;

        // FPGA control register bits
        private const uint Run = 1 << 5, Continuous = 1 << 6;

        private const int HeaderLength = 2047, UploadChunk = 4096, FifoBytes = 1024 * 1024, FramePeriodMs = 50,
            WatchdogTimeoutMs = 2000, ScdActionMs = 300;
        private const byte HwRev = 2;
        private const string DetectorSerial = "UL05251-0417", GainFile = "1:/gains.bin", DarkFile = "1:/offsets.bin",
            StorageFile = "0:/lvstore.bin", FpgaFile = "fpga.rbf";

        private static readonly byte[] Empty = new byte[0];
        private static readonly byte[] Micro = new byte[2048];
        private static readonly byte[] Fpga = new byte[1024];
        private static readonly byte[] FpgaPowerUp;
        private static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        private static readonly ushort[] I2CErrors = new ushort[32];
        private static readonly List<byte> Command = new List<byte>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly Stopwatch Uptime = Stopwatch.StartNew();

        private static bool _bootloader, _warmReset, _erased;
        private static ushort _rexResets, _watchdogResets;
        private static byte _frameCounter;
        private static long _nextFrame, _lastPing, _scdStart;
        private static uint _fpgaCrc, _microCrc;
        private static string _transferName;
        private static int _transferSize;
        private static MemoryStream _transfer;

        static Card()
        {
            Put(MicroVersion, 0x0602, 2);
            Put(MicroBuild, 1234, 4);
            Put(BootVersion, 0x0103, 2);
            Put(MicroControl, WatchdogOff, 4);
            Put(BoardTemp1, 312, 2);
            Put(BoardTemp2, 305, 2);
            Put(DetectorPcbTemp, 298, 2);
            Put(TecCurrent, 850, 2);
            Put(TecVoltage, 1200, 2);
            Put(TecTemperature, 3000, 2);
            Put(SagnacCurrent, 420, 2);
            Put(SagnacVoltage, 900, 2);
            Put(SagnacTemperature, 2500, 2);
            Put(IrModPower, 200, 2);
            Put(IrModPowerOff, 20, 2);
            Put(IrModFreq, 5, 2);
            Put(IrModDuty, 5, 1);
            Put(ModSource, 2, 1);
            Put(PowerMode, 4, 1);
            PutFloat(IrResistance, 12.5f);
            PutFloat(IrResistanceOff, 11.0f);
            PutFloat(DetectorSetpoint, 30f);
            PutFloat(SagnacSetpoint, 25f);
            Put(SagnacHeatLimit, 2000, 2);
            Put(SagnacCoolLimit, 2000, 2);
            Put(SagnacVoltLimit, 5000, 2);
            Put(UnderRange, -2000, 2);
            Put(OverRange, 2000, 2);
            Put(DetectorHwRev, 3, 1);
            for (int i = 0; i < 4; i++)
                Put(Esn + 4 * i, 0x05251000 + i, 4);
            Put(DipProbeEsn, 0x00D1B0E5, 4);

            Put(FpgaVersion, 0x0710, 2);
            Put(FpgaBuild, 55, 2);
            Put(FpgaControl, Run | Continuous, 2);
            Put(AreaEndCol, 319, 2);
            Put(AreaEndRow, 239, 2);
            Put(ModDutyPercent, 50, 1);
            Put(GrabTime, 4, 4);
            Put(ExpTime, 100, 2);
            Put(MaxCols, 320, 2);
            Put(MaxRows, 240, 2);
            Put(RamSize, 256 * 1024 * 1024, 4);
            Put(PixelClockKhz, 10000, 2);
            Put(DetectorType, 2, 1);
            Put(FpgaUnderRange, -2000, 2);
            Put(FpgaOverRange, 2000, 2);
            Put(ChopperParkTrim, 128, 1);
            FpgaPowerUp = (byte[])Fpga.Clone();

            I2CErrors[1] = 3;
            I2CErrors[5] = 1;
        }

        // Bytes written to a port: the control port takes commands; the others ignore them.
        internal static void Receive(UsbPort port, byte[] data, int count)
        {
            if (port != Control)
                return;
            lock (Lock)
            {
                Command.AddRange(data.Take(count));
                while (Command.Count >= 5 && Command.Count >= (Command[2] | Command[3] << 8) + 5)
                {
                    int length = Command[2] | Command[3] << 8;
                    byte[] message = Command.GetRange(0, length + 5).ToArray();
                    Command.RemoveRange(0, length + 5);

                    byte[] reply = null;
                    if (Checksum(message, length + 4) == message[length + 4])
                    {
                        Tick();
                        try
                        {
                            reply = Execute(BitConverter.ToUInt16(message, 0), message.Skip(4).Take(length).ToArray());
                        }
                        catch (Exception)
                        {
                            // a short payload, an address outside the registers or a missing file
                        }
                    }

                    var answer = new byte[(reply?.Length ?? 0) + 6];
                    answer[0] = message[0];
                    answer[1] = message[1];
                    answer[2] = (byte)(reply == null ? 1 : 0);
                    PutBytes(answer, 3, reply?.Length ?? 0, 2);
                    reply?.CopyTo(answer, 5);
                    answer[answer.Length - 1] = Checksum(answer, answer.Length - 1);
                    port.Add(answer);
                }
            }
        }

        internal static uint Available(UsbPort port)
        {
            lock (Lock)
            {
                if (port == Data)
                    Stream();
                return (uint)port.Pending;
            }
        }

        private static byte Checksum(byte[] data, int count)
        {
            return (byte)data.Take(count).Sum(b => b);
        }

        private static byte[] Execute(ushort command, byte[] payload)
        {
            if (_bootloader && !BootloaderCommands.Contains(command))
                return null;

            switch (command)
            {
                case ReadGeneric:
                    return Read(BitConverter.ToInt32(payload, 0), BitConverter.ToUInt16(payload, 4));
                case WriteGeneric:
                    return Write(BitConverter.ToInt32(payload, 0), payload.Skip(4).ToArray());
                case FwVerGet:
                    return Read(MicroVersion, 2).Concat(Read(MicroBuild, 4)).ToArray();
                case ReadVersion:
                    return Read(FpgaVersion, 2).Concat(Read(FpgaBuild, 2)).Concat(new byte[2]).ToArray();
                case GetDevType:
                    return new byte[] { 1, 2 };
                case HwRevision:
                    return new[] { HwRev };
                case ReadDetectorSernum:
                    return Encoding.ASCII.GetBytes(DetectorSerial);
                case ResetSoft:
                case ResetCold:
                    Restart(payload[0] != 0, command == ResetSoft && payload[0] == 0);
                    return Empty;
                case ResetFpga:
                    // the FPGA loads its stored image and starts again from its power-up registers
                    Array.Copy(FpgaPowerUp, Fpga, Fpga.Length);
                    _fpgaCrc = Files.TryGetValue(FpgaFile, out byte[] image) ? Crc32(image) : 0;
                    return Empty;
                case HandleRtc:
                case SaveRuntimeSettings:
                case ForceCalReload:
                    return Empty;
                case ResetI2CErrors:
                    Array.Clear(I2CErrors, 0, I2CErrors.Length);
                    return Empty;
                case WatchdogReset:
                    _lastPing = Clock.ElapsedMilliseconds;
                    return Empty;
                case WatchdogDisable:
                    _lastPing = Clock.ElapsedMilliseconds;
                    Put(MicroControl, payload[0] != 0 ? Get(MicroControl, 4) | WatchdogOff : Get(MicroControl, 4) & ~WatchdogOff, 4);
                    return Empty;
                case HeaderData:
                    return Header(0, 0, 0);
                case DownloadFile:
                    return StartTransfer(Encoding.ASCII.GetString(payload, 4, payload.Length - 4), BitConverter.ToInt32(payload, 0));
                case FwErase:
                    // only the bootloader erases the application
                    _erased = _bootloader;
                    return _bootloader ? Empty : null;
                case FwEraseStat:
                    return new[] { (byte)(_erased ? 1 : 0) };
                case DownloadInit:
                    return _erased ? StartTransfer(null, BitConverter.ToInt32(payload, 0)) : null;
                case DownloadChunk:
                    _transfer.Write(payload, 0, payload.Length);
                    return Empty;
                case DownloadEnd:
                    return EndTransfer(BitConverter.ToUInt32(payload, 0));
                case UploadFile:
                    byte[] file = Files[Encoding.ASCII.GetString(payload, 4, payload.Length - 4)];
                    int offset = BitConverter.ToInt32(payload, 0);
                    int count = Math.Max(0, Math.Min(UploadChunk, file.Length - offset));
                    var reply = new byte[count + 4];
                    PutBytes(reply, 0, file.Length, 4);
                    Buffer.BlockCopy(file, offset, reply, 4, count);
                    return reply;
                case EraseFile:
                    return Files.Remove(Encoding.ASCII.GetString(payload)) ? Empty : null;
                case FormatStorage:
                    if (payload[0] > 1 || payload[1] != 0xaa || payload[2] != 0x55 || payload[3] != 0xa1 || payload[4] != 0xe5)
                        return null;
                    // drive 1 holds the names that start with 1:/, drive 0 the rest
                    foreach (string name in Files.Keys.Where(n => n.StartsWith("1:/") == (payload[0] == 1)).ToList())
                        Files.Remove(name);
                    return Empty;
                default:
                    return null;
            }
        }

        private static byte[] StartTransfer(string name, int size)
        {
            _transferName = name;
            _transferSize = size;
            _transfer = new MemoryStream();
            return Empty;
        }

        // A download ends with the sum of all its bytes. A file is stored under its name; a
        // firmware image (no name) replaces the micro's application, which then starts.
        private static byte[] EndTransfer(uint sum)
        {
            byte[] data = _transfer.ToArray();
            _transfer = null;
            if (data.Length != _transferSize || data.Aggregate(0u, (total, b) => total + b) != sum)
                return null;
            if (_transferName != null)
            {
                Files[_transferName] = data;
            }
            else
            {
                _microCrc = Crc32(data);
                _erased = false;
                Restart(false, false);
            }
            return Empty;
        }

        private static void Restart(bool bootloader, bool warm)
        {
            _bootloader = bootloader;
            _warmReset = warm;
            _lastPing = Clock.ElapsedMilliseconds;
            Uptime.Restart();
        }

        private static byte[] Read(int address, int length)
        {
            byte[] space = Space(address, out int offset);
            var data = new byte[length];
            Buffer.BlockCopy(space, offset, data, 0, length);
            return data;
        }

        private static byte[] Write(int address, byte[] data)
        {
            uint control = Get(MicroControl, 4);
            byte[] space = Space(address, out int offset);
            Buffer.BlockCopy(data, 0, space, offset, data.Length);

            uint raised = Get(MicroControl, 4) & ~control;
            if ((raised & RexReset) != 0 && (control & RexReset) == 0)
                _rexResets++;
            if ((raised & ScdActions) != 0)
                _scdStart = Clock.ElapsedMilliseconds;
            return Empty;
        }

        // Brings the card up to date before it answers: the watchdog, the SCD actions, and the
        // status words, storage length and live readings that follow from the rest of the state.
        private static void Tick()
        {
            long now = Clock.ElapsedMilliseconds;
            uint control = Get(MicroControl, 4);
            if ((control & WatchdogOff) == 0 && now - _lastPing > WatchdogTimeoutMs)
            {
                _watchdogResets++;
                Restart(false, false);
            }
            if ((control & ScdActions) != 0 && now - _scdStart > ScdActionMs)
            {
                control &= ~ScdActions;
                Put(MicroControl, control, 4);
            }

            uint status = (uint)HwRev << 4;
            status |= (control & TecDisable) == 0 ? 1u : 0;
            status |= (control & SagnacDisable) == 0 ? 1u << 2 : 0;
            status |= _warmReset ? 1u << 3 : 0;
            status |= (control & ScdRead) != 0 ? 1u << 12 : 0;
            status |= (control & ScdWrite) != 0 ? 1u << 13 : 0;
            Put(MicroStatus, status, 4);

            uint detector = 0x0001;
            detector |= (control & ScdReset) == 0 ? 0x8000u : 0;
            detector |= Files.ContainsKey(GainFile) ? 0 : 0x0008u;
            detector |= Files.ContainsKey(DarkFile) ? 0 : 0x0010u;
            detector |= Files.ContainsKey(StorageFile) ? 0 : 0x10000u;
            Put(DetectorStatus, detector, 4);
            Put(LabviewStorageLength, Files.TryGetValue(StorageFile, out byte[] storage) ? storage.Length : 0, 4);

            PutFloat(IrLivepower, Get(IrModPower, 2));
            PutFloat(IrLivepowerOff, Get(IrModPowerOff, 2));
        }

        // Puts the next frame on the data port when one is due: continuously while FPGA control
        // bits 5 and 6 are set, once when bit 5 alone is set.
        private static void Stream()
        {
            Tick();
            uint control = Get(FpgaControl, 2);
            if (_bootloader || (control & Run) == 0 || Clock.ElapsedMilliseconds < _nextFrame)
                return;
            _nextFrame = Clock.ElapsedMilliseconds + FramePeriodMs;
            if ((control & Continuous) == 0)
                Put(FpgaControl, control & ~Run, 2);

            byte[] frame = Frame();
            if (frame == null)
                return;
            // a frame that does not fit in the USB FIFO, while the host is not reading, is lost
            if (Data.Pending == 0 || Data.Pending + frame.Length <= FifoBytes)
                Data.Add(frame);
            _frameCounter++;
        }

        private static byte[] Frame()
        {
            uint mode = Get(OperatingMode, 1);
            int startCol = (int)Get(AreaStartCol, 2), startRow = (int)Get(AreaStartRow, 2);
            int cols = (int)Get(AreaEndCol, 2) - startCol + 1, rows = (int)Get(AreaEndRow, 2) - startRow + 1;
            int valuesPerRow, bytesPerValue = 4;
            byte[] payload;
            switch (mode)
            {
                case 0x00:  // raw
                case 0x01:  // averaged
                case 0x82:  // raw capture
                case 0x03:  // filtered locked-in
                case 0x07:  // averaged locked-in: an (I, Q) pair per pixel
                    int perPixel = mode == 0x03 || mode == 0x07 ? 2 : 1;
                    valuesPerRow = cols * perPixel;
                    bytesPerValue = 2;
                    payload = new byte[rows * valuesPerRow * 2];
                    for (int row = 0; row < rows; row++)
                    {
                        for (int col = 0; col < cols; col++)
                        {
                            int value = startRow + row + startCol + col + _frameCounter;
                            for (int k = 0; k < perPixel; k++)
                                PutBytes(payload, ((row * cols + col) * perPixel + k) * 2, perPixel == 1 ? value : (3 + k) * value, 2);
                        }
                    }
                    break;
                case 0x80:  // gain calibration
                case 0x81:  // dark calibration
                    rows = (int)Get(MaxRows, 2);
                    valuesPerRow = (int)Get(MaxCols, 2);
                    payload = new byte[rows * valuesPerRow * 4];
                    if (Files.TryGetValue(mode == 0x80 ? GainFile : DarkFile, out byte[] cal))
                        Buffer.BlockCopy(cal, 0, payload, 0, Math.Min(cal.Length, payload.Length));
                    break;
                case 0x83:  // LabVIEW storage, in 4-byte words, at most 65535 to a row
                    if (!Files.TryGetValue(StorageFile, out byte[] storage))
                        return null;
                    int words = (storage.Length + 3) / 4;
                    rows = (words + 65534) / 65535;
                    valuesPerRow = rows == 0 ? 0 : (words + rows - 1) / rows;
                    payload = new byte[rows * valuesPerRow * 4];
                    storage.CopyTo(payload, 0);
                    break;
                default:
                    return null;
            }

            byte[] frame = Header(valuesPerRow, rows, bytesPerValue).Concat(payload).Concat(new byte[4]).ToArray();
            PutBytes(frame, frame.Length - 4, frame.Take(frame.Length - 4).Aggregate(0u, (total, b) => total + b), 4);
            return frame;
        }

        // The frame header: sync, layout, mode, counter and detector temperature, then the fields
        // that ClsDataThread.UpdateFrameHeader reads, at its offsets.
        private static byte[] Header(int valuesPerRow, int rows, int bytesPerValue)
        {
            var h = new byte[HeaderLength];
            PutBytes(h, 0, 0xF0F1EDDE, 4);
            PutBytes(h, 4, valuesPerRow, 2);
            PutBytes(h, 6, rows, 2);
            h[8] = (byte)bytesPerValue;
            h[9] = (byte)Get(OperatingMode, 1);
            h[10] = _frameCounter;
            // this detector's 24-bit temperature reading: byte 13 low, 11 middle, 12 high
            var reading = (uint)((1.9815 - 0.00645 * GetFloat(DetectorSetpoint)) / (2.047 * 1.1) * 16777215);
            h[13] = (byte)reading;
            h[11] = (byte)(reading >> 8);
            h[12] = (byte)(reading >> 16);
            PutBytes(h, 14, 0x03FF, 2);  // frame status: every condition good (its flags are active-low)
            // the 16-bit detector status at 26 stays 0, so the 32-bit one at 517 is read
            uint detector = Get(DetectorStatus, 4), status = Get(MicroStatus, 4);
            PutBytes(h, 517, detector, 4);
            PutBytes(h, 102, status, 2);
            PutBytes(h, 138, status >> 16, 2);
            Copy(h, 28, BoardTemp1, 2);
            Copy(h, 30, BoardTemp2, 2);
            Copy(h, 32, DetectorPcbTemp, 2);
            Copy(h, 34, DetectorSetpoint, 4);
            Copy(h, 174, DetectorSetpoint, 4);
            Copy(h, 451, DetectorSetpoint, 4);
            Copy(h, 80, SagnacSetpoint, 4);
            Copy(h, 84, SagnacSetpoint, 4);
            Copy(h, 88, IrLivepower, 4);
            Copy(h, 92, IrResistance, 4);
            Copy(h, 134, IrLivepowerOff, 4);
            Copy(h, 142, IrResistanceOff, 4);
            PutBytes(h, 186, Uptime.ElapsedMilliseconds, 4);
            PutBytes(h, 206, _fpgaCrc, 4);
            PutBytes(h, 210, _microCrc, 4);
            PutBytes(h, 261, 0x1F, 2);  // I2C devices found
            PutBytes(h, 263, 0x1F, 2);  // and working
            for (int j = 0; j < I2CErrors.Length; j++)
                PutBytes(h, j < 16 ? 265 + 2 * j : 477 + 2 * (j - 16), I2CErrors[j], 2);
            Copy(h, 463, MicroControl, 4);
            PutBytes(h, 467, _rexResets, 2);
            PutBytes(h, 469, _watchdogResets, 2);
            Copy(h, 2005, FpgaControl, 2);
            return h;
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            return ~crc;
        }

        private static byte[] Space(int address, out int offset)
        {
            offset = address >= FpgaBase ? address - FpgaBase : address;
            return address >= FpgaBase ? Fpga : Micro;
        }

        private static void PutBytes(byte[] target, int offset, long value, int size)
        {
            for (int i = 0; i < size; i++)
                target[offset + i] = (byte)(value >> (8 * i));
        }

        private static void Put(int address, long value, int size)
        {
            PutBytes(Space(address, out int offset), offset, value, size);
        }

        private static uint Get(int address, int size)
        {
            byte[] space = Space(address, out int offset);
            uint value = 0;
            for (int i = size - 1; i >= 0; i--)
                value = value << 8 | space[offset + i];
            return value;
        }

        private static void PutFloat(int address, float value)
        {
            Put(address, BitConverter.ToUInt32(BitConverter.GetBytes(value), 0), 4);
        }

        private static float GetFloat(int address)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes(Get(address, 4)), 0);
        }

        private static void Copy(byte[] target, int offset, int address, int size)
        {
            Buffer.BlockCopy(Space(address, out int from), from, target, offset, size);
        }
    }
}
