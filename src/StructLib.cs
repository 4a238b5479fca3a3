/*
 * Decodes raw register and status words from the camera into named boolean flags, and derives
 * detector window timing from the pixel clock and the detector type. Each overlay struct keeps one
 * internal word, set by its constructor or by code in this assembly. Each flag property masks that
 * word with a single bit, taken either from a literal or from Constants. StAdcRawValues maps a
 * fixed 66-entry ADC reading array onto named fields. MinMaxDetectorArea and DetectorArea compute
 * their exposure and frame times once, in their constructors. DetectorConfig groups these values
 * with the other device settings.
 */
using System;

namespace uBolometerDLL
{
    /// <summary>
    /// Union type overlay for the micro control register.
    /// </summary>
    public struct StMicroControlReg
    {
        /// <summary>
        /// Raw control word that every flag property below reads; nothing in this struct writes it
        /// after construction.
        /// </summary>
        internal uint Cr;

        public StMicroControlReg(uint u32)
        {
            Cr = u32;
        }

        /// <summary>
        /// Returns the word unchanged, so new StMicroControlReg(x).U32 equals x for any x.
        /// </summary>
        public uint U32
        {
            get
            {
                return Cr;
            }
        }

        /// <summary>
        /// True when bit 0 is set. The other flags follow the same pattern with their own masks
        /// from Constants.StMicroControlBits, so a word of 0x0000_0009 reads both TecDisable and
        /// SagnacDisable as true.
        /// </summary>
        public bool TecDisable
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlTecDisable) != 0;
            }
        }

        public bool TecLoopDisable
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlTecLoopDisable) != 0;
            }
        }

        public bool TecLoopRestart
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlTecLoopRestart) != 0;
            }
        }

        public bool SagnacDisable
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlSagnacDisable) != 0;
            }
        }

        public bool PsuDisable
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlPsuDisable) != 0;
            }
        }

        public bool FrameAvDisable
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlFrameAvDisable) != 0;
            }
        }

        public bool FrameAvRestart
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlFrameAvRestart) != 0;
            }
        }

        public bool VDipShutdown
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlVDipShutdown) != 0;
            }
        }

        public bool RawAdc
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlRawAdc) != 0;
            }
        }

        public bool DisableLed
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlDisableLed) != 0;
            }
        }

        public bool SagnacTempLoopDisable
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlSagnacTempLoopDisable) != 0;
            }
        }

        public bool SagnacTempLoopRestart
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlSagnacTempLoopRestart) != 0;
            }
        }

        public bool UpdateDetector
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlUpdateDetector) != 0;
            }
        }

        public bool ExtendedHeader
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlExtendedHeader) != 0;
            }
        }

        /// <summary>
        /// Bit14, Bit15 and the other BitNN properties test bits that Constants names only by their
        /// position.
        /// </summary>
        public bool Bit14
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlBit14) != 0;
            }
        }

        public bool Bit15
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlBit15) != 0;
            }
        }

        public bool ScdReset
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlScdReset) != 0;
            }
        }

        public bool ScdDisableMemory
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlScdDisableMemory) != 0;
            }
        }

        public bool ScdRunAutocompensation
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlScdRunAutocompensation) != 0;
            }
        }

        public bool ScdReadCompensation
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlScdReadCompensation) != 0;
            }
        }

        public bool ScdWriteCompensation
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlScdWriteCompensation) != 0;
            }
        }

        public bool Bit21
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlBit21) != 0;
            }
        }

        public bool Bit22
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlBit22) != 0;
            }
        }

        public bool Bit23
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlBit23) != 0;
            }
        }

        public bool Bit24
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlBit24) != 0;
            }
        }

        public bool Bit25
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlBit25) != 0;
            }
        }

        public bool TempFrameAvEnable
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlTempFrameAvEnable) != 0;
            }
        }

        public bool RexResetBit0
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlRexResetBit0) != 0;
            }
        }

        public bool Bit28
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlBit28) != 0;
            }
        }

        public bool Bit29
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlBit29) != 0;
            }
        }

        public bool WatchdogDisable
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlWatchdogDisable) != 0;
            }
        }

        /// <summary>
        /// Bit 31 is the top bit of the uint, so its mask 0x8000_0000 is tested like any other bit
        /// and needs no sign handling.
        /// </summary>
        public bool RexResetBit1
        {
            get
            {
                return (Cr & Constants.StMicroControlBits.MicroCtrlRexResetBit1) != 0;
            }
        }
    }

    /// <summary>
    /// Motherboard status conversion struct.
    /// </summary>
    public struct StNex617Motherboard
    {
        #region Public Properties

        /// <summary>
        /// All members have internal setters, so only code in this assembly can fill them; a
        /// default instance reads zero for every value.
        /// </summary>
        public uint MajorVersion { get; internal set; }
        public uint MinorVersion { get; internal set; }
        public uint Release { get; internal set; }
        public uint Build { get; internal set; }
        public double ESCORE_HWM_CPU_TEMP { get; internal set; }
        public double ESCORE_HWM_MB_TEMP { get; internal set; }
        public double ESCORE_HWM_VCOREV { get; internal set; }
        public double ESCORE_HWM_5V { get; internal set; }
        public double ESCORE_HWM_12V { get; internal set; }
        public double ESCORE_HWM_3P3V { get; internal set; }

        #endregion
    }

    /// <summary>
    /// Union type overlay for the device status word.
    /// </summary>
    public struct StErrors
    {
        /// <summary>
        /// Error word; a default StErrors has Sw at zero, so every error flag reads false.
        /// </summary>
        internal UInt32 Sw;

        public StErrors(UInt32 errors)
        {
            Sw = errors;
        }

        public uint Word
        {
            get
            {
                return Sw;
            }
        }

        /// <summary>
        /// The error flags test one bit each, from bit 0 (0x0001) up to bit 14 (0x4000). Bits 15
        /// and above stay in Word, but no property reads them. For example, Sw 0x1005 sets
        /// FPGAMemoryFailed, RoCalInvalid and FPGAError.
        /// </summary>
        public bool FPGAMemoryFailed
        {
            get
            {
                return (Sw & 0x0001) != 0;
            }
        }

        public bool FlashNotFound
        {
            get
            {
                return (Sw & 0x0002) != 0;
            }
        }

        public bool RoCalInvalid
        {
            get
            {
                return (Sw & 0x0004) != 0;
            }
        }

        public bool DetectorCalInvalid
        {
            get
            {
                return (Sw & 0x0008) != 0;
            }
        }

        public bool SysCalInvalid
        {
            get
            {
                return (Sw & 0x0010) != 0;
            }
        }

        public bool GainCalInvalid
        {
            get
            {
                return (Sw & 0x0020) != 0;
            }
        }

        public bool DarkCalInvalid
        {
            get
            {
                return (Sw & 0x0040) != 0;
            }
        }

        public bool FactoryCalInvalid
        {
            get
            {
                return (Sw & 0x0080) != 0;
            }
        }

        public bool DetectorNotInitialised
        {
            get
            {
                return (Sw & 0x0100) != 0;
            }
        }

        public bool SagnacShutdown
        {
            get
            {
                return (Sw & 0x0200) != 0;
            }
        }

        public bool ExtTempSensorsNotFound
        {
            get
            {
                return (Sw & 0x0400) != 0;
            }
        }

        public bool ExtHumidSensorNotFound
        {
            get
            {
                return (Sw & 0x0800) != 0;
            }
        }

        public bool FPGAError
        {
            get
            {
                return (Sw & 0x1000) != 0;
            }
        }

        public bool InputVoltageFault
        {
            get
            {
                return (Sw & 0x2000) != 0;
            }
        }

        public bool TransferMatrixCalInvalid
        {
            get
            {
                return (Sw & 0x4000) != 0;
            }
        }
    }

    /// <summary>
    /// Warning overlay built like StErrors. Only the low three bits have properties, so a word of
    /// 0x6 reads DetectorTECNotStable and SagnacTECNotStable as true and EmitterPowerNotStable as
    /// false.
    /// </summary>
    public struct StWarnings
    {
        internal UInt32 sw;

        public StWarnings(uint warnings)
        {
            sw = warnings;
        }

        public uint Word
        {
            get
            {
                return sw;
            }
        }

        public bool EmitterPowerNotStable
        {
            get
            {
                return (sw & 0x00000001) != 0;
            }
        }

        public bool DetectorTECNotStable
        {
            get
            {
                return (sw & 0x00000002) != 0;
            }
        }

        public bool SagnacTECNotStable
        {
            get
            {
                return (sw & 0x00000004) != 0;
            }
        }
    }

    /// <summary>
    /// Diagnostic values grouped by width; the internal setters mean these can be set only from
    /// code in this assembly.
    /// </summary>
    public struct StAzDiagnostics
    {
        public uint U32_2035 { get; internal set; }
        public uint U32_2031 { get; internal set; }
        public uint U32_2027 { get; internal set; }
        public uint U32_2023 { get; internal set; }
        public ushort U16_2021 { get; internal set; }
        public ushort U16_2019 { get; internal set; }
        public ushort U16_2017 { get; internal set; }
        public ushort U16_2015 { get; internal set; }
        public byte U8_2014 { get; internal set; }
        public byte U8_2013 { get; internal set; }
        public byte U8_2012 { get; internal set; }
        public byte U8_2011 { get; internal set; }
    }

    /// <summary>
    /// The phase errors are signed Int16 values and can be negative, while the frequency error and
    /// the duty cycle are unsigned.
    /// </summary>
    public struct StChopper
    {
        public UInt16 MaxFrequencyError { get; internal set; }

        public UInt16 DutyCycle { get; internal set; }

        public Int16 MaxPhaseError { get; internal set; }

        public Int16 MinPhaseError { get; internal set; }

        public Int16 AvgPhaseError { get; internal set; }
    }

    /// <summary>
    /// Resultant frame capture status.
    /// </summary>
    public struct StFrameStatus
    {
        /// <summary>
        /// Status word containing microcontroller status flags.
        /// </summary>
        internal UInt16 Ds;

        /// <summary>
        /// Number of pixels that failed to pass the 'Low threshold' in 
        /// <seealso cref="uBolometer.Thresholds"/>
        /// </summary>
        public UInt32 OverRangePixels;

        /// <summary>
        /// Number of pixels that failed to pass the 'High threshold'
        /// in <seealso cref="uBolometer.Thresholds"/>
        /// </summary>
        public UInt32 UnderRangePixels;

        /// <summary>
        /// Average value of the resulant image.
        /// </summary>
        public Int16 FrameAverage;

        /// <summary>
        /// Average pixel value of the light reference strips, if configured.
        /// </summary>
        public Int16 LightAverage;

        /// <summary>
        /// Average pixel value of the dark reference strips, if configured. Note not all
        /// cameras have dark reference strips.
        /// </summary>
        public Int16 DarkAverage;

        /// <summary>
        /// Ds is a UInt16. The flags below read only bits 0 to 9, so bits 10 to 15 are visible only
        /// through this raw value.
        /// </summary>
        public UInt16 StatusWord
        {
            get
            {
                return Ds;
            }
        }

        /// <summary>
        /// Unlike the other overlays, every flag property in this struct is true when its bit is
        /// clear. A StatusWord of 0x0001 makes TecUnHappy false and every other flag true. A
        /// default instance, with Ds at zero, reads all ten flags as true.
        /// </summary>
        public bool TecUnHappy
        {
            get
            {
                return (Ds & 0x0001) == 0;
            }
        }

        public bool CpUnHappy
        {
            get
            {
                return (Ds & 0x0002) == 0;
            }
        }

        public bool CrUnHappy
        {
            get
            {
                return (Ds & 0x0004) == 0;
            }
        }

        public bool EmitterUnHappy
        {
            get
            {
                return (Ds & 0x0008) == 0;
            }
        }

        public bool SagnacTecUnHappy
        {
            get
            {
                return (Ds & 0x0010) == 0;
            }
        }

        public bool MemoryFailed
        {
            get
            {
                return (Ds & 0x0020) == 0;
            }
        }

        public bool NoExtClock
        {
            get
            {
                return (Ds & 0x0040) == 0;
            }
        }

        public bool ClippedPixels
        {
            get
            {
                return (Ds & 0x0080) == 0;
            }
        }

        public bool ArbitraryWaveformEnabled
        {
            get
            {
                return (Ds & 0x0100) == 0;
            }
        }

        public bool ArbitrarySquareWaveEnabled
        {
            get
            {
                return (Ds & 0x0200) == 0;
            }
        }
    }

    public struct StDetectorStatus
    {
        /// <summary>
        /// Detector status word; some flags below use masks from Constants.StDetectorStatusBits and
        /// others use literal bits.
        /// </summary>
        internal uint Ds;

        public StDetectorStatus(UInt32 us)
        {
            Ds = us;
        }

        public uint StatusWord
        {
            get
            {
                return Ds;
            }
        }

        public bool FlashFound
        {
            get
            {
                return (Ds & Constants.StDetectorStatusBits.DetStatFlashFound) != 0;
            }
        }

        /// <summary>
        /// Uses the literal bit 7 (0x0080), which is separate from bit 1 (0x0002) read by
        /// DetectorCalInvalid, so the two flags vary independently.
        /// </summary>
        public bool RoCalInvalid
        {
            get
            {
                return (Ds & 0x0080) != 0;
            }
        }

        public bool DetectorCalInvalid
        {
            get
            {
                return (Ds & Constants.StDetectorStatusBits.DetStatCalInvalid) != 0;
            }
        }

        public bool SysCalInvalid
        {
            get
            {
                return (Ds & Constants.StDetectorStatusBits.DetStatSyscalInvalid) != 0;
            }
        }

        public bool GainCalInvalid
        {
            get
            {
                return (Ds & Constants.StDetectorStatusBits.DetStatGaincalInvalid) != 0;
            }
        }

        public bool DarkCalInvalid
        {
            get
            {
                return (Ds & Constants.StDetectorStatusBits.DetStatDarkcalInvalid) != 0;
            }
        }

        /// <summary>
        /// This flag and ScdCompDataInvalid test bits 16 and 17 (0x0001_0000 and 0x0002_0000), the
        /// only flags in this struct above the low 16 bits.
        /// </summary>
        public bool LabviewStorageInvalid
        {
            get
            {
                return (Ds & Constants.StDetectorStatusBits.LabviewStorageInvalid) != 0;
            }
        }

        public bool ScdCompDataInvalid
        {
            get
            {
                return (Ds & Constants.StDetectorStatusBits.ScdCompDataInvalid) != 0;
            }
        }

        public bool WaitSagnacTempStable
        {
            get
            {
                return (Ds & Constants.StDetectorStatusBits.DetStatWaitSagnacTempStable) != 0;
            }
        }

        public bool TempAdc24Bit
        {
            get
            {
                return (Ds & Constants.StDetectorStatusBits.DetStat24BitTemperature) != 0;
            }
        }

        public bool SagnacShutdown
        {
            get
            {
                return (Ds & 0x0100) != 0;
            }
        }

        public bool CpEnabled
        {
            get
            {
                return (Ds & 0x0200) != 0;
            }
        }

        public bool ExtTempSensorsFound
        {
            get
            {
                return (Ds & 0x0400) != 0;
            }
        }

        public bool ExtHumidSensorFound
        {
            get
            {
                return (Ds & 0x0800) != 0;
            }
        }

        public bool FactoryCalInvalid
        {
            get
            {
                return (Ds & 0x4000) != 0;
            }
        }

        public bool DetectorInitialised
        {
            get
            {
                return (Ds & 0x8000) != 0;
            }
        }
    }

    /// <summary>
    /// Bottom-half value conversion struct.
    /// </summary>
    public struct StAdcRawValues
    {
        /// <summary>
        /// raw uint values array.
        /// </summary>
        public uint[] aU32;
        /// <summary>
        /// The 66 named fields are filled in declaration order, from aU32[0] to aU32[65], by the
        /// uint[] conversion; when the struct is created any other way they stay zero.
        /// </summary>
        public uint ADC_I_ADC0;
        public uint ADC_I_BOARD_TEMP;
        public uint ADC_I_BOARD_TEMP2;
        public uint ADC_I_DETECTOR_TEMP;
        public uint ADC_I_ADC4;
        public uint ADC_I_ADC5;
        public uint ADC_I_ADC6;
        public uint ADC_I_ADC7;
        public uint ADC_CHOPPER_IDRV_SENSE;
        public uint ADC_I_USB2FIBRE;
        public uint ADC_TEC_HALFREF;
        public uint ADC_TEMPSENSEMON;
        public uint ADC_DIP_THERM_SENSE1;
        public uint ADC_DIP_THERM_SENSE2;
        public uint ADC_DIP_THERM_SENSE3;
        public uint ADC_SAG_DRV_TEMP;
        public uint ADC_Emitter_SET_MON;
        public uint ADC_Y1;
        public uint ADC_V_Emitter_Mon;
        public uint ADC_Y3;
        public uint ADC_I_Emitter_Mon;
        public uint ADC_Y5;
        public uint ADC_I_DETECTOR;
        public uint ADC_THERM_SENSE;
        public uint ADC_N5V;
        public uint ADC_N6V;
        public uint ADC_VIN;
        public uint ADC_5V;
        public uint ADC_3V3;
        public uint ADC_2V5;
        public uint ADC_1V5DDR;
        public uint ADC_1V1;
        public uint ADC_DET_NV;
        public uint ADC_DET_VA;
        public uint ADC_DET_VB;
        public uint ADC_DET_VC;
        public uint ADC_BOARD_CURRENT;
        public uint ADC_EXT_ITEC;
        public uint ADC_EXT_VTEC;
        public uint ADC_SAGNAC_SUPPLY;
        public uint ADC_SAG_EXT_I_TEC;
        public uint ADC_SAG_TEMPSENSEMON;
        public uint ADC_SAG_THERMSENSEMON;
        public uint ADC_SAG_EXT_V_TEC;
        public uint ADC_SAG_TEC_HALFREF;
        public uint ADC_E_Y5;
        public uint ADC_E_Y6;
        public uint ADC_E_Y7;
        public uint ADC_DAC_MON_IR_HIGH_SET;
        public uint ADC_DAC_MON_IR_LOW_SET;
        public uint ADC_DAC_MON_TEC_TEMP_SET;
        public uint ADC_DAC_MON_TEC_TEMP_SET_COARSE;
        public uint ADC_DAC_MON_SAGNAC_TEMP_SET;
        public uint ADC_DAC_MON_SAGNAC_TEC_ILIMH;
        public uint ADC_DAC_MON_SAGNAC_TEC_ILIMC;
        public uint ADC_DAC_MON_SAGNAC_TEC_VLIM;
        public uint ADC_G_Y0;
        public uint ADC_G_Y1;
        public uint ADC_G_Y2;
        public uint ADC_G_Y3;
        public uint ADC_G_Y4;
        public uint ADC_G_Y5;
        public uint ADC_G_Y6;
        public uint ADC_G_Y7;
        public uint ADC_DET_TEMP;
        public uint ADC_DET_TEMP_AV;

        /// <summary>
        /// Hard coded size of the raw ADC array.
        /// </summary>
        public static int Len
        {
            get
            {
                // Must equal the number of named ADC fields, since the uint[] conversion maps
                // indexes 0 to Len − 1 onto them one by one and accepts only arrays of exactly
                // this length.
                return 66;
            }
        }

        /// <summary>
        /// Allocate array.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static implicit operator StAdcRawValues(int v)
        {
            // The int argument is ignored: any integer, such as 0, yields a zeroed array of Len
            // entries with every named field at zero.
            return new StAdcRawValues() { aU32 = new uint[Len] };
        }

        /// <summary>
        /// Fill raw struct from raw uint array.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static implicit operator StAdcRawValues(uint[] v)
        {
            // A null array throws at v.Length. Only an array of exactly Len entries fills the
            // named fields; any other length gives a default value whose aU32 is null.
            if (v.Length == Len)
            {
                // Copies each element into its field and keeps the same array as aU32, so later
                // writes to that array show in aU32 but not in the named fields.
                return new StAdcRawValues() { aU32 = v, ADC_I_ADC0 = v[0], ADC_I_BOARD_TEMP = v[1], ADC_I_BOARD_TEMP2 = v[2], ADC_I_DETECTOR_TEMP = v[3], ADC_I_ADC4 = v[4], ADC_I_ADC5 = v[5], ADC_I_ADC6 = v[6], ADC_I_ADC7 = v[7], ADC_CHOPPER_IDRV_SENSE = v[8], ADC_I_USB2FIBRE = v[9], ADC_TEC_HALFREF = v[10], ADC_TEMPSENSEMON = v[11], ADC_DIP_THERM_SENSE1 = v[12], ADC_DIP_THERM_SENSE2 = v[13], ADC_DIP_THERM_SENSE3 = v[14], ADC_SAG_DRV_TEMP = v[15], ADC_Emitter_SET_MON = v[16], ADC_Y1 = v[17], ADC_V_Emitter_Mon = v[18], ADC_Y3 = v[19], ADC_I_Emitter_Mon = v[20], ADC_Y5 = v[21], ADC_I_DETECTOR = v[22], ADC_THERM_SENSE = v[23], ADC_N5V = v[24], ADC_N6V = v[25], ADC_VIN = v[26], ADC_5V = v[27], ADC_3V3 = v[28], ADC_2V5 = v[29], ADC_1V5DDR = v[30], ADC_1V1 = v[31], ADC_DET_NV = v[32], ADC_DET_VA = v[33], ADC_DET_VB = v[34], ADC_DET_VC = v[35], ADC_BOARD_CURRENT = v[36], ADC_EXT_ITEC = v[37], ADC_EXT_VTEC = v[38], ADC_SAGNAC_SUPPLY = v[39], ADC_SAG_EXT_I_TEC = v[40], ADC_SAG_TEMPSENSEMON = v[41], ADC_SAG_THERMSENSEMON = v[42], ADC_SAG_EXT_V_TEC = v[43], ADC_SAG_TEC_HALFREF = v[44], ADC_E_Y5 = v[45], ADC_E_Y6 = v[46], ADC_E_Y7 = v[47], ADC_DAC_MON_IR_HIGH_SET = v[48], ADC_DAC_MON_IR_LOW_SET = v[49], ADC_DAC_MON_TEC_TEMP_SET = v[50], ADC_DAC_MON_TEC_TEMP_SET_COARSE = v[51], ADC_DAC_MON_SAGNAC_TEMP_SET = v[52], ADC_DAC_MON_SAGNAC_TEC_ILIMH = v[53], ADC_DAC_MON_SAGNAC_TEC_ILIMC = v[54], ADC_DAC_MON_SAGNAC_TEC_VLIM = v[55], ADC_G_Y0 = v[56], ADC_G_Y1 = v[57], ADC_G_Y2 = v[58], ADC_G_Y3 = v[59], ADC_G_Y4 = v[60], ADC_G_Y5 = v[61], ADC_G_Y6 = v[62], ADC_G_Y7 = v[63], ADC_DET_TEMP = v[64], ADC_DET_TEMP_AV = v[65] };
            }
            else
                return new StAdcRawValues();
        }

        /// <summary>
        /// Hard coded length.
        /// </summary>
        public int ArrLen { get { return Len; } }
    }

    /// <summary>
    /// There is no constructor or setter for Ds here, so only code in this assembly writes it; a
    /// default instance reads every flag as false and HWRev as 0.
    /// </summary>
    public struct StSystemStatus
    {
        #region Type Members

        /// <summary>
        /// Word containing system status.
        /// </summary>
        internal uint Ds;
        #endregion

        #region Public Properties

        /// <summary>
        /// RAW 32bit status word.
        /// </summary>
        public uint StatusWord
        {
            get
            {
                return Ds;
            }
        }

        /// <summary>
        /// TEC area temperature stable indicator.
        /// </summary>
        public bool TCTempGood
        {
            get
            {
                // Reads bit 0, the same mask as MicroStatTempGood in Constants.
                return (Ds & 0x0000_0001) != 0;
            }
        }

        /// <summary>
        /// Modulation clock (40kHz) fail indicator.
        /// </summary>
        public bool ModClockFailed
        {
            get
            {
                return (Ds & 0x0000_0002) != 0;
            }
        }

        /// <summary>
        /// Sagnac laser TEC temperature stable indicator.
        /// </summary>
        public bool SagTempGood
        {
            get
            {
                return (Ds & 0x0000_0004) != 0;
            }
        }

        /// <summary>
        /// Warm reset has occurred indicator.
        /// </summary>
        public bool WarmReset
        {
            get
            {
                return (Ds & 0x0000_0008) != 0;
            }
        }

        /// <summary>
        /// Returns bits 4 to 7 in place, without shifting: a status of 0x0000_0035 gives 0x30, not
        /// 3.
        /// </summary>
        public uint HWRev { get { return Ds & 0x0000_00F0; } }

        /// <summary>
        /// Bits 8 to 19 each map to one flag below, from SCD_CommsFail at 0x0000_0100 to
        /// SagnacTecEnabled at 0x0008_0000.
        /// </summary>
        public bool SCD_CommsFail
        {
            get
            {
                return (Ds & 0x0000_0100) != 0;
            }
        }

        public bool VInFault
        {
            get
            {
                return (Ds & 0x0000_0200) != 0;
            }
        }

        public bool FPGACRC
        {
            get
            {
                return (Ds & 0x0000_0400) != 0;
            }
        }

        public bool USBFibreOC
        {
            get
            {
                return (Ds & 0x0000_0800) != 0;
            }
        }

        public bool SCD_ReadMemory
        {
            get
            {
                return (Ds & 0x0000_1000) != 0;
            }
        }

        public bool SCD_WriteMemory
        {
            get
            {
                return (Ds & 0x0000_2000) != 0;
            }
        }
        public bool EmitterVISampled
        {
            get
            {
                return (Ds & 0x0000_4000) != 0;
            }
        }

        public bool SagnacShutdown
        {
            get
            {
                return (Ds & 0x0000_8000) != 0;
            }
        }

        public bool IRClock
        {
            get
            {
                return (Ds & 0x0001_0000) != 0;
            }
        }

        public bool FPGAError
        {
            get
            {
                return (Ds & 0x0002_0000) != 0;
            }
        }

        public bool DetectorTecEnabled
        {
            get
            {
                return (Ds & 0x0004_0000) != 0;
            }
        }

        public bool SagnacTecEnabled
        {
            get
            {
                return (Ds & 0x0008_0000) != 0;
            }
        }

        /// <summary>
        /// FPGA control register.
        /// </summary>
        public UInt16 FpgaControlReg { get; internal set; }
        #endregion
    }

    /// <summary>
    /// Struct to hold min max window parameters.
    /// </summary>
    public struct MinMaxDetectorArea
    {
        /// <summary>
        /// Maximum number of columns in the window.
        /// </summary>
        public readonly ushort Cols;

        /// <summary>
        /// Maximum rows in the window.
        /// </summary>
        public readonly ushort Rows;

        /// <summary>
        /// Computed once in the constructor as the column count (or 1152 for IRAY_RTD611) divided
        /// by the pixel clock and scaled by one million, which gives microseconds when the clock is
        /// in Hz.
        /// </summary>
        public readonly uint MaxExposureTime;

        /// <summary>
        /// Contructor for min max window.
        /// </summary>
        /// <param name="maxCols"></param>
        /// <param name="maxRows"></param>
        public MinMaxDetectorArea(ushort maxCols, ushort maxRows, uint pixelClockRate, EnDetectorTypes detrType)
        {
            Cols = maxCols;
            Rows = maxRows;

            // A zero column count selects defaults by detector type and overwrites Rows as well. A
            // nonzero maxCols keeps both arguments as given, even a zero maxRows. Types without a
            // case, such as VISIMID_XXX, keep Cols at 0, which gives a MaxExposureTime of 0.
            if (maxCols == 0)
                switch (detrType)
                {
                    // For example, a DALI_DLD640 with maxCols 0 becomes 160 × 120, and an
                    // SCD_UC1024_17 becomes 1024 × 1.
                    case EnDetectorTypes.ULIS_UL04272_032:
                    case EnDetectorTypes.DALI_DLD640:
                        Cols = 160;
                        Rows = 120;
                        break;
                    case EnDetectorTypes.ULIS_UL05251_026:
                        Cols = 160;
                        Rows = 80;
                        break;
                    case EnDetectorTypes.IRAY_RTD611:
                    case EnDetectorTypes.SCD_UC640_17:
                        Cols = 640;
                        Rows = 1;
                        break;
                    case EnDetectorTypes.SCD_UC1024_17:
                        Cols = 1024;
                        Rows = 1;
                        break;
                }

            float ft;

            // IRAY_RTD611 uses a fixed 1152 clocks instead of Cols. At the default clock of
            // 12,000,000 Hz that gives 1152 / 12,000,000 s = 96 µs. By comparison, 160 columns
            // give 13.33 µs, which is cast down to 13.
            if (detrType == EnDetectorTypes.IRAY_RTD611)
            {
                ft = 1.0f / pixelClockRate;
                ft *= 1152;
            }
            else
            {
                ft = 1.0f / pixelClockRate;
                ft *= Cols;
            }

            ft *= 1000000f;
            // The uint cast truncates toward zero, dropping any fractional microsecond.
            MaxExposureTime = (uint)ft;
        }
    }

    /// <summary>
    /// Window with inclusive start and end coordinates. Cols, Rows, MaxExposureTime and FrameTime
    /// are readonly and derived only in the constructor, so changing StartCol or the other public
    /// coordinates later leaves them unchanged.
    /// </summary>
    public struct DetectorArea
    {
        public ushort StartCol;
        public ushort StartRow;
        public ushort EndCol;
        public ushort EndRow;
        public readonly ushort Cols;
        public readonly ushort Rows;
        public readonly uint MaxExposureTime;
        /// <summary>
        /// Frame duration in seconds, built from the per-type formulas at the end of the
        /// constructor.
        /// </summary>
        public readonly float FrameTime;

        public DetectorArea(ushort stCol, ushort stRow, ushort enCol, ushort enRow, uint pixelClockRate,
            EnDetectorTypes detrType, uint exposureTime)
        {
            float uSecs;

            // Takes exposureTime as microseconds and scales it to seconds so it can be added to
            // the clock-derived times below; for example, 10 becomes 0.00001.
            uSecs = exposureTime * 0.000001f;

            StartCol = stCol;
            StartRow = stRow;
            EndCol = enCol;
            EndRow = enRow;

            // Ends are inclusive, so columns 0 to 159 give 160. The subtraction runs in int and is
            // then cast to ushort, so an end before its start wraps: 3 − 5 + 1 = −1 becomes 65535.
            Cols = (ushort)(EndCol - StartCol + 1);
            Rows = (ushort)(EndRow - StartRow + 1);
            MaxExposureTime = 0;

            // Calc max exposure time.
            ushort l_cols = Cols;
            switch (detrType)
            {
                case EnDetectorTypes.ULIS_UL04272_032:
                case EnDetectorTypes.ULIS_UL05251_026:
                case EnDetectorTypes.DALI_DLD640:
                    // These types lose ten columns before the exposure limit is computed; if Cols
                    // is below 10, the ushort wraps to a large value.
                    l_cols -= 10;
                    break;
                case EnDetectorTypes.VISIMID_XXX:
                case EnDetectorTypes.SCD_UC640_17:
                case EnDetectorTypes.SCD_UC1024_17:
                    break;
                default:
                    break;
            }
            // Clock period times the remaining columns, scaled to microseconds. For
            // ULIS_UL04272_032 with 160 columns at 12,000,000 Hz this is 150 / 12,000,000 ×
            // 1,000,000 = 12.5, stored as 12.
            float ft = 1.0f / pixelClockRate;
            ft *= l_cols;
            ft *= 1000000;
            // Per-type overrides of the column-based value. IRAY_RTD611 uses 144 × 8 = 1152
            // clocks. The SCD types use 4095 clocks at twice the pixel clock. ULIS_UL05251_026
            // halves the column-based result. At 12,000,000 Hz the SCD case gives 4095 /
            // 24,000,000 s ≈ 170.6 µs, stored as 170.
            switch (detrType)
            {
                case EnDetectorTypes.IRAY_RTD611:
                    ft = 1.0f / pixelClockRate;
                    ft *= 144;
                    ft *= 8;
                    ft *= 1000000;
                    break;
                case EnDetectorTypes.SCD_UC640_17:
                case EnDetectorTypes.SCD_UC1024_17:
                    ft = 1.0f / (pixelClockRate * 2);
                    ft *= 4095;
                    ft *= 1000000;
                    break;
                case EnDetectorTypes.ULIS_UL05251_026:
                    ft /= 2;
                    break;
            }
            MaxExposureTime = (uint)ft;

            // Calc frame rate.
            l_cols = Cols;
            ushort l_rows = Rows;
            // Frame-time padding by type. IRAY_RTD611 adds 10 rows and 8 columns. The SCD types
            // add 17 rows and double the clock (×4, then /2). The ULIS and DALI types add 20
            // columns. pixelClockRate is the by-value parameter, so doubling it affects only the
            // frame time below.
            switch (detrType)
            {
                case EnDetectorTypes.IRAY_RTD611:
                    l_rows += 10;
                    l_cols += 8;
                    break;
                case EnDetectorTypes.SCD_UC640_17:
                case EnDetectorTypes.SCD_UC1024_17:
                    l_rows += 17;
                    pixelClockRate *= 4;
                    pixelClockRate /= 2;
                    break;
                case EnDetectorTypes.ULIS_UL04272_032:
                case EnDetectorTypes.ULIS_UL05251_026:
                case EnDetectorTypes.DALI_DLD640:
                    l_cols += 20;
                    break;
            }
            // General frame time in seconds: l_cols × l_rows clocks plus one exposure per row. For
            // ULIS_UL04272_032 at 160 × 120, 12,000,000 Hz and a 10 µs exposure, this is 180 × 120
            // / 12,000,000 = 0.0018 s plus 120 × 0.00001 = 0.0012 s, giving 0.003 s.
            ft = 1.0f / pixelClockRate;
            ft *= l_cols * l_rows;
            ft += l_rows * uSecs;
            switch (detrType)
            {
                case EnDetectorTypes.IRAY_RTD611:
                    // IRAY_RTD611 replaces the general value with 200 clocks plus two clocks per
                    // padded pixel, ignoring exposure. For 640 × 480 at 12,000,000 Hz this gives
                    // (200 + 490 × 648 × 2) / 12,000,000 ≈ 0.0529 s.
                    ft = 1.0f / pixelClockRate;
                    ft *= 200 + (l_rows * (l_cols * 2));
                    break;
                case EnDetectorTypes.SCD_UC640_17:
                case EnDetectorTypes.SCD_UC1024_17:
                    // For the SCD types, each padded row costs 312 clocks plus 200 clocks per
                    // exposure unit, at the doubled clock. uSecs is reused for exposureTime × 200
                    // and no longer holds seconds. A 640 × 512 window at 12,000,000 Hz with
                    // exposure 10 gives (312 + 2000) / 24,000,000 × 529 ≈ 0.0510 s.
                    ft = 312 * (1.0f / pixelClockRate);
                    uSecs = exposureTime * 200;
                    ft += uSecs * (1.0f / pixelClockRate);
                    ft *= l_rows;
                    break;  
                case EnDetectorTypes.ULIS_UL05251_026:
                    ft /= 2;
                    break;
            }
            // FrameTime stays in seconds, unlike MaxExposureTime, which is scaled to microseconds.
            FrameTime = ft;
        }
    }

    /// <summary>
    /// Assigning this struct copies its value fields, but the arrays (Esn, DarkCal, GainCal,
    /// LabviewStorage) are references shared between the original and the copy.
    /// </summary>
    public struct DetectorConfig
    {
        public StDetectorStatus DetectorStatus;
        public byte HwRev { get; internal set; }

        /// <summary>
        /// 128-bit non-unique electronic serial number.
        /// </summary>
        public uint[] Esn { get; internal set; }
        public uint GrabTime;
        public EnOperatingModes OperatingMode;
        public EnDetectorTypes DetectorType;
        /// <summary>
        /// MaxArea and MinArea carry their own derived MaxExposureTime. ActiveArea's timing depends
        /// on the exposure time and clock rate it was constructed with, not on the ExposureTime and
        /// PixelClockRateHz fields here, so changing those fields does not update it.
        /// </summary>
        public MinMaxDetectorArea MaxArea;
        public DetectorArea ActiveArea;
        public MinMaxDetectorArea MinArea;
        public ushort EmitterFrequency;
        public byte EmitterDutyCycle;
        /// <summary>
        /// Has an internal setter, unlike the EmitterDutyCycle field beside it, so code outside
        /// this assembly can read it but not set it.
        /// </summary>
        public byte EmitterDutyCyclePercentage { get; internal set; }
        public StModSetting EmitterSettings;
        public EnModSource ModulationSource;
        public uint PixelClockRateHz;
        public uint DramStorageSize;
        public uint ExposureTime;
        public ushort AveragingLength;
        public String SerialNumber;

        /// <summary>
        /// Phase offset of the aligned reference signal and the recorded data.
        /// </summary>
        public ushort LockInPhase;

        public EnPowerMode PowerMode;
        public bool FrameAveragingDisabled;
        public float SagnacTempSet;
        public ushort SagnacHeatLimit;
        public ushort SagnacCoolLimit;
        public ushort SagnacVoltLimit;
        public bool SagnacEnabled;
        public bool DetectorTecEnabled;
        public float DetectorTempSet;
        public short OverRangePixelThreshold;
        public short UnderRangePixelThreshold;
        public bool TemperatureFrameAverageEnabled;
        public bool ChopperEnabled;
        public uint DipProbeEsn { get; internal set; }
        public float[,] DarkCal;
        public float[,] GainCal;
        public Byte[] LabviewStorage;
        public Byte ChopperParkTrim;
    }

    /// <summary>
    /// Holds the firmware version parts behind internal setters; FwWord is stored separately from
    /// FwMajor and FwMinor, and nothing here keeps them in step.
    /// </summary>
    public struct VersionInfo
    {
        public byte FwMajor { get; internal set; }
        public byte FwMinor { get; internal set; }
        public ushort FwWord { get; internal set; }
        public uint BuildNumber { get; internal set; }
    }
}
