/*
 * Drives the card's control USB port and carries every request to the card's micro as one framed
 * exchange. FindPort opens the FT232R from the device list whose serial and vendor/product id
 * match. After that, DoCommand writes a command, waits for its checksummed reply and hands back
 * the payload, holding one lock so that two exchanges never interleave. Register access uses two
 * generic commands: a read that sends an address and a length, and a write that sends an address
 * and data. The typed overloads convert values with BitConverter. File and firmware transfers open
 * a download and send it in chunks, reporting percent done through ProgressUpdate.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FTD2XX_NET;

namespace uBolometerDLL
{
    /// <summary>
    /// Talks to the card's micro over the control port (FT232R): commands, register reads and
    /// writes, file transfers and firmware. Every exchange goes through DoCommand, one command and
    /// its reply at a time.
    /// </summary>
    public class ClsControlThread
    {
        #region constants
        /// <summary>
        /// Milliseconds allowed for a whole reply in the exchanges that don't take their own
        /// timeout.
        /// </summary>
        private const long CommandTimeout = 1000;
        /// <summary>
        /// One above any status byte the card can return (1 to 255), so it never collides with a
        /// card status and 0 still means success.
        /// </summary>
        private const int NoReply = 0x100;

        /// <summary>
        /// Largest piece of a file or firmware image sent in one command.
        /// </summary>
        private const int ChunkSize = 4096;

        #endregion

        #region private variables

        /// <summary>
        /// Indexed by ReadBoardTemp's id, so that id must be 0, 1 or 2.
        /// </summary>
        private static readonly EnMicroRegs[] BoardTemperatures = { EnMicroRegs.AdcBoardTemp1, EnMicroRegs.AdcBoardTemp2, EnMicroRegs.AdcDetPcbTemp };

        /// <summary>
        /// Serializes DoCommand and CloseDown, so the port is never closed partway through an
        /// exchange.
        /// </summary>
        private readonly object _commandLock = new object();
        private readonly uint _usbId;
        private readonly uint _quanozoUsbId;
        private readonly uint _baudRate;
        private readonly DebugLogger _debugLogger;
        /// <summary>
        /// The list from the FTDI library; FindPort's index into it is what OpenByIndex takes, so
        /// its order must match the library's current enumeration.
        /// </summary>
        private FTDI.FT_DEVICE_INFO_NODE[] _ftdiDevices;

        private FTDI _port; // uBolo control USB

        #endregion

        /// <summary>
        /// Given a percentage from 0 to 100 as SendChunks and UploadFile progress.
        /// </summary>
        public event UBolometer.ProgressUpdateEvent ProgressUpdate;

        public ClsControlThread(string serialNumber, FTDI.FT_DEVICE_INFO_NODE[] ftdiDevices, ushort vid, ushort pid, uint baudRate,
            ushort quanozoVid, ushort quanozoPid, DebugLogger debugLogger)
        {
            // Same id layout as FT_DEVICE_INFO_NODE.ID: vendor id high, product id low.
            _usbId = (uint)(vid << 16 | pid);
            // Packed the same way, so FindPort compares whole words; for example, vid 0x1234 and
            // pid 0x5678 give 0x12345678.
            _quanozoUsbId = (uint)(quanozoVid << 16 | quanozoPid);
            _ftdiDevices = ftdiDevices;
            _baudRate = baudRate;
            _debugLogger = debugLogger;
        }

        /// <summary>
        /// Releases the handle if the object is collected without CloseDown; it takes the same lock
        /// as the commands.
        /// </summary>
        ~ClsControlThread()
        {
            CloseDown();
        }

        /// <summary>
        /// True only after FindPort opened a port matching the second id pair; FindPort clears it
        /// first, so a failed search leaves it false.
        /// </summary>
        public bool UsingQuanozoUsbIds { get; private set; }

        /// <summary>
        /// FindPort uses whatever list was set last, so call this after the devices change and
        /// before searching again.
        /// </summary>
        public void UpdateFtdiDevices(FTDI.FT_DEVICE_INFO_NODE[] ftdiDevices)
        {
            _ftdiDevices = ftdiDevices;
        }

        public void CloseDown()
        {
            // After this, _port is null, so any later DoCommand throws the disconnected error
            // until FindPort runs again.
            lock (_commandLock)
            {
                _port?.Close();
                _port = null;
            }
        }

        public bool FindPort(string serialNumber)
        {
            UsingQuanozoUsbIds = false;
            // One FTDI object is reused; any handle it holds is closed first, so a search starts
            // with no device open.
            if (_port == null)
                _port = new FTDI();
            else
                _port.Close();

            // With no device list, nothing can be opened and the result is false.
            if (_ftdiDevices == null)
                return false;

            uint index = 0;
            foreach (var info in _ftdiDevices)
            {
                // A null entry ends the search, so an array longer than the device count works.
                if (info == null) break;

                // The control port is the FT232R whose serial is the given one. An empty serial
                // accepts the first control port.
                bool isDevice = (serialNumber == info.SerialNumber) || (serialNumber == "");
                // If OpenByIndex fails, the loop moves on to later entries rather than giving up.
                if (isDevice && info.Type == FTDI.FT_DEVICE.FT_DEVICE_232R && (info.ID == _usbId || info.ID == _quanozoUsbId)
                    && _port.OpenByIndex(index) == FTDI.FT_STATUS.FT_OK)
                {
                    _port.SetBaudRate(_baudRate);
                    UsingQuanozoUsbIds = info.ID == _quanozoUsbId;
                    break;
                }

                // This advances for every entry, matched or not, because it must equal the entry's
                // position in the list.
                index++;
            }
            // True only when a matching port opened; its baud rate has already been set.
            return _port.IsOpen;
        }

        public string FtdiDriverVersion()
        {
            uint version = 0;
            // Gives "unknown" when there is no FTDI object yet or the query fails.
            return _port != null && _port.GetDriverVersion(ref version) == FTDI.FT_STATUS.FT_OK ? FormatVersion(version) : "unknown";
        }

        public string FtdiLibraryVersion()
        {
            uint version = 0;
            // With no port yet, a fresh FTDI object is asked, since this query goes to the wrapper
            // library rather than to an open device.
            return (_port ?? new FTDI()).GetLibraryVersion(ref version) == FTDI.FT_STATUS.FT_OK ? FormatVersion(version) : "unknown";
        }

        /// <summary>
        /// FTDI versions come as 0x00MMmmbb, each byte's hex digits read as decimal: 0x00021216 is 2.12.16.
        /// </summary>
        private static string FormatVersion(uint version)
        {
            // The first field has no padding and the others are padded to two digits: 0x00010203
            // gives "1.02.03".
            return (version >> 16 & 0xff).ToString("X") + "." + (version >> 8 & 0xff).ToString("X2") + "." + (version & 0xff).ToString("X2");
        }

        /// <summary>
        /// Sends a command and waits for its reply. The message is the command, the payload length
        /// (both 16-bit little-endian), the payload and a checksum byte, the low byte of the sum of
        /// the bytes before it. The reply holds the same command, a status byte, the payload
        /// length, the payload and a checksum. Returns 0 for a good reply, the card's status for an
        /// error reply and NoReply when nothing valid arrives within the timeout (ms). A reply
        /// longer than rxBuffer replaces it.
        /// </summary>
        public int DoCommand(EnCommands cmdNum, byte[] txData, ref byte[] rxBuff, out int rxLen, long timeout)
        {
            rxLen = 0;
            // A null payload is sent as an empty one, which makes a five-byte message.
            txData = txData ?? new byte[0];
            lock (_commandLock)
            {
                // Every exchange needs FindPort to have opened the port first.
                if (_port == null || !_port.IsOpen)
                {
                    throw new UbolException(EnErrorCodes.ErrUnitDisconnected.ToString());
                }
                // the length field holds 16 bits
                if (txData.Length > ushort.MaxValue)
                {
                    // A payload too long for the length field is reported as NoReply without
                    // touching the port.
                    return NoReply;
                }

                var message = new byte[txData.Length + 5];
                BitConverter.GetBytes((ushort)cmdNum).CopyTo(message, 0);
                BitConverter.GetBytes((ushort)txData.Length).CopyTo(message, 2);
                txData.CopyTo(message, 4);
                // For example, command 3 with payload AA gives 03 00 01 00 AA AE, since 0x03 +
                // 0x01 + 0xAA = 0xAE.
                message[message.Length - 1] = Checksum(message, message.Length - 1);

                uint written = 0;
                // Bytes still queued from an earlier reply that timed out are dropped, so they
                // can't be read as this reply.
                _port.Purge(FTDI.FT_PURGE.FT_PURGE_RX);
                if (_port.Write(message, message.Length, ref written) != FTDI.FT_STATUS.FT_OK)
                {
                    return NoReply;
                }

                // One stopwatch covers both reads, so the timeout limits the whole reply, not each
                // part of it.
                var timer = Stopwatch.StartNew();
                var reply = new byte[5];
                // Command, status and length come first, and the length gives the size of the
                // rest.
                if (!Receive(reply, 0, 5, timer, timeout))
                {
                    return NoReply;
                }
                int length = BitConverter.ToUInt16(reply, 3);
                // Room for header, payload and checksum: a 4-byte payload makes 10 bytes, with the
                // checksum at index 9.
                Array.Resize(ref reply, length + 6);
                // A reply that is cut short, belongs to another command or has a bad checksum
                // counts as no reply. The checksum covers every byte before it.
                if (!Receive(reply, 5, length + 1, timer, timeout) || BitConverter.ToUInt16(reply, 0) != (ushort)cmdNum
                    || reply[length + 5] != Checksum(reply, length + 5))
                {
                    return NoReply;
                }
                // A card status is only returned from a well-formed reply, and then rxBuff and
                // rxLen stay as they were (rxLen 0).
                if (reply[2] != 0)
                {
                    _debugLogger.Log(cmdNum + " refused, status " + reply[2]);
                    return reply[2];
                }

                // A buffer at least as long as the payload is kept, and bytes beyond rxLen keep
                // their old values.
                if (rxBuff == null || rxBuff.Length < length)
                {
                    rxBuff = new byte[length];
                }
                Buffer.BlockCopy(reply, 5, rxBuff, 0, length);
                rxLen = length;
                return 0;
            }
        }

        /// <summary>
        /// Starts from a zeroed buffer of rxLength bytes, so on failure or a short reply the
        /// missing bytes read as 0. A longer reply replaces the buffer with one of exactly the
        /// reply's length. Callers that index fixed positions rely on this.
        /// </summary>
        private int DoCommand(EnCommands cmdNum, byte[] txData, out byte[] rxBuff, int rxLength = 0)
        {
            rxBuff = new byte[rxLength];
            return DoCommand(cmdNum, txData, ref rxBuff, out int _, CommandTimeout);
        }

        /// <summary>
        /// Polls the queue, sleeping 1 ms while it is empty. It reads at most what is still wanted,
        /// so bytes beyond this message stay queued. It returns false once the timer passes
        /// timeout, even with part of the data read.
        /// </summary>
        private bool Receive(byte[] buffer, int offset, int count, Stopwatch timer, long timeout)
        {
            var chunk = new byte[count];
            while (count > 0)
            {
                if (timer.ElapsedMilliseconds > timeout)
                    return false;
                uint available = 0;
                uint read = 0;
                _port.GetRxBytesAvailable(ref available);
                if (available == 0)
                {
                    Thread.Sleep(1);
                    continue;
                }
                _port.Read(chunk, (uint)Math.Min(available, count), ref read);
                Buffer.BlockCopy(chunk, 0, buffer, offset, (int)read);
                offset += (int)read;
                count -= (int)read;
            }
            return true;
        }

        private static byte Checksum(byte[] data, int count)
        {
            // The sum of the first count bytes, kept to its low byte: 0xFF + 0x02 = 0x101 gives
            // 0x01.
            return (byte)data.Take(count).Sum(b => b);
        }

        /// <summary>
        /// Reads length bytes from a byte address: below Constants.FpgaAddressOffset the micro's
        /// registers, from there the FPGA's. The request is the 32-bit address and 16-bit length.
        /// </summary>
        public int ReadFromCard(int address, int length, ref byte[] rxBuffer)
        {
            // The request is 6 bytes: address 0x100 with length 4 gives 00 01 00 00 04 00, in
            // BitConverter's machine byte order.
            byte[] txData = BitConverter.GetBytes(address).Concat(BitConverter.GetBytes((ushort)length)).ToArray();
            return DoCommand(EnCommands.MtypeReadGeneric, txData, ref rxBuffer, out int _, CommandTimeout);
        }

        /// <summary>
        /// On failure the zeroed buffer comes back unchanged, so the typed overloads below give 0
        /// together with a nonzero status.
        /// </summary>
        private byte[] ReadFromCard(int address, int length, out int rc)
        {
            var rxBuffer = new byte[length];
            rc = ReadFromCard(address, length, ref rxBuffer);
            return rxBuffer;
        }

        public int ReadFromCard(int address, out byte rxBuffer)
        {
            rxBuffer = ReadFromCard(address, 1, out int rc)[0];
            return rc;
        }

        public int ReadFromCard(int address, out ushort rxBuffer)
        {
            rxBuffer = BitConverter.ToUInt16(ReadFromCard(address, 2, out int rc), 0);
            return rc;
        }

        public int ReadFromCard(int address, out short rxBuffer)
        {
            rxBuffer = BitConverter.ToInt16(ReadFromCard(address, 2, out int rc), 0);
            return rc;
        }

        public int ReadFromCard(int address, out uint rxBuffer)
        {
            rxBuffer = BitConverter.ToUInt32(ReadFromCard(address, 4, out int rc), 0);
            return rc;
        }

        public int ReadFromCard(int address, out float rxBuffer)
        {
            rxBuffer = BitConverter.ToSingle(ReadFromCard(address, 4, out int rc), 0);
            return rc;
        }

        /// <summary>
        /// Writes bytes at a byte address; the request is the 32-bit address followed by the data.
        /// </summary>
        private int WriteToCard(int address, byte[] data)
        {
            // No reply payload is expected, so only the status is used.
            return DoCommand(EnCommands.MtypeWriteGeneric, BitConverter.GetBytes(address).Concat(data).ToArray(), out byte[] _);
        }

        public int WriteToCard(int address, byte data)
        {
            return WriteToCard(address, new[] { data });
        }

        public int WriteToCard(int address, ushort data)
        {
            return WriteToCard(address, BitConverter.GetBytes(data));
        }

        public int WriteToCard(int address, short data)
        {
            return WriteToCard(address, BitConverter.GetBytes(data));
        }

        public int WriteToCard(int address, uint data)
        {
            return WriteToCard(address, BitConverter.GetBytes(data));
        }

        public int WriteToCard(int address, float data)
        {
            return WriteToCard(address, BitConverter.GetBytes(data));
        }

        public int ReadMicroControlReg(out uint microControlReg)
        {
            return ReadFromCard((int)EnMicroRegs.Control0, out microControlReg);
        }

        public int WriteMicroControlReg(uint microControlReg)
        {
            return WriteToCard((int)EnMicroRegs.Control0, microControlReg);
        }

        public int ReadFpgaControlReg(out ushort fpgaControlReg)
        {
            return ReadFromCard((int)EnFpgaRegs.ControlL, out fpgaControlReg);
        }

        public int WriteFpgaControlReg(ushort fpgaControlReg)
        {
            return WriteToCard((int)EnFpgaRegs.ControlL, fpgaControlReg);
        }

        public int ReadDetectorStatusReg(out uint detectorStatus)
        {
            return ReadFromCard((int)EnMicroRegs.DetectorStatusU32B0, out detectorStatus);
        }

        /// <summary>
        /// Throws when the read fails, as it does while the card is in its bootloader.
        /// </summary>
        public int ReadMicroStatusReg(out uint microStatusReg)
        {
            // Any nonzero status becomes an exception, so when this method returns, it returns 0.
            if (ReadFromCard((int)EnMicroRegs.Status0, out microStatusReg) != 0)
            {
                throw new UbolException(EnErrorCodes.ErrComms.ToString());
            }
            return 0;
        }

        /// <summary>
        /// An id outside 0 to 2 throws IndexOutOfRangeException. A raw 253 gives 25.3 degrees and a
        /// raw -50 gives -5.0, since the value is signed.
        /// </summary>
        public int ReadBoardTemp(int id, out float temperature)
        {
            // held in tenths of a degree
            int rc = ReadFromCard((int)BoardTemperatures[id], out short value);
            temperature = 0.1f * value;
            return rc;
        }

        public int ReadLiveModulationValues(out float irPwr, out float irPwrOff, out float irRes, out float irResOff)
        {
            // Every status is non-negative, so the sum is 0 only when all four reads succeed; it
            // can't tell which read failed.
            return ReadFromCard((int)EnMicroRegs.IrLivepower, out irPwr) + ReadFromCard((int)EnMicroRegs.IrLivepowerOff, out irPwrOff) +
                   ReadFromCard((int)EnMicroRegs.IrResistance, out irRes) + ReadFromCard((int)EnMicroRegs.IrResistanceOff, out irResOff);
        }

        public int GetVersion(out VersionInfo vi)
        {
            return ReadVersion(EnCommands.MtypeFwVerGet, out vi);
        }

        public int GetFpgaVersion(out VersionInfo vi)
        {
            return ReadVersion(EnCommands.MtypeReadVersion, out vi);
        }

        /// <summary>
        /// The payload bytes 05 02 form the word 0x0205, which gives major 2 and minor 5.
        /// </summary>
        private int ReadVersion(EnCommands cmdNum, out VersionInfo vi)
        {
            // the version word, major in its high byte, then a 32-bit build number
            int rc = DoCommand(cmdNum, null, out byte[] rxBuffer, 6);
            ushort version = BitConverter.ToUInt16(rxBuffer, 0);
            vi = new VersionInfo { FwWord = version, FwMajor = (byte)(version >> 8), FwMinor = (byte)version, BuildNumber = BitConverter.ToUInt32(rxBuffer, 2) };
            return rc;
        }

        public int GetDeviceType(out byte devTypeMajor, out byte devTypeMinor)
        {
            // Both bytes are 0 when the command fails, taken from the zeroed buffer.
            int rc = DoCommand(EnCommands.MtypeGetDevType, null, out byte[] rxBuffer, 2);
            devTypeMajor = rxBuffer[0];
            devTypeMinor = rxBuffer[1];
            return rc;
        }

        public int ReadHwRev(out byte hwRev)
        {
            int rc = DoCommand(EnCommands.MtypeHwRev, null, out byte[] rxBuffer, 1);
            hwRev = rxBuffer[0];
            return rc;
        }

        public int ReadDetectorSerNum(out string serialNumber)
        {
            // With no fixed length, the buffer takes the reply's size, so a failure gives an empty
            // string.
            int rc = DoCommand(EnCommands.MtypeReadDetectorSernum, null, out byte[] rxBuffer);
            serialNumber = Encoding.ASCII.GetString(rxBuffer);
            return rc;
        }

        public int ReadFrameHeader(out byte[] b)
        {
            return DoCommand(EnCommands.MtypeHeaderData, null, out b);
        }

        /// <summary>
        /// The seconds are cast to a 32-bit count, so any fraction is dropped.
        /// </summary>
        public int SyncRtc()
        {
            // seconds since 1970, UTC
            return DoCommand(EnCommands.MtypeHandleRtc, BitConverter.GetBytes((uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds), out byte[] _);
        }

        public int SaveRuntimeSettings()
        {
            return DoCommand(EnCommands.MtypeSaveRuntimeSettings, null, out byte[] _);
        }

        public int ResetI2CErrors()
        {
            return DoCommand(EnCommands.MtypeResetI2CErrors, null, out byte[] _);
        }

        public EnErrorCodes ForceCalReload()
        {
            // Any nonzero status, including NoReply, is reported as ErrComms.
            return DoCommand(EnCommands.MtypeForceCalReload, null, out byte[] _) == 0 ? EnErrorCodes.ErrNone : EnErrorCodes.ErrComms;
        }

        public int ResetMicro(bool hard, bool toBootloader)
        {
            // The one payload byte is 1 to restart into the bootloader and 0 otherwise; hard
            // selects the cold reset command.
            return DoCommand(hard ? EnCommands.MtypeResetCold : EnCommands.MtypeResetSoft, new[] { (byte)(toBootloader ? 1 : 0) }, out byte[] _);
        }

        public int ResetFpga()
        {
            return DoCommand(EnCommands.MtypeResetFpga, null, out byte[] _);
        }

        public EnErrorCodes ResetMavisRemoteCommsLink()
        {
            // pulse the REX reset field, keeping every other bit of the micro control register
            const uint rexReset = Constants.StMicroControlBits.MicroCtrlRexResetBit0 | Constants.StMicroControlBits.MicroCtrlRexResetBit1;
            // The steps stop at the first failure. If the setting write succeeds but the clearing
            // write fails, both bits stay set. The other bits are written back from the value read
            // first.
            if (ReadMicroControlReg(out uint microControlReg) != 0 || WriteMicroControlReg(microControlReg | rexReset) != 0 ||
                WriteMicroControlReg(microControlReg & ~rexReset) != 0)
            {
                return EnErrorCodes.ErrComms;
            }
            return EnErrorCodes.ErrNone;
        }

        public EnErrorCodes WatchdogEnable(bool state)
        {
            // The command disables the watchdog, so the byte is inverted: enabling sends 0 and
            // disabling sends 1.
            return DoCommand(EnCommands.MtypeWatchdogDisable, new[] { (byte)(state ? 0 : 1) }, out byte[] _) == 0 ? EnErrorCodes.ErrNone : EnErrorCodes.ErrComms;
        }

        public int WatchdogPing()
        {
            return DoCommand(EnCommands.MtypeWatchdogReset, null, out byte[] _);
        }

        public int UpgradeMicroFirmware(string fileName)
        {
            // A missing file, a failed erase or an erase status other than 1 all give NoReply
            // before any chunk is sent.
            if (File.Exists(fileName) == false)
                return NoReply;
            byte[] image = File.ReadAllBytes(fileName);

            // the bootloader erases the application, reports the erase done, then takes the image
            if (DoCommand(EnCommands.MtypeFwErase, null, out byte[] _) != 0 ||
                DoCommand(EnCommands.MtypeFwEraseStat, null, out byte[] erased, 1) != 0 || erased[0] != 1 ||
                DoCommand(EnCommands.MtypeDownloadInit, BitConverter.GetBytes(image.Length), out byte[] _) != 0)
            {
                return NoReply;
            }
            // The result is the first failing chunk's status or the end command's status.
            return SendChunks(image);
        }

        /// <summary>
        /// Sends an opened download in chunks, then ends it with the sum of all its bytes, which
        /// the card checks.
        /// </summary>
        private int SendChunks(byte[] data)
        {
            // A 10000-byte image goes as chunks of 4096, 4096 and 1808, reporting 40, 81 and 100
            // percent, since integer division truncates.
            for (int offset = 0; offset < data.Length; offset += ChunkSize)
            {
                var chunk = new byte[Math.Min(ChunkSize, data.Length - offset)];
                Buffer.BlockCopy(data, offset, chunk, 0, chunk.Length);
                int rc = DoCommand(EnCommands.MtypeDownloadChunk, chunk, out byte[] _);
                if (rc != 0)
                    return rc;
                ProgressUpdate?.Invoke(100 * (offset + chunk.Length) / data.Length);
            }
            // The checksum is a 32-bit sum that wraps past uint.MaxValue. Empty data sends no
            // chunks and ends with 0.
            return DoCommand(EnCommands.MtypeDownloadEnd, BitConverter.GetBytes(data.Aggregate(0u, (sum, b) => sum + b)), out byte[] _);
        }

        public EnErrorCodes DownloadFile(string cardFileName, string fileName, out string errorString, int maxFileSize = int.MaxValue)
        {
            if (File.Exists(fileName) == false)
            {
                errorString = "File Not Found";
                return EnErrorCodes.ErrNoFile;
            }

            return DownloadFile(cardFileName, File.ReadAllBytes(fileName), out errorString, maxFileSize);
        }

        public EnErrorCodes DownloadFile(string cardFileName, byte[] fileContents, out string errorString, int maxFileSize = int.MaxValue)
        {
            // The default limit is int.MaxValue, so only callers that pass a size get the check.
            if (fileContents.Length > maxFileSize)
            {
                errorString = "File size exceeds " + maxFileSize + "Bytes";
                return EnErrorCodes.ErrFileSize;
            }

            // the card opens the file with its size and name, then takes the contents
            byte[] open = BitConverter.GetBytes(fileContents.Length).Concat(Encoding.ASCII.GetBytes(cardFileName)).ToArray();
            // A failed open and a failed chunk both give ErrFileError; the card's own status is
            // not passed on.
            if (DoCommand(EnCommands.MtypeDownloadFile, open, out byte[] _) != 0 || SendChunks(fileContents) != 0)
            {
                errorString = "Failed to write " + cardFileName;
                return EnErrorCodes.ErrFileError;
            }

            errorString = "";
            return EnErrorCodes.ErrNone;
        }

        public EnErrorCodes UploadFile(string cardFileName, out byte[] fileContents, out string errorString)
        {
            // each request is an offset and the name; the card answers with the file's size and
            // the next chunk from that offset
            var contents = new MemoryStream();
            int size;
            do
            {
                // The offset is the number of bytes already received, so each request continues
                // where the last reply stopped. The name follows as ASCII with no terminator.
                byte[] request = BitConverter.GetBytes((int)contents.Length).Concat(Encoding.ASCII.GetBytes(cardFileName)).ToArray();
                if (DoCommand(EnCommands.MtypeUploadFile, request, out byte[] rxBuffer) != 0)
                {
                    fileContents = null;
                    errorString = "Failed to read " + cardFileName;
                    return EnErrorCodes.ErrFileError;
                }

                // Every reply repeats the total size in its first four bytes; the remaining bytes
                // are data. For a 6000-byte file, a reply of 4 + 4096 bytes reports 68 percent,
                // and the next request asks from offset 4096.
                size = BitConverter.ToInt32(rxBuffer, 0);
                contents.Write(rxBuffer, 4, rxBuffer.Length - 4);
                // A size of 0 ends after one request at 100 percent, avoiding a division by zero.
                ProgressUpdate?.Invoke(size == 0 ? 100 : (int)(100 * contents.Length / size));
            } while (contents.Length < size);

            fileContents = contents.ToArray();
            errorString = "";
            return EnErrorCodes.ErrNone;
        }

        public EnErrorCodes UploadFile(string cardFileName, string fileName, out string errorString)
        {
            EnErrorCodes status = UploadFile(cardFileName, out byte[] fileContents, out errorString);
            if (status == EnErrorCodes.ErrNone)
            {
                // The local file is written only after the whole upload succeeded, so a failure
                // leaves any existing file alone.
                File.WriteAllBytes(fileName, fileContents);
            }
            return status;
        }

        public EnErrorCodes UploadFile(string cardFileName, out string fileContents, out string errorString)
        {
            EnErrorCodes status = UploadFile(cardFileName, out byte[] contents, out errorString);
            // Null on failure, matching the byte overload.
            fileContents = contents == null ? null : Encoding.ASCII.GetString(contents);
            return status;
        }

        public EnErrorCodes EraseFile(string cardFileName, out string errorString)
        {
            if (DoCommand(EnCommands.MtypeEraseFile, Encoding.ASCII.GetBytes(cardFileName), out byte[] _) != 0)
            {
                errorString = "Failed to erase " + cardFileName;
                return EnErrorCodes.ErrFileError;
            }

            errorString = "";
            return EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// Writes a card file of 32-bit floats as CSV, one line per row of the detector's maximum
        /// area, in the invariant culture.
        /// </summary>
        public EnErrorCodes UploadFloatCsvFile(string cardFileName, string fileName, out string errorString)
        {
            EnErrorCodes status = UploadFile(cardFileName, out byte[] fileContents, out errorString);
            if (status != EnErrorCodes.ErrNone)
                return status;

            ReadFromCard((int)EnFpgaRegs.MaxCols, out ushort cols);
            var csv = new StringBuilder();
            // Trailing bytes that don't make a whole float are dropped. With 3 columns, six floats
            // give two lines of three values.
            for (int i = 0; i < fileContents.Length / 4; i++)
            {
                // The round-trip format lets DownloadFloatCsvFile parse back exactly the same
                // float.
                csv.Append(BitConverter.ToSingle(fileContents, i * 4).ToString("R", CultureInfo.InvariantCulture));
                csv.Append((i + 1) % cols == 0 ? Environment.NewLine : ",");
            }
            File.WriteAllText(fileName, csv.ToString());
            return EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// Sends a CSV of rows x cols floats to the card as 32-bit floats. A CSV of another shape
        /// is refused with the gain or dark row or column count code, by the card file's name.
        /// </summary>
        public EnErrorCodes DownloadFloatCsvFile(string cardFileName, string fileName, out string errorString, ushort cols, ushort rows)
        {
            if (File.Exists(fileName) == false)
            {
                errorString = "File Not Found";
                return EnErrorCodes.ErrNoFile;
            }

            // Any other card file name gets the dark error codes.
            bool gain = cardFileName == Constants.FilenameGainCal;
            // Blank and whitespace-only lines are ignored before the row count is checked.
            string[] lines = File.ReadAllLines(fileName).Where(line => line.Trim() != "").ToArray();
            if (lines.Length != rows)
            {
                return Refuse(gain ? EnErrorCodes.ErrPixelGainRowCountWrong : EnErrorCodes.ErrPixelDarkRowCountWrong, out errorString);
            }

            // Values are stored row after row: with 320 columns, row 1 column 2 starts at byte
            // (320 + 2) * 4 = 1288.
            var fileContents = new byte[rows * cols * 4];
            for (int row = 0; row < rows; row++)
            {
                string[] values = lines[row].Split(',');
                if (values.Length != cols)
                {
                    return Refuse(gain ? EnErrorCodes.ErrPixelGainColCountWrong : EnErrorCodes.ErrPixelDarkColCountWrong, out errorString);
                }

                for (int col = 0; col < cols; col++)
                {
                    // A value that doesn't parse throws FormatException instead of returning an
                    // error code.
                    BitConverter.GetBytes(float.Parse(values[col], CultureInfo.InvariantCulture)).CopyTo(fileContents, (row * cols + col) * 4);
                }
            }

            // No size limit is passed, so the shape check above is the only bound.
            return DownloadFile(cardFileName, fileContents, out errorString);
        }

        private static EnErrorCodes Refuse(EnErrorCodes error, out string errorString)
        {
            // The message is just the enum name.
            errorString = error.ToString();
            return error;
        }

        /// <summary>
        /// Writes the card's waveform as one 16-bit sample per line, as DownloadArbitraryWaveform
        /// reads it.
        /// </summary>
        public EnErrorCodes UploadWaveformFile(string cardFileName, string fileName, out string errorString)
        {
            EnErrorCodes status = UploadFile(cardFileName, out byte[] fileContents, out errorString);
            if (status == EnErrorCodes.ErrNone)
            {
                // Each pair of bytes is read as a signed sample, and an odd trailing byte is
                // dropped.
                File.WriteAllLines(fileName, Enumerable.Range(0, fileContents.Length / 2).Select(i => BitConverter.ToInt16(fileContents, i * 2).ToString()));
            }
            return status;
        }
    }
}
