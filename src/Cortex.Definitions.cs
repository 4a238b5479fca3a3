/*
 * Defines the fixed numeric codes used to address microcontroller registers and to name modulation
 * sources, operating modes, power modes and TEC status. Each enum only maps names to numbers and
 * holds no logic, so changing a value changes what every user of that member addresses or compares
 * against.
 */
namespace uBolometerDLL {
    /// <summary>
    /// Values are register addresses, not indexes; many readings pair a base name with an L name at
    /// the next address, e.g. Ver 0x0 and VerL 0x1. Declaration order is not address order:
    /// LabviewStorageRows 0x1CE is declared after DipProbeEsn 0x427.
    /// </summary>
    public enum EnMicroRegs
    {
        Ver = 0x0,
        VerL = 0x1,
        Fwtime = 0x2,
        FwtimeL = 0x3,
        Fwtime2 = 0x4,
        Fwtime3 = 0x5,
        Timer = 0x6,
        Timer1 = 0x7,
        Timer2 = 0x8,
        Timer3 = 0x9,
        /// <summary>
        /// Control0 through Control3 take four consecutive addresses, 0xA to 0xD.
        /// </summary>
        Control0 = 0xA,
        ControlL = 0xB,
        Control2 = 0xC,
        Control3 = 0xD,

        AdcInt0 = 0xE,
        AdcInt0L = 0xF,
        AdcBoardTemp2 = 0x10,
        AdcBoardTemp2L = 0x11,
        AdcBoardTemp1 = 0x12,
        AdcBoardTemp1L = 0x13,
        AdcDetPcbTemp = 0x14,
        AdcDetPcbTempL = 0x15,
        AdcInt4 = 0x16,
        AdcInt4L = 0x17,
        AdcInt5 = 0x18,
        AdcInt5L = 0x19,
        AdcInt6 = 0x1A,
        AdcInt6L = 0x1B,
        AdcInt7 = 0x1C,
        AdcInt7L = 0x1D,
        AdcTecI = 0x1E,
        AdcTecIl = 0x1F,
        AdcTecV = 0x20,
        AdcTecVl = 0x21,
        AdcTecHalfRef = 0x22,
        AdcTecHalfRefL = 0x23,
        AdcTempSense = 0x24,
        AdcTempSenseL = 0x25,
        AdcThermSense = 0x26,
        AdcThermSenseL = 0x27,
        AdcA5 = 0x28,
        AdcA5L = 0x29,
        AdcA6 = 0x2A,
        AdcA6L = 0x2B,
        AdcA7 = 0x2C,
        AdcA7L = 0x2D,
        AdcIrSetMon = 0x2E,
        AdcIrSetMonL = 0x2F,
        UnusedAdcFloodSetMon = 0x30,
        UnusedAdcFloodSetMonL = 0x31,
        AdcVIrMon = 0x32,
        AdcVIrMonL = 0x33,
        UnusedAdcVFloodMon = 0x34,
        UnusedAdcVFloodMonL = 0x35,
        AdcIIrMon = 0x36,
        AdcIIrMonL = 0x37,
        UnusedAdcIFloodMon = 0x38,
        UnusedAdcIFloodMonL = 0x39,
        AdcB6 = 0x3A,
        AdcB6L = 0x3B,
        AdcB7 = 0x3C,
        AdcB7C = 0x3D,
        AdcN5V = 0x3E,
        AdcN5Vl = 0x3F,
        AdcN6V = 0x40,
        AdcN6Vl = 0x41,
        AdcVIn = 0x42,
        AdcVinL = 0x43,
        Adc_5V = 0x44,
        Adc_5Vl = 0x45,
        Adc_3V3 = 0x46,
        Adc_3V3L = 0x47,
        Adc_2V5 = 0x48,
        Adc_2V5L = 0x49,
        Adc_1V5 = 0x4A,
        Adc_1V5L = 0x4B,
        Adc_1V1 = 0x4C,
        Adc_1V1L = 0x4D,
        AdcDetnV = 0x4E,
        AdcDetnVl = 0x4F,
        AdcDetVa = 0x50,
        AdcDetVaL = 0x51,
        AdcDetVb = 0x52,
        AdcDetVbL = 0x53,
        AdcDetVc = 0x54,
        AdcDetVcL = 0x55,
        AdcD4 = 0x56,
        AdcD4L = 0x57,
        AdcD5 = 0x58,
        AdcD5L = 0x59,
        AdcD6 = 0x5A,
        AdcD6L = 0x5B,
        AdcD7 = 0x5C,
        AdcD7L = 0x5D,
        DacIrSet = 0x5E,
        DacIrSetL = 0x5F,
        DacFloodSet = 0x60,
        DacFloodSetL = 0x61,
        DacSpare0 = 0x62,
        DacIdacSpare0L = 0x63,
        DacSpare1 = 0x64,
        DacIdacSpare1L = 0x65,
        DacDetrCha = 0x66,
        DacDetrChaL = 0x67,
        DacDetrChb = 0x68,
        DacDetrChbL = 0x69,
        DacDetrChc = 0x6A,
        DacDetrChcL = 0x6B,
        DacDetrChd = 0x6C,
        DacDetrChdL = 0x6D,
        /// <summary>
        /// The hex in each AdcReg name is not its own address (AdcReg_0X01 is 0x6E), the names are
        /// not in numeric order (0X05 follows 0X17), and AdcReg_0X0B sits apart at 0xBF.
        /// </summary>
        AdcReg_0X01 = 0x6E,
        AdcReg_0X02 = 0x6F,
        AdcReg_0X0D = 0x70,
        AdcReg_0X0E = 0x71,
        AdcReg_0X14 = 0x72,
        AdcReg_0X15 = 0x73,
        AdcReg_0X16 = 0x74,
        AdcReg_0X17 = 0x75,
        AdcReg_0X05 = 0x76,
        AdcReg_0X00 = 0x77,
        AdcReg_0X08 = 0x78,
        AdcReg_0X09 = 0x79,
        Detectortype = 0x7A,
        /// <summary>
        /// DetectorStatusU16B0 and B1 take two consecutive addresses, 0x7B and 0x7C; addresses 0x7D
        /// to 0x98 have no name.
        /// </summary>
        DetectorStatusU16B0 = 0x7B,
        DetectorStatusU16B1 = 0x7C,
        
        /// <summary>
        /// From here neighbours are often 2 or 4 apart rather than 1, e.g. IrModPower 0x99 to
        /// UnusedFloodModPower 0x9B, and the skipped addresses have no name.
        /// </summary>
        IrModPower = 0x99,
        UnusedFloodModPower = 0x9B,
        IrModFreq = 0x9D,
        UnusedFloodModFreq = 0x9F,
        DetAdcCh0 = 0xA1,
        DetAdcCh1 = 0xA3,
        DetAdcCh2 = 0xA5,
        /// <summary>
        /// IrModDuty 0xA7 and UnusedFloodModDuty 0xA8 are only one apart, unlike the 2-spaced
        /// Ir/Flood pairs around them.
        /// </summary>
        IrModDuty = 0xA7,
        UnusedFloodModDuty = 0xA8,
        BuildNumber = 0xA9,
        IrModFramePeriod = 0xB9,
        UnusedFloodFramePeriod = 0xBB,
        Tempadc = 0xBD,
        AdcReg_0X0B = 0xBF,
        FpgaModulationSource = 0xC0,
        /// <summary>
        /// DetectorStatusU32B0 to B3 take four consecutive addresses, 0xC1 to 0xC4.
        /// </summary>
        DetectorStatusU32B0 = 0xC1,
        DetectorStatusU32B1 = 0xC2,
        DetectorStatusU32B2 = 0xC3,
        DetectorStatusU32B3 = 0xC4,

        IrSetresistance = 0xC9,
        UnusedFloodSetresistance = 0xCB,

        IrResistance = 0x15E,
        UnusedFloodResistance = 0x162,

        IrLivepower = 0x166,
        UnusedFloodLivepower = 0x16A,
        LockInPhaseAngle = 0x1F6,

        PowerMode = 0x1F8,

        BootVersion = 0x209,

        IrModPowerOff = 0x213,
        UnusedFloodModPowerOff = 0x215,

        IrResistanceOff = 0x227,
        UnusedFloodResistanceOff = 0x22B,

        IrLivepowerOff = 0x22F,
        UnusedFloodLivepowerOff = 0x233,

        IrSetresistanceOff = 0x267,
        UnusedFloodSetresistanceOff = 0x269,

        /// <summary>
        /// AnalogueBuffer2 and SagnacExtITec share 0x270, so Enum.ToString or Enum.GetName on 0x270
        /// may return either name and the two cannot be told apart by value.
        /// </summary>
        AnalogueBuffer2 = 0x270,
        SagnacExtITec = 0x270,
        SagnacTempsensemon = 0x272,
        SagnacThermsensemon = 0x274,
        SagnacExtVTec = 0x276,
        SagnacTecHalfref = 0x278,
        /// <summary>
        /// Status0 to Status3 take four consecutive addresses, 0x2A2 to 0x2A5.
        /// </summary>
        Status0 = 0x2A2,
        StatusL = 0x2A3,
        Status2 = 0x2A4,
        Status3 = 0x2A5,

        SagnacTempSetpoint = 0x2AE,
        SagnacHeatILimit = 0x2B2,
        SagnacCoolILimit = 0x2B4,
        SagnacVLimit = 0x2B6,

        DetectorTempSetpoint = 0x2C2,
        /// <summary>
        /// The six CRC32 entries are spaced 4 apart, from 0x2EA to 0x2FE.
        /// </summary>
        Crc32SystemCal = 0x2EA,
        Crc32DetectorCal = 0x2EE,
        Crc32DetectorRoCal = 0x2F2,
        Crc32DetectorFactoryCal = 0x2F6,
        Crc32FpgaFirmware = 0x2FA,
        Crc32MicroFirmware = 0x2FE,

        UnderRangePixelThreshold = 0x302,
        OverRangePixelThreshold = 0x304,

        // Detector Caps records
        DetectorHwRev = 0x402,
        /// <summary>
        /// DetectorEsn0 to DetectorEsn3 are spaced 4 apart, 0x403 to 0x40F.
        /// </summary>
        DetectorEsn0 = 0x403,
        DetectorEsn1 = 0x407,
        DetectorEsn2 = 0x40B,
        DetectorEsn3 = 0x40F,
        DetectorTemperatureInst = 0x413,

        DipProbeEsn = 0x427,


        LabviewStorageRows = 0x1CE,
        LabviewStorageCols = 0x1D0,
        LabviewStorageLength = 0x1D2,

    }

    /// <summary>
    /// Members run 0 to 3 without gaps; casting any other number gives a value with no name, which
    /// Enum.IsDefined reports as false.
    /// </summary>
    public enum EnModSource
    {
        Off = 0,
        Cw = 1,
        Internal = 2,
        External = 3,
    }

    public enum EnOperatingModes
    {
        /// <summary>
        /// RawFrame 0x0, then 0x1, 0x3 and 0x7 each set one more low bit; 0x2, 0x4 and similar
        /// values have no name.
        /// </summary>
        RawFrame = 0x0,
        AveragedRawFrames = 0x1,
        FiltLockedInFrames = 0x3,
        AvgLockedInFrames = 0x7,
        /// <summary>
        /// The calibration and capture modes 0x80 to 0x83 all have the top bit set, and
        /// UnProgrammedFpga 0xFF has all eight bits set.
        /// </summary>
        GainCalData = 0x80,
        DarkCalData = 0x81,
        RawCapture = 0x82,
        LabviewStorageFile = 0x83,
        UnProgrammedFpga = 0xFF,
    }

    public enum EnPowerMode
    {
        /// <summary>
        /// Zero is not a member, so default(EnPowerMode) and an unset field print as "0" rather
        /// than a name.
        /// </summary>
        ConstantResistance = 2,
        ConstantPower = 4,
    }

    /// <summary>
    /// TempControl.Status flags: Running or Idle, with Disabled added when the TEC is switched off.
    /// </summary>
    public enum EnTecStatus
    {
        Idle = 0,
        Running = 1,
        /// <summary>
        /// Running 1 and Disabled 2 are separate bits, but the enum has no Flags attribute, so the
        /// combined value 3 has no name and ToString gives "3".
        /// </summary>
        Disabled = 2,
    }

}
