using System;


using System.Linq;





namespace uBolometerDLL {
    /// \struct UCAM_FRAMEDATA
    /// UCAM 18-byte Frame Header Structure
    public struct FrameData
    {
        /// <summary>
        /// A byte holds 0 to 255, so the frame number wraps from 255 back to 0, and any sequence
        /// check must treat that step as continuous.
        /// </summary>
        public byte FrameNumber;                /// Frame number
        /// <summary>
        /// The array is a reference type, so copying this struct copies only the reference and both
        /// copies share one pixel buffer. In a default FrameData this field is null until a frame
        /// is assigned.
        /// </summary>
        public Int16[,] Data;                   /// Frame data
        /// <summary>
        /// These are 32-bit unsigned counters, so they can never go negative and they wrap after
        /// 4294967295.
        /// </summary>
        public UInt32 FrameSequenceErrors;      /// The number of frame sequence errors that have occurred since the last reset
        public UInt32 FrameChecksumErrors;      /// The number of frame checksum errors that have occurred since the last reset

        public UInt32 SystemUptime;             /// System uptime = time since power on
        public UInt32 EmitterElapsedTime;       /// Emitter ON time = time since power on or laser on enabled

        public float FrameTime;                 /// Frame clock count divided by clock frequency in microseconds
        /// <summary>
        /// At 10 MHz one count is 0.1 microseconds, so a count of 1000 gives a FrameOutputTime of
        /// 100.
        /// </summary>
        public float FrameOutputTime;           /// Frame clock count divided by 10MHz in microseconds

        // Flags
        public Boolean WatchdogEnabled;         /// Whether watchdog is enabled true = enabled, false = disabled 
        /// <summary>
        /// The 16-bit counters here wrap after 65535.
        /// </summary>
        public UInt16 RemoteCommsResetCounter;  /// Number of times the remote communications interface has been reset

        public UInt16 WatchdogCounter;          /// Number of times the system has been reset by the watchdog 
        public UInt16 DdrResetCounter;          /// Number of times the DDR controller has been reset to recover from a read capture error 
        
        
        /// Integrity check values
        /// All configurable modes allow the integrity of some or all of their content be verified as 
        /// part of the frame header information
        public UInt32 CRC32_SystemCal;          /// System calibration
        public UInt32 CRC32_DetectorCal;        /// Detector calibration
        public UInt32 CRC32_DetectorROCal;      /// Detector read-only calibration
        public UInt32 CRC32_DetectorFactoryCal; /// Detector factory calibration
        public UInt32 CRC32_FPGA_Firmware;      /// FPGA firmware
        public UInt32 CRC32_Micro_Firmware;     /// Micro firmware
        public UInt32 CRC32_ArbWaveformFile;    /// Arbitrary waveform emitter setup file
        public UInt32 CRC32_GainCal;            /// IR Gain NUC Calibration File
        public UInt32 CRC32_DarkCal;            /// IR Dark NUC Calibration File
        /// <summary>
        /// This field exists only here. JsonFrameData has CRC32_TransferMatrixCal in its place, so
        /// a field-by-field copy between the two structs must map this slot explicitly.
        /// </summary>
        public UInt32 CRC32_LabviewStorage;      /// Labview Storage Calibration File

        
        /// <summary>
        /// Each status block is tagged with a distinct single-bit value. The fields are not in bit
        /// order, since 0x10000 comes before 0x200, so a block's bit cannot be inferred from its
        /// position.
        /// </summary>
        public StAdcRawValues AdcRawValues;         /// status=0x01

        public StSystemStatus SystemStatus;         /// status=0x02
        public StFrameStatus FrameStatus;           /// status=0x04
        public StTemperatureStatus TemperatureStatus;    /// status=0x08
        public StElectricalStatus ElectricalStatus;      /// status=0x10
        public StDetectorStatus DetectorStatus;          /// status=0x20
        public StI2CStatus I2CStatus;                    /// status=0x40
        public StErrors Errors;                          /// status=0x80
        public StWarnings Warnings;                      /// status=0x100
        public StAzDiagnostics AzDiagnostics;            /// status=0x10000
        public StChopper ChopperStatus;                  /// status=0x200
        public StMicroControlReg MicroControlReg;        /// status=0x400
    };

    /// <summary>
    /// This struct mirrors FrameData but holds each status block as a string. The pixel array is
    /// still shared by reference when the struct is copied.
    /// </summary>
    public struct JsonFrameData
    {
        public byte FrameNumber;                 /// Frame number
        public Int16[,] Data;                /// Frame data
        public UInt32 FrameSequenceErrors;      /// The number of frame sequence errors that have occurred since the last reset
        public UInt32 FrameChecksumErrors;      /// The number of frame checksum errors that have occurred since the last reset

        public UInt32 SystemUptime;             /// System uptime = time since power on
        public UInt32 EmitterElapsedTime;       /// Emitter ON time = time since power on or laser on enabled

        public float FrameTime;                 /// Frame clock count divided by clock frequency in microseconds
        public float FrameOutputTime;           /// Frame clock count divided by 10MHz in microseconds

        // Flags
        public Boolean WatchdogEnabled;         /// Whether watchdog is enabled true = enabled, false = disabled 
        public UInt16 RemoteCommsResetCounter;  /// Number of times the remote communications interface has been reset

        public UInt16 WatchdogCounter;          /// Number of times the system has been reset by the watchdog 
        public UInt16 DdrResetCounter;          /// Number of times the DDR controller has been reset to recover from a read capture error 


        /// Integrity check values
        /// All configurable modes allow the integrity of some or all of their content be verified as 
        /// part of the frame header information
        public UInt32 CRC32_SystemCal;          /// System calibration
        public UInt32 CRC32_DetectorCal;        /// Detector calibration
        public UInt32 CRC32_DetectorROCal;      /// Detector read-only calibration
        public UInt32 CRC32_DetectorFactoryCal; /// Detector factory calibration
        public UInt32 CRC32_FPGA_Firmware;      /// FPGA firmware
        public UInt32 CRC32_Micro_Firmware;     /// Micro firmware
        public UInt32 CRC32_ArbWaveformFile;    /// Arbitrary waveform emitter setup file
        public UInt32 CRC32_GainCal;            /// IR Gain NUC Calibration File
        public UInt32 CRC32_DarkCal;            /// IR Dark NUC Calibration File
        /// <summary>
        /// This field has no counterpart in FrameData, so converting from FrameData leaves it at 0
        /// unless it is set separately.
        /// </summary>
        public UInt32 CRC32_TransferMatrixCal;  /// Transfer Matrix Calibration File


        /// <summary>
        /// The string fields default to null, not empty, in an unset struct.
        /// </summary>
        public string AdcRawValues;         /// status=0x01

        public string SystemStatus;         /// status=0x02
        public string FrameStatus;           /// status=0x04
        public string TemperatureStatus;    /// status=0x08
        public string ElectricalStatus;      /// status=0x10
        public string DetectorStatus;          /// status=0x20
        public string I2CStatus;                    /// status=0x40
        public string Errors;                          /// status=0x80
        public string Warnings;                          /// status=0x100
        public string AzDiagnostics;            /// status=0x10000
        public string ChopperStatus;                  /// status=0x200
        public string MicroControlReg;        /// status=0x400
    };

    /// <summary>
    /// The power settings are 16-bit milliwatt values, so each is limited to 0 to 65535 mW and
    /// cannot hold a negative value.
    /// </summary>
    public struct StModSetting
    {
        public UInt16 SetOnPowerMw;
        public UInt16 SetOffPowerMw;
    };

    /// <summary>
    /// A default instance reads 0 for every temperature, so 0 cannot tell an unread sensor apart
    /// from a true zero reading.
    /// </summary>
    public struct StTemperatureStatus
    {
        public float MainBoard;
        public float PSUBoard;
        public float DetectorBoard;
        public float TECSetPoint;
        public float TECAdjustedSetPoint;
        public float TECActual;
        public float Detector;
        public float ExternalTemperature1; // CoolSense 1
        public float ExternalTemperature2; // CoolSense 2
        public float ExternalTemperature3; // CoolSense 3
        public float ExternalTemperature4; // CoolSense 4
        /// <summary>
        /// // Relative humidity common to all 4 Thermistors
        /// </summary>
        public float ExternalHumidity;
        /// <summary>
        /// // Relative humidity probe 1 temperature (Assumed to be same as linked thermistor) 
        /// </summary>
        public float ExternalRHTemperature;
        /// <summary>
        /// // External relative humidity
        /// </summary>
        public float ExternalHumidity2;
        /// <summary>
        /// // External RH Temperature
        /// </summary>
        public float ExternalRHTemperature2;
        /// <summary>
        /// // Sagnac driver temperature sense
        /// </summary>
        public float SagnacDriverTemperature;
        /// <summary>
        /// // Sagnac TEC Setpoint
        /// </summary>
        public float SagnacTECSetPoint;
        /// <summary>
        /// // Sagnac TEC temperature measured externally via Thermistor
        /// </summary>
        public float SagnacTECActual;
        /// <summary>
        /// // Dip probe temperature
        /// </summary>
        public float DipProbeTemp;
        /// <summary>
        /// // External thermistor temperature from probe 1 connection pins 2 and 3 on Ucam connector
        /// </summary>
        public float ExtProbeTemp1;
        /// <summary>
        /// // External thermistor temperature from probe 2 connection pins 5 and 6 on Ucam connector
        /// </summary>
        public float ExtProbeTemp2;
    }

    /// <summary>
    /// The voltage, current, power and resistance readings here are floats, while the DAC setpoints
    /// are raw 16-bit codes. The DAC_Mon entries are floats, so they hold a converted value rather
    /// than a raw code.
    /// </summary>
    public struct StElectricalStatus
    {
        public float V_Minus5;                      //	/// -5V Rail
        public float V_Minus6;                      //	/// -6V Rail
        public float V_In;                          //	/// Vin
        public float V_5V;                          //	/// +5V Rail
        public float V_3V3;                         //	/// 3V3 rail
        public float V_2V5;                         //	/// 2V5 rail
        public float V_1V5;                         //	/// 1V5 rail
        public float V_1V1;                         //	/// 1V1 rail
        public float V_DetectorMinusV;              //	/// Vdetector negative supply
        public float V_DetectorVa;                  //	/// Detector supply voltage
        public float V_DetectorVb;                  //	/// Detector ROIC analog supply voltage
        public float V_DetectorVc;                  //	/// ROIC digital supply voltage
        public float V_TEC;                         //	/// TEC Voltage
        public float V_EmitterOn;                   //	/// Emitter On Voltage
        public float V_EmitterOff;                  //	/// Emitter Off Voltage
        public float V_Sagnac_TEC;                  //	/// Sagnac TEC TEC Voltage
        public float V_SagnacSupply;                //	/// Sagnac supply voltage
        public float I_In;                          //	/// Input Current
        public float I_TEC;                         //	/// TEC Current
        public float I_EmitterOn;                   //	/// Emitter Current
        public float I_EmitterOff;                  //	/// Emitter Off Current

        public float I_Detector;                    //	/// Detector Supply Current
        public float I_Sagnac_TEC;                  //	/// Sagnac Sagnac TEC Current
        public float I_Usb2Fibre;                   //	/// USB to Fibre Supply Current
        public float I_ChopperIDrive;               //	/// Chopper Blade Motor Current
        
        public float P_EmitterOn;                   //	/// Emitter On Power	
        public float P_EmitterOff;                  //	/// Emitter Off Power

		public float R_EmitterOn;                   //	/// Emitter On Resistance
        public float R_EmitterOff;                  //	/// Emitter off resistance

        /// <summary>
        /// The raw DAC codes are unsigned 16-bit values, range 0 to 65535.
        /// </summary>
        public UInt16 Det_TempSet_DAC;              //  /// Detector temperature set DAC value
        public UInt16 Sag_TempSet_DAC;              //	/// Sagnac Temperature set DAC value
        public UInt16 Sag_VLim_DAC;                 //	/// Sagnac Temperature set limit voltage DAC value
        public UInt16 Sag_HLim_DAC;                 //	/// Sagnac Temperature set limit heating current DAC value
        public UInt16 Sag_CLim_DAC;                 //	/// Sagnac Temperature set limit cooling current DAC value

        public UInt16 EmitterOn_DAC;                //	/// Emitter On set input Current DAC value 	
        public UInt16 EmitterOff_DAC;               //	/// Emitter Off set input Current DAC value

        public UInt16 Detector_DACA;                //	/// Detector power setting DAC value channel A
        public UInt16 Detector_DACB;                //	/// Detector power setting DAC value channel B
        public UInt16 Detector_DACC;                //	/// Detector power setting DAC value channel C
        public UInt16 Detector_DACD;                //	/// Detector power setting DAC value channel D
        
        public float DAC_MonModHighSet;            //	/// Detector Power High Set DAC value
        public float DAC_MonModLowSet;             //	/// Detector Power Low Set DAC value 
        
        public float DAC_MonTempSet;               //	/// Monitor Temperature Set DAC value 
        public float DAC_MonTempSetCoarse;         //	/// Monitor Temperature Coarse Set DAC value 
		
        public float DAC_MonSagnacTempSet;         //	/// Sagnac Temperature Set DAC value
        public float DAC_MonSagnacILimH;           //	/// Sagnac Temperature Limit Heating Current DAC value
        public float DAC_MonSagnacILimC;           //	/// Sagnac Temperature Limit Cooling Current DAC value
        public float DAC_MonSagnacVLim;            //	/// Sagnac Temperature Limit Voltage DAC value

        /// <summary>
        /// This counter is 16-bit, so it wraps to 0 after 65535 faults.
        /// </summary>
        public UInt16 VInFaultCount;                // /// Counter of number of times Vin under-range condition has occurred, since last reset
    }

    /// <summary>
    /// A default instance has every value at 0, including the setpoint.
    /// </summary>
    public struct TempControl
    {
        public float SetTemperature;                //	/// Temperature setpoint
        public float Temperature;                   //	/// Current temperature measured
        public float TecCurrent;                    //	/// TEC Current
        public float TecVoltage;                    //	/// TEC Voltage
        /// <summary>
        /// Held as a byte rather than a bool, so test it against zero instead of comparing it with
        /// 1.
        /// </summary>
        public byte Status;                         //	/// TEC is coarse mode true = Coarse, false = fine
    }
    /// <summary>
    /// The serial number is a 32-bit unsigned value, and a default instance reads 0.
    /// </summary>
    public struct NonVolData
    {
        public UInt32 SerialNumber;
    }

}
