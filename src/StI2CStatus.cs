/*
 * Unpacks I2C status values into named fields and flags. StI2CStatus holds two I2CDevices bit
 * masks, Found and Ok, a DeviceErrors set of 16-bit values and a 32-bit DipProbeEepromWrites
 * value. An I2CDevices is built from a uint by implicit conversion and exposes bits 0 to 16 as
 * named flags. A DeviceErrors is built by implicit conversion from a 32-element UInt16 array,
 * whose first 17 entries are copied into named fields, or from an int, which gives an all-zero
 * instance.
 */
using System;

namespace uBolometerDLL
{
    public struct StI2CStatus
    {
        /// <summary>
        /// Found and Ok share the I2CDevices type, so each bit position names the same device in
        /// both.
        /// </summary>
        public I2CDevices Found;
        public I2CDevices Ok;
        public DeviceErrors Errors;
        public UInt32 DipProbeEepromWrites;
        
        public struct I2CDevices
        {

            /// <summary>
            /// The whole uint becomes the mask, so bits above 16 are kept and returned by U32
            /// though no flag reads them. For example, 0x5 sets Eeprom (bit 0) and DetectorDAC (bit
            /// 2) only.
            /// </summary>
            public static implicit operator I2CDevices(uint v) { return new I2CDevices { Ok = v }; }

            /// <summary>
            /// Inside I2CDevices the mask field is named Ok, whether the instance is the outer
            /// Found member or the outer Ok member.
            /// </summary>
            internal UInt32 Ok;

            public UInt32 U32 { get { return Ok; } }

            public bool Eeprom
            {
                // Each flag tests one bit, with bit n written as 1 << n, so Eeprom reads bit 0 and
                // DipProbeEeprom reads bit 16 (0x10000).
                get { return (Ok & (1 << 0)) != 0; }
            }

            public bool MainDAC
            {
                get { return (Ok & (1 << 1)) != 0; }
            }

            public bool DetectorDAC
            {
                get { return (Ok & (1 << 2)) != 0; }
            }

            public bool DetectorEsn
            {
                get { return (Ok & (1 << 3)) != 0; }
            }

            public bool DetectorTempADC
            {
                get { return (Ok & (1 << 4)) != 0; }
            }

            public bool ExtTempSense1
            {
                get { return (Ok & (1 << 5)) != 0; }
            }

            public bool ExtTempSense2
            {
                get { return (Ok & (1 << 6)) != 0; }
            }

            public bool ExtTempSense3
            {
                get { return (Ok & (1 << 7)) != 0; }
            }

            public bool ExtTempSense4
            {
                get { return (Ok & (1 << 8)) != 0; }
            }

            public bool ExtTempSense5
            {
                get { return (Ok & (1 << 9)) != 0; }
            }

            public bool ExtTempSense6
            {
                get { return (Ok & (1 << 10)) != 0; }
            }

            public bool ExtHumidity1
            {
                get { return (Ok & (1 << 11)) != 0; }
            }

            public bool ExtHumidity2
            {
                get { return (Ok & (1 << 12)) != 0; }
            }

            public bool ExtHumidity3
            {
                get { return (Ok & (1 << 13)) != 0; }
            }

            public bool DisplayDriver
            {
                get { return (Ok & (1 << 14)) != 0; }
            }

            public bool DetectorHwRev
            {
                get { return (Ok & (1 << 15)) != 0; }
            }

            public bool DipProbeEeprom
            {
                get { return (Ok & (1 << 16)) != 0; }
            }
        }
        
        public struct DeviceErrors
        {
            /// <summary>
            /// Len is fixed at 32, more than the 17 named fields, so array entries 17 to 31 are
            /// reachable only through aU16.
            /// </summary>
            public static int Len { get { return 32; } }
            /// <summary>
            /// The int argument is ignored: any int, zero included, gives a fresh zero-filled
            /// 32-element array, and every named field is zero.
            /// </summary>
            public static implicit operator DeviceErrors(int v) { return new DeviceErrors { aU16 = new UInt16[Len] }; }
            public static implicit operator DeviceErrors(UInt16[] v)
            {
                // Only an array of exactly Len elements is accepted. aU16 then refers to the
                // caller's own array, so later writes to that array show in aU16 but not in the
                // named fields, which are read once here. A null array throws
                // NullReferenceException at the Length check.
                if (v.Length == Len) return new DeviceErrors
                {
                    aU16 = v,
                    Eeprom = v[0],
                    MainBoardDAC = v[1],
                    DetectorDAC = v[2],
                    DetectorEsn = v[3],
                    Detector24BitADC = v[4],
                    ExtTempSense1 = v[5],
                    ExtTempSense2 = v[6],
                    ExtTempSense3 = v[7],
                    ExtTempSense4 = v[8],
                    ExtTempSense5 = v[9],
                    ExtTempSense6 = v[10],
                    ExtHumidity1 = v[11],
                    ExtHumidity2 = v[12],
                    ExtHumidity3 = v[13],
                    DisplayDriver = v[14],
                    DetectorHwRev = v[15],
                    DipProbeEeprom = v[16]
                };

                // Any other length returns a default instance in which aU16 is null and all named
                // fields are zero. A null aU16 is what tells this case apart from an accepted
                // all-zero array.
                return new DeviceErrors();
            }
            public int ArrLen { get { return Len; } }
            public UInt16[] aU16;
            public UInt16 Eeprom;
            public UInt16 MainBoardDAC;
            public UInt16 DetectorDAC;
            public UInt16 DetectorEsn;
            public UInt16 Detector24BitADC;
            public UInt16 ExtTempSense1;
            public UInt16 ExtTempSense2;
            public UInt16 ExtTempSense3;
            public UInt16 ExtTempSense4;
            public UInt16 ExtTempSense5;
            public UInt16 ExtTempSense6;
            public UInt16 ExtHumidity1;
            public UInt16 ExtHumidity2;
            public UInt16 ExtHumidity3;
            public UInt16 DisplayDriver;
            public UInt16 DetectorHwRev;
            public UInt16 DipProbeEeprom;
        }

    }

}
