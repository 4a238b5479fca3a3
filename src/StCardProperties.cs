/*
 * Declares the data shapes shared across the library. CardProperties gathers version, build,
 * revision, detector configuration, serial number and flag values for one unit. The enums give
 * explicit numbers to Mtype command codes, commissioning operations, detector types, the
 * Motherboard/Detector choice, error codes and FPGA register addresses. Because every member has
 * an explicit value, moving a member within its enum never changes its number.
 * ClsUtils.CalcTempFromVoltage and CalculateDetectorTemperature choose their arithmetic by
 * switching on EnDetectorTypes.
 */
using System;

namespace uBolometerDLL
{
    //-------------------------------------------
    public struct CardProperties
    {
        /// <summary>
        /// CardProperties is a struct, so assigning it or passing it to a method copies every
        /// field, and changing the copy leaves the original as it was. In a default instance both
        /// string fields are null, every number is zero and both flags are false.
        /// </summary>
        public UInt16 MicroFwVersion;
        public UInt32 MicroBuildNumber;
        public UInt16 FpgafwVersion;
        public UInt16 FpgaBuildNumber;
        public UInt16 DspfwVersion;
        public UInt16 BootVersion;
        public string FtdiDriverVersion;
        public string FtdiLibraryVersion;
        public Byte HwRev;
        public DetectorConfig DetectorConfig;
        public UInt64 UnitSerialNumber;
        public bool UsingQuanozoUsbIds;
        public bool WatchdogEnabled;
    }
    //-------------------------------------------

    public enum EnCommands
    {
        /// <summary>
        /// MtypeNull is 0, which is also the value of a default EnCommands, so a command variable
        /// that was never set reads as MtypeNull.
        /// </summary>
        MtypeNull                = 0,
        MtypeRelease             = 0x01,
        MtypeFwVerGet            = 0x03,
        MtypeResetSoft           = 0x04,
        MtypeGetDevType          = 0x05,
        MtypeHwRev               = 0x06,
        MtypeResetCold           = 0x07,

        //Fpga Commands
        MtypeFpgaDownload        = 0x100,
        MtypeInitFpgaDownload    = 0x101,
        MtypeCsumFpgaDownload    = 0x102,
        MtypeProgramFpga         = 0x103,
        MtypeResetFpga           = 0x104,
        MtypeReadVersion         = 0x105,
        MtypeResetDsp            = 0x106,                             

        //Flash Commands
        MtypeFwErase             = 0x201,
        MtypeFwEraseStat         = 0x202,

        //Format commands
        MtypeReadStatus          = 0x116,
        MtypeReadControl         = 0x117,

        MtypeReadGeneric         = 0x118,
        MtypeWriteGeneric        = 0x119,

        /// <summary>
        /// MtypeDownloadInit through MtypeDownloadTest take 0x10 to 0x14. These values sit below
        /// the 0x100 block even though the members are declared after 0x119, because an explicit
        /// value does not depend on declaration order.
        /// </summary>
        MtypeDownloadInit	   = 0x10,
        MtypeDownloadChunk	   = 0x11,
        MtypeDownloadEnd	   = 0x12,
        MtypeDownloadLargeChunk  = 0x13,
        MtypeDownloadTest	   = 0x14,

        MtypeDownloadFile        = 0x300,
        MtypeUploadFile          = 0x301,
        MtypeEraseFile           = 0x302,

        MtypeFormatStorage       = 0x310,

        MtypeSaveRuntimeSettings = 0x380,
        MtypeForceCalReload      = 0x381,
        MtypeReadDetectorSernum  = 0x382,
        
        MtypeHandleRtc           = 0x400,
        MtypeDetectorConfig      = 0x500,
        MtypeResetI2CErrors      = 0x501,  

        MtypeNonVolData          = 0x600,
        MtypeHeaderData          = 0x700,

        //Watchdog
        MtypeWatchdogReset       = 0x800,
        MtypeWatchdogDisable     = 0x801,
    };


    public enum EnCommissionOperations
    {
        FindDevices = 0,
        ProgramControlUsb = 1,
        ProgramDataUsb = 2,
        CyclePort = 3,
        FindBackdoorCable = 4
    };

    public enum EnDetectorTypes
    {
        /// <summary>
        /// A default EnDetectorTypes is UnknownDetector (0), for which CalcTempFromVoltage returns
        /// 0.
        /// </summary>
        UnknownDetector = 0,
        ULIS_UL04272_032 = 1,
        ULIS_UL05251_026 = 2,
        IRAY_RTD611 = 3,
        DALI_DLD640 = 4,
        VISIMID_XXX = 5,
        SCD_UC640_17 = 6,
        SCD_UC1024_17 = 7,

        /// <summary>
        /// UnProgrammedFpga is 0xFF (255), apart from the 0 to 7 run of detector types.
        /// CalcTempFromVoltage returns the voltage it is given unchanged for this value, whereas it
        /// returns 0 for UnknownDetector and VISIMID_XXX.
        /// </summary>
        UnProgrammedFpga = 0xFF
    };

    public enum EnDrives
    {
        Motherboard = 0,
        Detector = 1
    }
    /// <summary>
    /// The codes run from 0 to 52 with no gap, and ErrNone is 0, so a default EnErrorCodes means no
    /// error.
    /// </summary>
    public enum EnErrorCodes
    {
        ErrNone = 0,
        ErrInit = 1,
        ErrHwErr = 2,
        ErrComms = 3,
        ErrFailedReadProperties = 4,
        ErrAreaParamStartcol  = 5,
        ErrAreaParamStartrow  = 6,
        ErrAreaParamEndcol = 7,
        ErrAreaParamEndrow = 8,
        ErrModFreq = 9,
        ErrModSource = 10,
        ErrGrabTimeExceedsStorage = 11,
        ErrNoPixelDarkData = 12,
        ErrPixelDarkColCountWrong= 13,
        ErrPixelDarkRowCountWrong= 14,
        ErrNoPixelGainData  = 15,
        ErrPixelGainColCountWrong= 16,
        ErrPixelGainRowCountWrong= 17,
        ErrRawReadTimeout = 18,
        ErrFrameRateExceedsMax = 19,
        ErrFrameRateTooFastForArea= 20,
        ErrInvalidAccess = 21,
        ErrNoFile = 22,
        ErrFileError = 23,
        ErrModPower = 24,
        ErrModDutyCycle = 25,
        ErrWrongOperatingMode = 26,
        ErrZeroExpTime = 27,
        ErrExpTimeExceedsRowtime = 28,
        ErrAreaLessThanMinimum = 29,
        ErrGrabTimeMustBe2Frames = 30,
        ErrPhaseTooLarge = 31,
        ErrExpTimeExceedsMaxTime = 32,
        ErrResistanceRangeError = 33,
        ErrNonVolWriteProtected = 34,
        ErrFileSize = 35,
        ErrCalFileAlreadyPresent = 36,
        ErrHardwareRevision = 37,
        ErrCrCpHardwareNotAvailable = 38,
        ErrZeroGrabtime = 39,
        ErrInBootloader = 40,
        ErrInvalidSagnacSetpoint = 41,
        ErrInvalidSagnacHeatLimit =42,
        ErrInvalidSagnacCoolLimit = 43,
        ErrInvalidSagnacVoltageLimit = 44,
        ErrInvalidDetectorSetpoint = 45,
        ErrInvalidThreshold = 46,
        ErrLogNotStarted = 47,
        ErrAlreadyLogging = 48,
        ErrUnitDisconnected = 49,
        ErrFailedToGrabLockedFrameBuffer = 50,
        ErrStartColumnMustBeEven = 51,
        ErrNumberOfColumnsMustBeEven = 52
    };

    /// <summary>
    /// Every register value is an even number from 100000 upward, and paired halves sit two apart,
    /// as VerL at 100000 and VerH at 100002. The members are not in numeric order: FramesStored
    /// (100172) follows LockInPhase3 (100182), FpgaNext (100260) follows ModClkTimer1 (100612), and
    /// SysPllAdd (100714) follows SysPllControl (100716).
    /// </summary>
    public enum EnFpgaRegs
    {
        VerL =               100000,
        VerH =               100002,
        Count =              100004,
        StatusL =            100006,
        Status =             100008,
        ControlL =           100010,
        Control =            100012,
        Spare14 =            100014,
        Spare16 =            100016,
        Spare18 =            100018,
        /// <summary>
        /// The L member is not always the lower address. It sits below its partner for Ver, Status,
        /// Control, IrModPer, IrModDuty and FpgaRegDetrTemp, but above it here and for the end
        /// column, rows, FrameRate, ExpTime, MaxCols, MaxRows, PixelClockKhz and both range
        /// thresholds.
        /// </summary>
        ActiveAreaStartCol = 100020,
        ActiveAreaStartColL =100022,
        ActiveAreaEndCol =   100024,
        ActiveAreaEndColL =  100026,
        ActiveAreaStartRow = 100028,
        ActiveAreaStartRowL =100030,
        ActiveAreaEndRow =   100032,
        ActiveAreaEndRowL =  100034,
        FrameRate =          100036,
        FrameRateL =         100038,
        ModSources =         100040,
        IrModPerL =          100042,
        IrModPer =           100044,
        IrModDutyL =         100046,
        IrModDuty =          100048,
        /// <summary>
        /// GrabTime to GrabTime3, RamSize to RamSize3 and LockInPhase to LockInPhase3 each take
        /// four consecutive even values, and ModClkTimer to ModClkTimer1 take three.
        /// </summary>
        GrabTime =           100060,
        GrabTime1 =          100062,
        GrabTime2 =          100064,
        GrabTime3 =          100066,
        ExpTime =            100068,
        ExpTimeL =           100070,
        MaxCols =            100116,
        MaxColsL =           100118,
        MaxRows =            100120,
        MaxRowsL =           100122,
        FpgaRegDetrTempL =   100124,
        FpgaRegDetrTempH =   100126,
        RamSize =            100128,
        RamSize1 =           100130,
        RamSize2 =           100132,
        RamSize3 =           100134,
        PixelClockKhz =      100136,
        PixelClockKhzL =     100138,
        LockInPhase =        100176,
        LockInPhase1 =       100178,
        LockInPhase2 =       100180,
        LockInPhase3 =       100182,
        FramesStored =       100172,
        /// <summary>
        /// FpgaRegDetrTempLowByte (100194) is a separate address from the FpgaRegDetrTempL/H pair
        /// at 100124 and 100126.
        /// </summary>
        FpgaRegDetrTempLowByte =        100194,
        Detectortype =       100256,
        OperatingMode =      100258,
        UnderRangePixelThreshold =     100598,
        UnderRangePixelThresholdL =    100600,
        OverRangePixelThreshold =      100602,
        OverRangePixelThresholdL =     100604,
        HwVer =              100606,//READ Only - Reflects monitored inputs from main and detector boards
        ModClkTimer =        100608,//READ only
        ModClkTimer0 =       100610,//READ only
        ModClkTimer1 =       100612,//READ only
        FpgaNext =          100260,

        SysPllControl =     100716,
        SysPllAdd =         100714,
        /// <summary>
        /// Not used but need to be left in this version
        /// </summary>
        SysPllDw =          100698,
        /// <summary>
        /// Not used but need to be left in this version
        /// </summary>
        SysPllDRd =         100706,
        ArbWaveformReset =   100768,
        ArbWaveformData =    100772,
        ChopperParkTrim =    100776,
        BuildNumber =        100778
    };

}
