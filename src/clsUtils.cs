/*
 * Provides helpers for status words, detector temperature readings and USB enumeration.
 * microStatusReg unpacks a 32-bit status word into single-bit flags and a 4-bit revision field.
 * ClsUtils scales a raw detector ADC count into a voltage using a detector-specific factor, then
 * turns that voltage into the temperature value through a detector-specific linear formula. It
 * also derives an averaging length from a DetectorConfig and lists USB Plug and Play entities
 * through WMI, each wrapped in a UsbDeviceInfo. Calls to DebugLogger's methods are compiled in
 * only where DEBUG_LOGGER_ENABLED is defined, and UbolException is the library's serializable
 * exception type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Threading;

namespace uBolometerDLL
{
    //struct for the microcontroller status register
    internal struct microStatusReg
    {
        /// <summary>
        /// The constructor stores the word as given and every property reads from that stored copy,
        /// so a newer status word needs a new instance.
        /// </summary>
        public microStatusReg(uint v)
        {
            U32 = v;
        }
        internal uint U32;

        internal bool TCTempGood
        {
            get { return (U32 & 1) != 0; }
        }

        internal bool ModClockFailed
        {
            get { return (U32 & (1 << 1)) != 0; }
        }

        internal bool SagTempGood
        {
            // From here on the tests are written U32 & 1 << n without parentheses. Because <<
            // binds tighter than &, this is the same test as U32 & (1 << n).
            get { return (U32 & 1 << 2) != 0; }
        }

        internal bool WarmReset
        {
            get { return (U32 & 1 << 3) != 0; }
        }

        internal byte HWRev
        {
            // Bits 4 to 7 give a revision from 0 to 15. For U32 = 0x35, 0x35 & 0xF0 is 0x30, and
            // shifting right by 4 gives 3. The low 5 of the same word sets bits 0 and 2, so
            // TCTempGood and SagTempGood are true.
            get { return (byte)(((U32 & 0x00F0) >> 4) & 0x00FF); }
        }

        /// <summary>
        /// Bits 8 to 17 each hold one flag, from SCD_CommsFail up to FPGAError. No property reads
        /// bits 18 to 31.
        /// </summary>
        internal bool SCD_CommsFail
        {
            get { return (U32 & 1 << 8) != 0; }
        }

        internal bool VInFault 
        {
            get { return (U32 & 1 << 9) != 0; }
        }

        internal bool FPGACRC 
        {
            get { return (U32 & 1 << 10) != 0; }
        }

        internal bool USBFibreOC 
        {
            get { return (U32 & 1 << 11) != 0; }
        }

        internal bool SCD_ReadMemory
        {
            get { return (U32 & 1 << 12) != 0; }
        }

        internal bool SCD_WriteMemory
        {
            get { return (U32 & 1 << 13) != 0; }
        }

        internal bool EmitterVISampled
        {
            get { return (U32 & 1 << 14) != 0; }
        }

        internal bool SagnacShutdown
        {
            get { return (U32 & 1 << 15) != 0; }
        }

        internal bool IRClock
        {
            get { return (U32 & 1 << 16) != 0; }
        }
        internal bool FPGAError
        {
            get { return (U32 & 1 << 17) != 0; }
        }


    }


    //------------------------------------------
    public class ClsUtils
    {
        /// <summary>
        /// Each entry is a separate three-byte array. readonly fixes only the outer reference, so
        /// any code can still change a byte inside an entry, and every user of this static field
        /// sees that change.
        /// </summary>
        public static readonly byte[][] HotIron = new[]
            {
                new byte[]{0,0,0},
                new byte[]{0, 0, 16},
                new byte[]{0, 0, 33},
                new byte[] {0, 0, 42},
                new byte[] {0, 0, 49},
                new byte[] {0, 0, 56},
                new byte[] {0, 0, 63},
                new byte[] {0, 0, 70},
                new byte[] {0, 0, 77},
                new byte[] {0, 0, 83},
                new byte[] {1, 0, 87},
                new byte[] {2, 0, 91},
                new byte[] {3, 0, 95},
                new byte[] {4, 0, 99},
                new byte[] {5, 0, 103},
                new byte[] {7, 0, 106},
                new byte[] {9, 0, 110},
                new byte[] {11, 0, 115},
                new byte[] {12, 0, 116},
                new byte[] {13, 0, 118},
                new byte[] {16, 0, 120},
                new byte[] {19, 0, 122},
                new byte[] {22, 0, 124},
                new byte[] {25, 0, 127},
                new byte[] {28, 0, 129},
                new byte[] {31, 0, 131},
                new byte[] {34, 0, 133},
                new byte[] {38, 0, 135},
                new byte[] {42, 0, 137},
                new byte[] {45, 0, 138},
                new byte[] {48, 0, 140},
                new byte[] {52, 0, 141},
                new byte[] {55, 0, 143},
                new byte[] {58, 0, 144},
                new byte[] {61, 0, 146},
                new byte[] {63, 0, 147},
                new byte[] {65, 0, 148},
                new byte[] {68, 0, 149},
                new byte[] {71, 0, 149},
                new byte[] {74, 0, 150},
                new byte[] {76, 0, 150},
                new byte[] {79, 0, 151},
                new byte[] {82, 0, 151},
                new byte[] {85, 0, 152},
                new byte[] {88, 0, 152},
                new byte[] {92, 0, 153},
                new byte[] {94, 0, 154},
                new byte[] {97, 0, 155},
                new byte[] {101, 0, 155},
                new byte[] {104, 0, 155},
                new byte[] {107, 0, 155},
                new byte[] {110, 0, 156},
                new byte[] {112, 0, 156},
                new byte[] {114, 0, 156},
                new byte[] {117, 0, 157},
                new byte[] {121, 0, 157},
                new byte[] {124, 0, 157},
                new byte[] {126, 0, 157},
                new byte[] {129, 0, 157},
                new byte[] {132, 0, 157},
                new byte[] {135, 0, 157},
                new byte[] {137, 0, 157},
                new byte[] {140, 0, 156},
                new byte[] {143, 0, 156},
                new byte[] {146, 0, 155},
                new byte[] {149, 0, 155},
                new byte[] {152, 0, 155},
                new byte[] {154, 0, 155},
                new byte[] {157, 0, 155},
                new byte[] {159, 0, 155},
                new byte[] {161, 0, 155},
                new byte[] {164, 0, 154},
                new byte[] {166, 0, 154},
                new byte[] {168, 0, 153},
                new byte[] {170, 0, 153},
                new byte[] {172, 0, 152},
                new byte[] {174, 0, 152},
                new byte[] {175, 1, 151},
                new byte[] {177, 1, 151},
                new byte[] {178, 1, 150},
                new byte[] {180, 1, 149},
                new byte[] {182, 2, 149},
                new byte[] {183, 3, 149},
                new byte[] {185, 4, 148},
                new byte[] {186, 4, 147},
                new byte[] {188, 5, 147},
                new byte[] {189, 5, 146},
                new byte[] {190, 5, 146},
                new byte[] {191, 6, 145},
                new byte[] {192, 7, 144},
                new byte[] {193, 9, 143},
                new byte[] {194, 10, 142},
                new byte[] {195, 11, 141},
                new byte[] {197, 12, 139},
                new byte[] {198, 13, 138},
                new byte[] {200, 15, 136},
                new byte[] {201, 17, 134},
                new byte[] {202, 18, 133},
                new byte[] {203, 20, 131},
                new byte[] {204, 21, 129},
                new byte[] {206, 23, 126},
                new byte[] {207, 24, 123},
                new byte[] {208, 26, 121},
                new byte[] {208, 27, 118},
                new byte[] {209, 28, 116},
                new byte[] {210, 30, 113},
                new byte[] {211, 32, 111},
                new byte[] {212, 34, 108},
                new byte[] {213, 36, 104},
                new byte[] {214, 38, 101},
                new byte[] {216, 40, 98},
                new byte[] {217, 42, 95},
                new byte[] {218, 44, 91},
                new byte[] {219, 46, 87},
                new byte[] {220, 47, 81},
                new byte[] {221, 49, 76},
                new byte[] {222, 51, 70},
                new byte[] {223, 53, 65},
                new byte[] {223, 54, 59},
                new byte[] {224, 56, 54},
                new byte[] {224, 57, 48},
                new byte[] {225, 59, 42},
                new byte[] {226, 61, 37},
                new byte[] {227, 63, 31},
                new byte[] {228, 65, 28},
                new byte[] {228, 67, 25},
                new byte[] {229, 69, 23},
                new byte[] {230, 71, 21},
                new byte[] {231, 72, 19},
                new byte[] {231, 74, 17},
                new byte[] {232, 76, 15},
                new byte[] {233, 77, 13},
                new byte[] {234, 78, 11},
                new byte[] {234, 80, 10},
                new byte[] {235, 82, 9},
                new byte[] {235, 84, 8},
                new byte[] {236, 86, 8},
                new byte[] {236, 87, 7},
                new byte[] {236, 89, 7},
                new byte[] {237, 91, 6},
                new byte[] {237, 92, 5},
                new byte[] {238, 94, 4},
                new byte[] {238, 95, 4},
                new byte[] {239, 97, 3},
                new byte[] {239, 99, 3},
                new byte[] {240, 100, 3},
                new byte[] {240, 102, 3},
                new byte[] {241, 103, 2},
                new byte[] {241, 104, 2},
                new byte[] {241, 106, 1},
                new byte[] {241, 107, 1},
                new byte[] {242, 109, 1},
                new byte[] {242, 111, 1},
                new byte[] {243, 113, 1},
                new byte[] {243, 114, 0},
                new byte[] {243, 115, 0},
                new byte[] {244, 117, 0},
                new byte[] {244, 119, 0},
                new byte[] {244, 121, 0},
                new byte[] {244, 124, 0},
                new byte[] {245, 126, 0},
                new byte[] {245, 128, 0},
                new byte[] {246, 129, 0},
                new byte[] {246, 131, 0},
                new byte[] {247, 133, 0},
                new byte[] {247, 134, 0},
                new byte[] {248, 136, 0},
                new byte[] {248, 137, 0},
                new byte[] {248, 139, 0},
                new byte[] {248, 140, 0},
                new byte[] {249, 142, 0},
                new byte[] {249, 143, 0},
                new byte[] {249, 144, 0},
                new byte[] {249, 146, 0},
                new byte[] {249, 148, 0},
                new byte[] {250, 150, 0},
                new byte[] {250, 153, 0},
                new byte[] {251, 155, 0},
                new byte[] {251, 157, 0},
                new byte[] {252, 159, 0},
                new byte[] {252, 161, 0},
                new byte[] {253, 163, 0},
                new byte[] {253, 166, 0},
                new byte[] {253, 168, 0},
                new byte[] {253, 170, 0},
                new byte[] {253, 172, 0},
                new byte[] {253, 174, 0},
                new byte[] {254, 176, 0},
                new byte[] {254, 177, 0},
                new byte[] {254, 178, 0},
                new byte[] {254, 181, 0},
                new byte[] {254, 183, 0},
                new byte[] {254, 185, 0},
                new byte[] {254, 186, 0},
                new byte[] {254, 188, 0},
                new byte[] {254, 190, 0},
                new byte[] {254, 191, 0},
                new byte[] {254, 193, 0},
                new byte[] {254, 195, 0},
                new byte[] {254, 197, 0},
                new byte[] {254, 199, 0},
                new byte[] {254, 200, 0},
                new byte[] {254, 202, 1},
                new byte[] {254, 203, 1},
                new byte[] {254, 205, 2},
                new byte[] {254, 206, 3},
                new byte[] {254, 207, 4},
                new byte[] {254, 209, 6},
                new byte[] {254, 211, 8},
                new byte[] {254, 213, 10},
                new byte[] {254, 215, 11},
                new byte[] {254, 216, 12},
                new byte[] {254, 218, 14},
                new byte[] {255, 219, 16},
                new byte[] {255, 220, 20},
                new byte[] {255, 221, 24},
                new byte[] {255, 222, 28},
                new byte[] {255, 224, 32},
                new byte[] {255, 225, 36},
                new byte[] {255, 227, 39},
                new byte[] {255, 228, 44},
                new byte[] {255, 229, 50},
                new byte[] {255, 230, 56},
                new byte[] {255, 231, 62},
                new byte[] {255, 233, 67},
                new byte[] {255, 234, 73},
                new byte[] {255, 236, 79},
                new byte[] {255, 237, 85},
                new byte[] {255, 238, 92},
                new byte[] {255, 238, 98},
                new byte[] {255, 239, 105},
                new byte[] {255, 240, 111},
                new byte[] {255, 241, 119},
                new byte[] {255, 241, 127},
                new byte[] {255, 242, 135},
                new byte[] {255, 243, 142},
                new byte[] {255, 244, 149},
                new byte[] {255, 244, 156},
                new byte[] {255, 245, 164},
                new byte[] {255, 245, 171},
                new byte[] {255, 246, 178},
                new byte[] {255, 247, 184},
                new byte[] {255, 247, 190},
                new byte[] {255, 248, 195},
                new byte[] {255, 248, 201},
                new byte[] {255, 249, 206},
                new byte[] {255, 250, 212},
                new byte[] {255, 251, 218},
                new byte[] {255, 252, 224},
                new byte[] {255, 253, 229},
                new byte[] {255, 253, 235},
                new byte[] {255, 254, 240},
                new byte[] {255, 254, 244},
                new byte[] {255, 255, 249},
                new byte[] {255, 255, 252},
                new byte[] {255, 255, 255},
            };



		/// <summary>
		/// Computes (voltage − offset) / slope with a per-detector offset and a negative slope, so
		/// the result rises as the voltage falls. For IRAY_RTD611, 1.662 gives 0 and 1.602 gives
		/// (−0.06) / (−0.006) = 10.
		/// </summary>
		public float CalcTempFromVoltage( EnDetectorTypes detrType, float adcVoltage)
		{
			switch ( detrType )
			{			
			    case EnDetectorTypes.DALI_DLD640:
                    // The offset is subtracted before the division. Dividing first would scale the
                    // offset as well and give a different result.
                    adcVoltage -= 2.89625F;
                    adcVoltage /= -0.00785F;
				break;
			    case EnDetectorTypes.IRAY_RTD611:
				    adcVoltage -= 1.662F;
				    adcVoltage /= -0.006F;
				break;
            case EnDetectorTypes.ULIS_UL04272_032:
			    adcVoltage -= 2.1284F;
			    adcVoltage /= -0.00552F;
			    break;
            case EnDetectorTypes.ULIS_UL05251_026:
			    adcVoltage -= 1.9815F;
			    adcVoltage /= -0.00645F;
			    break;
            // should apply to all SCD detectors.
            case EnDetectorTypes.SCD_UC640_17:
            // Both SCD types fall through to one shared offset and slope.
            case EnDetectorTypes.SCD_UC1024_17:
			    adcVoltage -= 2.04F;
			    adcVoltage /= -0.00636F;
				break;
		    // UnknownDetector and VISIMID_XXX get 0 instead of a formula result.
		    case EnDetectorTypes.UnknownDetector:			//same as
		    case EnDetectorTypes.VISIMID_XXX:
				adcVoltage = 0;
				break;
		    // UnProgrammedFpga leaves adcVoltage as it was passed in, so the caller gets the
		    // voltage back, not 0.
		    case EnDetectorTypes.UnProgrammedFpga:
				break;
			// Values outside the named members, such as an arbitrary int cast to EnDetectorTypes,
			// also give 0.
			default:
				adcVoltage = 0;
				break;
			}
            return  adcVoltage;
		}

        /// <summary>
        /// Scales the raw count to a fraction of 16777215 (2^24 − 1), multiplies it by a
        /// detector-specific factor and passes the product to CalcTempFromVoltage. For a non-DALI
        /// detector, a count of 8388608 gives about 0.5 × 2.047 × 1.1 ≈ 1.126, and for IRAY_RTD611
        /// that becomes (1.126 − 1.662) / −0.006 ≈ 89.4.
        /// </summary>
        public float CalculateDetectorTemperature(EnDetectorTypes detrType, uint adcValue)
        {
            // Casting to float before dividing avoids integer division, which would give 0 for
            // every count below 16777215. A count above 16777215 gives a fraction greater than 1.
            var temp = ((float)adcValue)/16777215;

            // DALI_DLD640 uses 2.5 × 1.37037 (about 3.426). Every other type, UnknownDetector
            // included, uses 2.047 × 1.1 (about 2.252) before the formula is chosen.
            if (detrType == EnDetectorTypes.DALI_DLD640)
            {
                temp *= 2.5F;
                temp *= 1.37037F;
            }
            else
            {
                temp *= 2.047F;
                temp *= 1.1F;
            }
            return CalcTempFromVoltage(detrType, temp);
        }

        // The Fpga requires an immediate value from 200 for the grabtime averaging but it has to come
        // from the GrabTime in us setting.   GrabTime * EmitterFrequency * 2 then est.
        public ushort CalculateAveragingLength(DetectorConfig detrConfig)
        {
            // 2x for the polarity swaps that is done twice..							   
            var grabTimeMultiplier = (ushort)(detrConfig.EmitterFrequency * 2);

            // this is the number of averages ( uS based ) taken per grab time.
            return (ushort)(detrConfig.GrabTime * grabTimeMultiplier);

        }
        //-------------------------------------------
        public static List<UsbDeviceInfo> GetUsbDevices()
        {
            // Runs a WMI query for every Win32_PnPEntity whose DeviceID starts with USB, where %
            // is the WQL wildcard, and wraps three properties of each match in a UsbDeviceInfo. No
            // match gives an empty list, not null.
            var devices = new List<UsbDeviceInfo>();

            // The using block disposes the searcher even when the query or the loop throws.
            // Exceptions are not caught here and reach the caller.
            using (var usbDeviceSearcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_PnPEntity where DeviceID Like ""USB%"""))
            {

                // Get runs the query, and the list keeps the order in which the collection
                // enumerates its results, with no sorting.
                var collection = usbDeviceSearcher.Get();

                foreach (var device in collection)
                {
                    // A null property value stays null after the (string) cast, so any of the
                    // three UsbDeviceInfo values can be null.
                    devices.Add(new UsbDeviceInfo(
                        (string)device.GetPropertyValue("DeviceId"),
                        (string)device.GetPropertyValue("PnpDeviceId"),
                        (string)device.GetPropertyValue("Description")
                        ));
                }

                // The collection is not wrapped in a using block of its own, so it is disposed
                // here, after the loop has finished.
                collection.Dispose();
            }

            return devices;
        }

    }

    /// <summary>
    /// Carries DeviceId, PnpDeviceId and Description exactly as GetUsbDevices read them.
    /// </summary>
    public class UsbDeviceInfo
    {
        /// <summary>
        /// Stores the three strings as given, nulls included. The private setters mean code outside
        /// the class cannot change them after construction.
        /// </summary>
        public UsbDeviceInfo(string deviceId, string pnpDeviceId, string description)
        {
            DeviceId = deviceId;
            PnpDeviceId = pnpDeviceId;
            Description = description;
        }
        public string DeviceId { get; private set; }
        public string PnpDeviceId { get; private set; }
        public string Description { get; private set; }
    }
    //-------------------------------------------

    public class DebugLogger
    {
        readonly StreamWriter _outFile;
        readonly Mutex _mtx;

        public DebugLogger()
        {
            _outFile = null;
            _mtx = null;
        }

        ~DebugLogger()
        {
        }

        [System.Diagnostics.Conditional("DEBUG_LOGGER_ENABLED")]
        public void Log(string msg)
        {
            try
            {
            }

            catch
            {
            }

        }

        /// <summary>
        /// Because of the Conditional attribute, the compiler removes each call, including
        /// evaluation of its argument, unless DEBUG_LOGGER_ENABLED is defined where the call is
        /// compiled. This is why the method must return void.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG_LOGGER_ENABLED")]
        public void LogWithConsole(string msg)
        {
            // Any exception from Console.WriteLine is caught and dropped, so a logging failure
            // never propagates to the caller.
            try
            {
                Console.WriteLine(msg);
            }
            catch
            {
            }

        }
    }
    //-------------------------------------------
    [Serializable]
    public class UbolException : Exception
    {
        /// <summary>
        /// The three constructors follow the standard Exception pattern (none, a message, or a
        /// message with an inner exception), passing their arguments unchanged to the base class.
        /// </summary>
        public UbolException()
        {
        }

        public UbolException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// inner becomes InnerException, so the original failure and its stack trace travel with
        /// this exception.
        /// </summary>
        public UbolException(string message, Exception inner)
            : base(message, inner)
        {
        }

    }
    //-----------------------------------------------------
}
