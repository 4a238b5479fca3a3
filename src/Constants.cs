namespace uBolometerDLL
{
    /// <summary>
    /// Compile-time constants shared across the driver. Being const, they are copied into each call
    /// site when built, so changing a value needs every user in the assembly rebuilt.
    /// </summary>
    internal class Constants
    {
        #region Constant Declarations

        /// <summary>
        /// Camera transfer matrix dimensions.
        /// </summary>
        public const ushort TransferMatrixCols = 1000, TransferMatrixRows = 1000;

        /// <summary>
        /// UBolo Gen2 VID.
        /// </summary>
        public const ushort UsbVid = 0x415A;

        /// <summary>
        /// UBolo Gen2 main control endpoint PID.
        /// </summary>
        public const ushort MainControlPid = 0x1001;

        /// <summary>
        /// UBolo Gen2 data control endpoint PID.
        /// </summary>
        public const ushort DataControlPid = 0x1002;

        /// <summary>
        /// Quanozo USB-to-fibre converter VID.
        /// </summary>
        public const ushort QuanozoUsbVid = 0x0403;

        /// <summary>
        /// Quanozo USB-to-fibre main control endpoint PID.
        /// </summary>
        public const ushort QuanozoMainControlPid = 0x70A0;

        /// <summary>
        /// Quanozo USB-to-fibre data control endpoint PID.
        /// </summary>
        public const ushort QuanozoDataControlPid = 0x70A1;

        /// <summary>
        /// FTDI baud rate for main fibre control interface.
        /// </summary>
        public const uint MainControlBaudRate = 1500000;
        
        /// <summary>
        /// The default offset of arguments into the FPGA address space.
        /// 
        /// Assigned by firmware and subject to change.
        /// </summary>
        public const int FpgaAddressOffset = 100000;

        /// <summary>
        /// Value commanding single shot capture when written to FPGA
        /// control register.
        /// </summary>
        public const ushort FpgaCtrlRunSingleShot = 0x20;

        /// <summary>
        /// Value commanding continuous capture when written to FPGA
        /// control register.
        /// </summary>
        public const ushort FpgaCtrlContinuous = 0x40;

        /// <summary>
        /// Value commanding continuous capture when written to FPGA
        /// control register.
        /// </summary>
        public const ushort FpgaCtrlRunContinuous = FpgaCtrlRunSingleShot | FpgaCtrlContinuous;

        /// <summary>
        /// Value commanding chopper enable when written to FPGA
        /// control register.
        /// </summary>
        public const ushort FpgaCtrlChopperEnabled = 0x0100;

        /// <summary>
        /// Value commanding detector config update when written to FPGA
        /// control register.
        /// </summary>
        public const ushort FpgaUpdateDetector = 0x1000;

        /// <summary>
        /// Earliest micro firmware revision which supports the
        /// detector control bits.
        /// </summary>
        internal const int MicroFirmwareRev6Onwards = 0x600;

        /// <summary>
        /// Filename of the settings file.
        /// </summary>
        internal const string FilenameSettings = "config.txt";

        /// <summary>
        /// Filename of the FPGA bitstream.
        /// </summary>
        internal const string FilenameFpga = "fpga.rbf";

        /// <summary>
        /// Filename of the scratchpad file. Unlike the calibration and detector files below, it has
        /// no drive prefix.
        /// </summary>
        internal const string FilenameScratchpad = "scratch.bin";

        /// <summary>
        /// Custom offset calibration filename.
        /// </summary>
        internal const string FilenameOffsetCal = "1:/offsets.bin";

        /// <summary>
        /// Custom gain calibration filename.
        /// </summary>
        internal const string FilenameGainCal = "1:/gains.bin";

        /// <summary>
        /// Name of the temporary Labview storage file.
        /// 
        /// If found this file will be loaded and removed on
        /// the next reset.
        /// </summary>
        internal const string FilenameLabviewStorage = "0:/lvstore.bin";

        /// <summary>
        /// Name of detector configuration samples file
        /// </summary>
        internal const string FilenameDetectorConfig = "1:/config.txt";

        /// <summary>
        /// Name of detector readout configuration samples file
        /// </summary>
        internal const string FilenameDetectorRoConfig = "1:/ROconfig.txt";

        /// <summary>
        /// Detector calibration data file name. (On-Sensor data)
        /// </summary>
        internal const string FilenameDetectorCalibration = "1:/caldata.bin";

        /// <summary>
        /// Stand alone SCD compensation data file name. (SCD only)
        /// </summary>
        internal const string FilenameScdCompData = "1:/compdata.bin";

        /// <summary>
        /// Name of arbitray waveform storage file.
        /// </summary>
        internal const string FilenameWaveformData = "1:/waveform.bin";

        /// <summary>
        /// First FPGA version to support Labview storage.
        /// </summary>
        internal const ushort FpgaVersionWithLabviewStorage = 0x710;

        /// <summary>
        /// First micro version to support Labview storage.
        /// </summary>
        internal const ushort MicroVersionWithLabviewStorage = 0x32 << 8 | 0x07;

        /// <summary>
        /// First micro version to support 32-bit status flags.
        /// </summary>
        internal const ushort MicroVersionWith32BitDetectorStatus = 0x32 << 8 | 7;

        /// <summary>
        /// Maximum Labview storage size.
        /// </summary>
        internal const int MaxLabviewSize = 0x0080_0000;

        // Maximum modulation FREQUENCY for the high frequency modulation inputs.
        // This is now assessed based on current limits of the high frequency
        // modulation lines' termination resistors and their corresponding impact
        // on the sagnac modulation current.
        // See ticket #3838 'High frequency modulation capability expansion'
        // - 33 kHz for sagnac v3.5.1; 40 kHz for subsequent v3.5/4.1 revisions
        internal const ushort MaxModulationFrequency = 40;

        // Maximum modulation POWER for the high frequency modulation inputs.
        // This is required to ensure that the termination resistors
        // in the sagnac are not over-driven to a substantial degree causing
        // the modulation annotation to become inaccurate.
        // This value is speculative as there is some dependency on waveform
        // type here, so will maintain a derating factor on this for now.
        internal const ushort MaxModulationPower = 800;

        // Maximum frame rate for the microbolometer outputs (to support c2000 camera)
        internal const ushort MaxFrameRate = 30;
        
        /// <summary>
        /// Bit masks for the 32-bit detector status word read by StDetectorStatus. Bits 7 to 15 are
        /// not named here; StDetectorStatus tests them with literal masks, so check both places
        /// before reusing a bit.
        /// </summary>
        internal struct StDetectorStatusBits
        {
            internal const uint DetStatFlashFound = 0x0000_0001;
            internal const uint DetStatCalInvalid = 0x0000_0002;
            internal const uint DetStatSyscalInvalid = 0x0000_0004;
            internal const uint DetStatGaincalInvalid = 0x0000_0008;
            internal const uint DetStatDarkcalInvalid = 0x0000_0010;
            internal const uint DetStatWaitSagnacTempStable = 0x0000_0020;
            internal const uint DetStat24BitTemperature = 0x0000_0040;
            /// <summary>
            /// The upper-half bits 16 and 17 are only carried once the status word is 32 bits wide;
            /// a 16-bit status drops them.
            /// </summary>
            internal const uint LabviewStorageInvalid = 0x0001_0000;
            internal const uint ScdCompDataInvalid = 0x0002_0000;
        }

        /// <summary>
        /// Default pixel clock rate.
        /// </summary>
        internal const uint PixelClockRateDefault = 12000000;

        // Mask for TEC temperature stable status in system status.
        internal const ushort MicroStatTempGood = 0x0001;

        // Mask for FPGA status in system status.
        internal const ushort MicroStatFpgaError = 0x8000;

        /// <summary>
        /// Maximum scratchpad size.
        /// </summary>
        internal const uint ScratchPadMaxSize = 0x0010_0000;

        /// <summary>
        /// Bit masks of the micro control register.
        /// </summary>
        internal struct StMicroControlBits
        {
            /// <summary>
            /// One mask per bit of the 32-bit micro control register, in bit order. The BitNN
            /// entries have no named function and only reserve their position.
            /// </summary>
            internal const uint MicroCtrlTecDisable = 0x0000_0001;
            internal const uint MicroCtrlTecLoopDisable = 0x0000_0002;
            internal const uint MicroCtrlTecLoopRestart = 0x0000_0004;
            internal const uint MicroCtrlSagnacDisable = 0x0000_0008;
            internal const uint MicroCtrlPsuDisable = 0x0000_0010;
            internal const uint MicroCtrlFrameAvDisable = 0x0000_0020;
            internal const uint MicroCtrlFrameAvRestart = 0x0000_0040;
            internal const uint MicroCtrlVDipShutdown = 0x0000_0080;
            internal const uint MicroCtrlRawAdc = 0x0000_0100;
            internal const uint MicroCtrlDisableLed = 0x0000_0200;
            internal const uint MicroCtrlSagnacTempLoopDisable = 0x0000_0400;
            internal const uint MicroCtrlSagnacTempLoopRestart = 0x0000_0800;
            /// <summary>
            /// Same value (0x1000) as FpgaUpdateDetector, the detector-update bit in the FPGA
            /// control register.
            /// </summary>
            internal const uint MicroCtrlUpdateDetector = 0x0000_1000;
            internal const uint MicroCtrlExtendedHeader = 0x0000_2000;
            internal const uint MicroCtrlBit14 = 0x0000_4000;
            internal const uint MicroCtrlBit15 = 0x0000_8000;
            internal const uint MicroCtrlScdReset = 0x0001_0000;
            internal const uint MicroCtrlScdDisableMemory = 0x0002_0000;
            internal const uint MicroCtrlScdRunAutocompensation = 0x0004_0000;
            internal const uint MicroCtrlScdReadCompensation = 0x0008_0000;
            internal const uint MicroCtrlScdWriteCompensation = 0x0010_0000;
            internal const uint MicroCtrlBit21 = 0x0020_0000;
            internal const uint MicroCtrlBit22 = 0x0040_0000;
            internal const uint MicroCtrlBit23 = 0x0080_0000;
            internal const uint MicroCtrlBit24 = 0x0100_0000;
            internal const uint MicroCtrlBit25 = 0x0200_0000;
            internal const uint MicroCtrlTempFrameAvEnable = 0x0400_0000;
            /// <summary>
            /// The reset field is split across bits 27 and 31 (RexResetBit1), so it is not
            /// contiguous and cannot be read with a single shift and mask.
            /// </summary>
            internal const uint MicroCtrlRexResetBit0 = 0x0800_0000;
            internal const uint MicroCtrlBit28 = 0x1000_0000;
            internal const uint MicroCtrlBit29 = 0x2000_0000;
            internal const uint MicroCtrlWatchdogDisable = 0x4000_0000;
            internal const uint MicroCtrlRexResetBit1 = 0x8000_0000;
        }

        #endregion
    }
}
