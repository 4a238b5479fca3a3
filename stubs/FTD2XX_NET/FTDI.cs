// Replacement for FTDI's managed D2XX wrapper (FTD2XX_NET.dll), which no package registry serves.
// It holds only the members and nested types that uBolometerDLL calls, written from those calls.
// Its devices are the USB ports of the card stand-in in Card.cs. On Windows with a real card,
// FTDI's own FTD2XX_NET.dll takes the place of this project and nothing in src/ changes.
using System;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_BM,
            FT_DEVICE_AM,
            FT_DEVICE_100AX,
            FT_DEVICE_UNKNOWN,
            FT_DEVICE_2232,
            FT_DEVICE_232R,
            FT_DEVICE_2232H,
            FT_DEVICE_4232H,
            FT_DEVICE_232H,
            FT_DEVICE_X_SERIES
        }

        public class FT_PURGE
        {
            public const byte FT_PURGE_RX = 0x01;
        }

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public uint ID;
            public uint LocId;
            public string SerialNumber;
            public string Description;
        }

        public class FT_EEPROM_DATA
        {
            public ushort VendorID;
            public ushort ProductID;
            public string Manufacturer;
            public string ManufacturerID;
            public string Description;
            public string SerialNumber;
            public ushort MaxPower;
            public bool SelfPowered;
            public bool RemoteWakeup;
        }

        public class FT232R_EEPROM_STRUCTURE : FT_EEPROM_DATA
        {
            public bool UseExtOsc;
            public bool HighDriveIOs;
            public byte EndpointSize;
            public bool PullDownEnable;
            public bool SerNumEnable;
            public bool InvertTXD;
            public bool InvertRXD;
            public bool InvertRTS;
            public bool InvertCTS;
            public bool InvertDTR;
            public bool InvertDSR;
            public bool InvertDCD;
            public bool InvertRI;
            public byte Cbus0;
            public byte Cbus1;
            public byte Cbus2;
            public byte Cbus3;
            public byte Cbus4;
            public bool RIsD2XX;
        }

        public class FT2232H_EEPROM_STRUCTURE : FT_EEPROM_DATA
        {
            public bool PullDownEnable;
            public bool SerNumEnable;
            public bool ALSlowSlew;
            public bool ALSchmittInput;
            public byte ALDriveCurrent;
            public bool AHSlowSlew;
            public bool AHSchmittInput;
            public byte AHDriveCurrent;
            public bool BLSlowSlew;
            public bool BLSchmittInput;
            public byte BLDriveCurrent;
            public bool BHSlowSlew;
            public bool BHSchmittInput;
            public byte BHDriveCurrent;
            public bool IFAIsFifo;
            public bool IFAIsFifoTar;
            public bool IFAIsFastSer;
            public bool AIsVCP;
            public bool IFBIsFifo;
            public bool IFBIsFifoTar;
            public bool IFBIsFastSer;
            public bool BIsVCP;
            public bool PowerSaveEnable;
        }

        // the stand-in's own version numbers, in the driver's 0x00MMmmbb form
        private const uint DriverVersion = 0x00010203;
        private const uint LibraryVersion = 0x00010000;

        private UsbPort _port;

        public bool IsOpen => _port != null;

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)Card.Ports.Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            lock (Card.Lock)
            {
                for (int i = 0; i < devicelist.Length && i < Card.Ports.Length; i++)
                {
                    UsbPort port = Card.Ports[i];
                    devicelist[i] = new FT_DEVICE_INFO_NODE
                    {
                        Type = port.Type,
                        ID = (uint)(port.VendorId << 16 | port.ProductId),
                        LocId = port.LocId,
                        SerialNumber = port.ListedSerial,
                        Description = port.ListedDescription
                    };
                }
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Does nothing and returns FT_OK in this stub, as Reload does too; in the FTDI library
        /// these make the driver rescan or reload its devices.
        /// </summary>
        public FT_STATUS Rescan()
        {
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Reload(ushort vendorId, ushort productId)
        {
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            return Open(index < Card.Ports.Length ? Card.Ports[index] : null);
        }

        public FT_STATUS OpenByLocation(uint location)
        {
            return Open(Array.Find(Card.Ports, p => p.LocId == location));
        }

        public FT_STATUS OpenBySerialNumber(string serialNumber)
        {
            return Open(Array.Find(Card.Ports, p => p.ListedSerial == serialNumber));
        }

        private FT_STATUS Open(UsbPort port)
        {
            lock (Card.Lock)
            {
                if (port == null)
                    return FT_STATUS.FT_DEVICE_NOT_FOUND;
                if (port.IsOpen)
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;
                Close();
                port.IsOpen = true;
                _port = port;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            lock (Card.Lock)
            {
                if (_port != null)
                {
                    _port.IsOpen = false;
                    _port.Clear();
                    _port = null;
                }
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS CyclePort()
        {
            // the device leaves the bus and enumerates again, which closes this handle
            FT_STATUS status = PortStatus();
            Close();
            return status;
        }

        private FT_STATUS PortStatus()
        {
            return _port == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        /// <summary>
        /// This stub ignores the argument here, and in InTransferSize, SetLatency and SetBaudRate,
        /// and only reports whether a port is open. The FTDI library applies the setting to the
        /// device.
        /// </summary>
        public FT_STATUS SetBitMode(byte mask, byte bitMode)
        {
            return PortStatus();
        }

        public FT_STATUS InTransferSize(uint inTransferSize)
        {
            return PortStatus();
        }

        public FT_STATUS SetLatency(byte latency)
        {
            return PortStatus();
        }

        public FT_STATUS SetBaudRate(uint baudRate)
        {
            return PortStatus();
        }

        public FT_STATUS Purge(uint purgeMask)
        {
            lock (Card.Lock)
            {
                if ((purgeMask & FT_PURGE.FT_PURGE_RX) != 0)
                    _port?.Clear();
            }
            return PortStatus();
        }

        // Another thread may close this handle, so each call takes the port once.
        public FT_STATUS GetRxBytesAvailable(ref uint rxQueue)
        {
            UsbPort port = _port;
            if (port == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            rxQueue = Card.Available(port);
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Returns at once with whatever is queued, up to numBytesToRead. The FTDI library's Read
        /// instead waits for the full count until its read timeout expires.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            UsbPort port = _port;
            if (port == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (Card.Lock)
            {
                numBytesRead = (uint)port.Take(dataBuffer, (int)Math.Min(numBytesToRead, dataBuffer.Length));
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            UsbPort port = _port;
            if (port == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            Card.Receive(port, dataBuffer, numBytesToWrite);
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Gives a fixed number whenever asked, rather than the installed driver's version as the
        /// FTDI library does.
        /// </summary>
        public FT_STATUS GetDriverVersion(ref uint driverVersion)
        {
            driverVersion = DriverVersion;
            return PortStatus();
        }

        public FT_STATUS GetLibraryVersion(ref uint libraryVersion)
        {
            libraryVersion = LibraryVersion;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            return ReadEeprom(ee232r);
        }

        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            return WriteEeprom(ee232r);
        }

        public FT_STATUS ReadFT2232HEEPROM(FT2232H_EEPROM_STRUCTURE ee2232h)
        {
            return ReadEeprom(ee2232h);
        }

        public FT_STATUS WriteFT2232HEEPROM(FT2232H_EEPROM_STRUCTURE ee2232h)
        {
            return WriteEeprom(ee2232h);
        }

        /// <summary>
        /// Fills only the ids, serial and description, leaving every other field as it was; the
        /// FTDI library reads the whole structure from the device's EEPROM.
        /// </summary>
        private FT_STATUS ReadEeprom(FT_EEPROM_DATA eeprom)
        {
            if (_port == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (Card.Lock)
            {
                eeprom.VendorID = _port.VendorId;
                eeprom.ProductID = _port.ProductId;
                eeprom.SerialNumber = _port.Serial;
                eeprom.Description = _port.Description;
            }
            return FT_STATUS.FT_OK;
        }

        private FT_STATUS WriteEeprom(FT_EEPROM_DATA eeprom)
        {
            if (_port == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (Card.Lock)
            {
                _port.VendorId = eeprom.VendorID;
                _port.ProductId = eeprom.ProductID;
                _port.Serial = eeprom.SerialNumber;
                _port.Description = eeprom.Description;
            }
            return FT_STATUS.FT_OK;
        }
    }
}
