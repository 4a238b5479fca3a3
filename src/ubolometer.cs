/*
 * Drives a microbolometer card over two FTDI USB ports: a control object for register reads and
 * writes, commands and file transfers, and a data object whose background worker reports frames
 * and calibration arrays. A caller gets an instance, calls Initialise to find both ports and start
 * the data worker, then ReadProperties to fill the cached CardProperties from card registers. Most
 * setters only check a value and change the cached DetectorConfig; UpdateDetectorSettings then
 * writes that config to the card, stopping and restarting the worker and detector when the mode or
 * area changed. DataProgress stores the latest frame of each kind and raises events, and the
 * Read*Frame methods return those stored frames. The other members wrap file transfers, EEPROM
 * programming, the watchdog and direct calls into the control object.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Net.NetworkInformation;
using FTD2XX_NET;
using static FTD2XX_NET.FTDI;

namespace uBolometerDLL
{
    /// <summary>
    /// One connection to one card. The control and data objects are created in Initialise and kept
    /// for later Initialise calls, so most public members need Initialise to have run first; before
    /// that, dereferencing the null control object throws a NullReferenceException.
    /// </summary>
    public class UBolometer : IDisposable
    {
        /// <summary>
        /// Selects which run bits StartDetector sets in ControlL: Continuous ORs in
        /// FpgaCtrlRunContinuous and Single ORs in FpgaCtrlRunSingleShot.
        /// </summary>
        private enum EnStartModes
        {
            Single,
            Continuous
        };

        // microRead command gets issued every 2 seconds if there is no other activity taking place
        private const uint PeriodicMicroRead = 2000;

        // USB vendor and product ids
        private const ushort VID = 0x415A;
        private const ushort PID = 0x1001;
        private const ushort DATAPID = 0x1002;
        /// <summary>
        /// Second vendor and product pair. DeviceList and Commission accept devices with either
        /// pair, FtdiUsbReload reloads the driver for all four ids, and Commission's udata picks
        /// which pair goes into a port's EEPROM. The D2XX device ID puts the vendor in its top 16
        /// bits, so 0x415A1001 is VID with PID and 0x040370A0 is KEITVID with KEITPID.
        /// </summary>
        private const ushort KEITVID = 0x0403;
        private const ushort KEITPID = 0x70A0;
        private const ushort KEITDATAPID = 0x70A1;

        /// <summary>
        /// Used only by the lazy creation in Instance; no other member takes this lock.
        /// </summary>
        private static readonly object ObjLock = new object();

        /// <summary>
        /// Used once, to derive AveragingLength from the freshly read DetectorConfig in
        /// ReadPropertiesWithoutGainOffset.
        /// </summary>
        private readonly ClsUtils _utils;
        /// <summary>
        /// Rebuilt by every Initialise around the current control object. It is null before that:
        /// WatchdogPing then does nothing and WatchdogEnable returns ErrHwErr.
        /// </summary>
        private ClsWatchdog _watchdog;
        /// <summary>
        /// ReadPropertiesWithoutGainOffset fills it from registers, property setters edit it,
        /// UpdateDetectorSettings writes it back, and DataProgress stores arriving calibration and
        /// storage arrays in it.
        /// </summary>
        private CardProperties _cardProperties;    // contains all the config settings read from micro

        // Irradiance data
        private float _irPower;
        /// <summary>
        /// Every Live* getter refreshes all four of these fields from one card read and then
        /// returns one of them.
        /// </summary>
        private float _irRes;
        private float _irPowerOff;
        private float _irResOff;

        // latest frame readings
        private FrameData _latestRawFrame;
        /// <summary>
        /// Replaced by DataProgress each time the data worker reports a frame of that kind. The
        /// Read*Frame methods return them as they are, so until the first such frame arrives they
        /// hold default values.
        /// </summary>
        private FrameData _latestAveragedFrame;
        private FrameData _latestAveragedLockedFrame;

        // dll internals
        private ClsControlThread _controlObject;
        /// <summary>
        /// Created once by the first Initialise and handed the new device list on later calls; its
        /// DoWork runs on _dataWorker.
        /// </summary>
        private ClsDataThread _dataObject;
        /// <summary>
        /// A new worker is built by every StartDataThread. Shutdown and StopDataThread cancel it
        /// and wait until it stops.
        /// </summary>
        private BackgroundWorker _dataWorker;
        /// <summary>
        /// Area and mode last sent to the card. The first successful ReadProperties seeds them, and
        /// UpdateDetectorSettings compares the config against them to decide whether a restart is
        /// needed.
        /// </summary>
        private DetectorArea _currentArea;
        private EnOperatingModes _currentMode;
        private bool _disposed;
        /// <summary>
        /// Shared with both port objects, which receive it in their constructors.
        /// </summary>
        private readonly DebugLogger _debugLogger;

        // Events
        public delegate void NewFrameEvent(FrameData newFrame);
        public delegate void NewCalEvent(float[,] calData);
        public delegate void NewTransferMatrixEvent(byte[] calData);
        public delegate void ProgressUpdateEvent(int progress);

        /// <summary>
        /// Backing fields for the four events with custom accessors. Their add accessors skip a
        /// handler that is already in the invocation list, so subscribing the same handler twice
        /// still gives one call per report.
        /// </summary>
        private NewFrameEvent _rawFrameEvent;
        private NewCalEvent _darkFrameEvent;
        private NewCalEvent _gainFrameEvent;
        private NewTransferMatrixEvent _newLabviewStorageEvent;


        public event NewFrameEvent RawFrameEvent
        {
            add
            {
                // GetInvocationList cannot be called on a null delegate, so the null test comes
                // first. Contains compares delegates by target and method.
                if (_rawFrameEvent == null || (!_rawFrameEvent.GetInvocationList().Contains(value)))
                {
                    _rawFrameEvent += value;
                }
            }
            remove
            {
                // Removing a handler that was never added leaves the delegate as it was.
                _rawFrameEvent -= value;
            }
        }

        public event NewCalEvent GainCalEvent
        {
            add
            {
                if (_gainFrameEvent == null || (!_gainFrameEvent.GetInvocationList().Contains(value)))
                {
                    _gainFrameEvent += value;
                }
            }
            remove
            {
                _gainFrameEvent -= value;
            }
        }

        public event NewCalEvent DarkCalEvent
        {
            add
            {
                if (_darkFrameEvent == null || (!_darkFrameEvent.GetInvocationList().Contains(value)))
                {
                    _darkFrameEvent += value;
                }
            }
            remove
            {
                _darkFrameEvent -= value;
            }
        }

        public event NewTransferMatrixEvent LabviewStorageUpdatedEvent
        {
            add
            {
                if (_newLabviewStorageEvent == null || (!_newLabviewStorageEvent.GetInvocationList().Contains(value)))
                {
                    _newLabviewStorageEvent += value;
                }
            }
            remove
            {
                _newLabviewStorageEvent -= value;
            }
        }

        /// <summary>
        /// Plain events: unlike the four above, the same handler can be added more than once, and
        /// it is then called once for each time it was added.
        /// </summary>
        public event NewFrameEvent AveragedFrameEvent;

        public event NewFrameEvent LockedFrameEvent;

        /// <summary>
        /// Raised through ControlObject_ProgressUpdate for the control object's reports, and
        /// directly by GrabCompleteLockinCycle while it waits for the capture to finish.
        /// </summary>
        public event ProgressUpdateEvent ProgressUpdate;       // progress as percentage


        /// <summary>
        /// Static, so every instance shares it. The SerialNumber setter, the constructor and a
        /// successful Initialise all overwrite it, and ReadPropertiesWithoutGainOffset parses it
        /// into UnitSerialNumber.
        /// </summary>
        private static string _serialNumber;

        //only need a single instance of the class
        private static UBolometer _instance;
        /// <summary>
        /// Double-checked lazy creation: the unlocked test serves calls after the first, and the
        /// second test inside the lock stops two threads that both saw null from building two
        /// instances. The constructor receives whatever SerialNumber held at the first access, so
        /// it must be set before then.
        /// </summary>
        public static UBolometer Instance
        {
            get
            {
                
                if (_instance != null)   // if the instance is already initialised return it
                    return _instance;

                lock (ObjLock)  // if the instance has not been initliased then create it
                {
                    if (_instance == null)
                    {
                        _instance = new UBolometer(_serialNumber);
                        
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Write-only. It only records the value; nothing is opened or checked until Initialise.
        /// </summary>
        public static string SerialNumber
        {
            set
            {
                _serialNumber = value;
            }
        }

        private readonly Stopwatch _lastRawFrameTime = new Stopwatch();  // stopwatch used to check whether to iniate standard microReads and triggerWatchdog, the casing is deliberate fir easy of distinguishing stopwatches
        private readonly Stopwatch _lastAveragedFrameTime = new Stopwatch();  // stopwatch used to check whether to iniate standard microReads and triggerWatchdog
        private readonly Stopwatch _lastAveragedLockedFrameTime = new Stopwatch();  // stopwatch used to check whether to iniate standard microReads and triggerWatchdog

        private bool _firstRead = true;  // communications force a read of the card properties on first connection - this is not needed again if the communications link stays open

        /// <summary>
        /// Only prepares local state. The stopwatches started here are read by the Read*Frame
        /// methods, and no port is opened until Initialise.
        /// </summary>
        public UBolometer(string serialNumber)
        {
            _debugLogger = new DebugLogger();
            Console.WriteLine("ubol con start");
            _serialNumber = serialNumber;

            _lastRawFrameTime.Start();
            _lastAveragedFrameTime.Start();
            _lastAveragedLockedFrameTime.Start();

            _utils = new ClsUtils();
            // Constructing an FTDI object checks that the FTD2XX_NET wrapper can be created; the
            // object is then discarded.
            try
            {
                // test the ftd2xx library
                new FTDI();
            }
            catch(UbolException)
            {
                throw new UbolException("FTD2XX_NET.dll error ");
            }

            Console.WriteLine("ubol con end");
        }

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~UBolometer()
        {
            // deconstructor - ensure that we request everything to shut down should we forget to call Shutdown
            Console.WriteLine("ubol decon start");
            Dispose(true);
            Console.WriteLine("ubol decon end");
        }

        #region IDisposable
        public void Dispose()
        {
            // A caller's Dispose also shuts the card down. The finalizer does not: at process exit
            // it would wait for a data thread that no longer runs.
            Shutdown(out string _);
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls return at once. The worker is disposed only on
        /// the disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if(disposing)
            {
                _dataWorker?.Dispose();
            }

            _disposed = true;
        }
        #endregion // IDisposable

        /// <summary>
        /// Puts the file version's major part in the high byte and the minor part in the low byte,
        /// so version 2.5 gives 0x0205, which is 517. Build and revision parts are dropped.
        /// </summary>
        public ushort GetDllVersion()
        {
            FileVersionInfo assemblyInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            return (ushort) ((assemblyInfo.FileMajorPart << 8) | assemblyInfo.FileMinorPart);
        }

        /// <summary>
        /// Needs _dataObject from Initialise. A new BackgroundWorker is built on each call, because
        /// StopDataThread and Shutdown dispose the previous one. Every report goes to DataProgress,
        /// with ProgressPercentage carrying the operating mode and UserState carrying the payload.
        /// </summary>
        private void StartDataThread()
        {
            _dataWorker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };

            _dataWorker.DoWork += _dataObject.DoWork;
            _dataWorker.ProgressChanged += DataProgress;
            // The data object keeps a copy of the config, so later edits to
            // _cardProperties.DetectorConfig reach it only through another SetDetectorConfig.
            _dataObject.SetDetectorConfig(ref _cardProperties.DetectorConfig);
            // RunWorkerAsync returns at once, and DoWork then runs on a thread-pool thread until
            // it sees cancellation.
            _dataWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Blocks the caller until the worker's DoWork has returned, polling IsBusy every 2 ms, so
        /// the data object is idle before callers change the card's registers or start a new
        /// worker.
        /// </summary>
        private void StopDataThread()
        {
            // CancelAsync only sets CancellationPending; IsBusy clears only once DoWork notices
            // this and returns.
            _dataWorker.CancelAsync();
            while (_dataWorker.IsBusy)
            {
                Thread.Sleep(2);    // wait for data thread to die before proceeding - prevent exceptions
            }
            _dataWorker.Dispose();
        }

        /// <summary>
        /// Read-modify-write of ControlL. Only the bits in FpgaCtrlRunContinuous are cleared, so
        /// other control bits, such as the chopper enable that ReadPropertiesWithoutGainOffset
        /// reads from the same register, keep their values.
        /// </summary>
        private void StopDetector()
        {
            ushort rxBuffer;

            _controlObject.ReadFromCard((int)EnFpgaRegs.ControlL, out rxBuffer);
            rxBuffer = (ushort)(rxBuffer & ~Constants.FpgaCtrlRunContinuous);
            _controlObject.WriteToCard((int)EnFpgaRegs.ControlL, rxBuffer);    // stop detector
        }

        /// <summary>
        /// The mode register is written before the run bits are set, so the detector starts in the
        /// new mode. The run bits are ORed in and none are cleared here; StopDetector is what
        /// clears them.
        /// </summary>
        private void StartDetector(EnOperatingModes mode, EnStartModes autoSingle)
        {

            _controlObject.WriteToCard((int)EnFpgaRegs.OperatingMode, (byte)mode);

            ushort rxBuffer;

            _controlObject.ReadFromCard((int)EnFpgaRegs.ControlL, out rxBuffer);

            if (autoSingle == EnStartModes.Continuous)
            {
                // Bits 5 and 6: continuous start.
                rxBuffer |= Constants.FpgaCtrlRunContinuous;

            } else
            {
                // Bit 5 only: single-shot start.
                rxBuffer |= Constants.FpgaCtrlRunSingleShot;
            }

            _controlObject.WriteToCard((int)EnFpgaRegs.ControlL, rxBuffer);    // start detector in specified operating mode

            _controlObject.ReadFromCard((int)EnFpgaRegs.ControlL, out rxBuffer);

        }

        /// <summary>
        /// True when every bit of either run mask is set in ControlL; a mask with only some of its
        /// bits set counts as not running.
        /// </summary>
        private bool IsDetectorRunning()
        {
            ushort rxBuffer;

            _controlObject.ReadFromCard((int)EnFpgaRegs.ControlL, out rxBuffer);

            return (rxBuffer & Constants.FpgaCtrlRunContinuous) == Constants.FpgaCtrlRunContinuous || (rxBuffer & Constants.FpgaCtrlRunSingleShot) == Constants.FpgaCtrlRunSingleShot;
        }

        /// <summary>
        /// Forwards the control object's progress reports to ProgressUpdate subscribers.
        /// </summary>
        private void ControlObject_ProgressUpdate(int progress)
        {
            ProgressUpdate?.Invoke(progress);
        }



        // public commands
        public string[] DeviceList(out FT_DEVICE_INFO_NODE[] ftdiDevices)
        {
            // Returns the serial numbers of 232R devices whose ID matches either control-port
            // pair, in enumeration order. It returns null when counting fails, when no device is
            // attached or when none match. ftdiDevices receives the full device list for
            // Initialise to pass to both port objects, and it is an empty array on the early
            // returns.
            string[] ttyboxSerNumList = null;
            ftdiDevices = new FT_DEVICE_INFO_NODE[0];
            FTDI devices = new FTDI();
            uint ftdiDeviceCount = 0;

            // Drivers are rescanned and reloaded for all four ids first, so the count and list
            // below see the devices as currently attached.
            FtdiUsbReload();
            FT_STATUS status = devices.GetNumberOfDevices(ref ftdiDeviceCount);

            if (status != FT_STATUS.FT_OK)
            {
                return null; // real error
            }

            if (ftdiDeviceCount <= 0)
            {
                return null; // no devices
            }

            ftdiDevices = new FT_DEVICE_INFO_NODE[ftdiDeviceCount];
            status = devices.GetDeviceList(ftdiDevices);

            foreach (FT_DEVICE_INFO_NODE info in ftdiDevices)
            {
                if (info.Type == FT_DEVICE.FT_DEVICE_232R)
                {
                    if ((info.ID == 0x415A1001) || (info.ID == 0x040370A0)) // if the device is a microbolometer control port note the serial number
                    {
                        // Each match grows the array by one and copies the earlier entries across,
                        // so two matching cards give a two-element array in enumeration order.
                        if (ttyboxSerNumList == null)
                        {
                            ttyboxSerNumList = new string[1];
                        }
                        else
                        {
                            string[] temp = new string[ttyboxSerNumList.Length + 1];
                            for (int i = 0; i < ttyboxSerNumList.Length; i++)
                            {
                                temp[i] = ttyboxSerNumList[i];
                            }
                            ttyboxSerNumList = temp;
                        }
                        ttyboxSerNumList[ttyboxSerNumList.Length - 1] = info.SerialNumber;
                    }
                }
            }
            return ttyboxSerNumList;
        }

        /// <summary>
        /// Same search, with the device list discarded.
        /// </summary>
        public string[] DeviceList()
        {
            return DeviceList(out FT_DEVICE_INFO_NODE[] _);
        }

        /// <summary>
        /// Always begins with Shutdown, so calling it again first stops any running worker and
        /// closes both ports. It returns only ErrNone and reports failure by exception:
        /// ErrInBootloader when the control port is found but the micro status read fails, ErrHwErr
        /// when no control port for the serial is found, and a hardware error naming the data port
        /// when only that port is missing.
        /// </summary>
        public EnErrorCodes Initialise(string serialNumber, out string errorMessage)
        {
            EnErrorCodes errorCode = EnErrorCodes.ErrNone;
            errorMessage = "Hello";
            bool inBootLoader = false;

            Shutdown(out string _);
            DeviceList(out FT_DEVICE_INFO_NODE[] ftdiDevices);

            // The port objects survive Shutdown and are reused, so later calls only refresh their
            // device lists while FindPort below searches for the serial passed in now.
            if (_controlObject == null)
            {
                _controlObject = new ClsControlThread(serialNumber, ftdiDevices, VID, PID, Constants.MainControlBaudRate, KEITVID, KEITPID, _debugLogger);
            }
            else
            {
                _controlObject.UpdateFtdiDevices(ftdiDevices);  //  update the control objects list of connected microbolometers
            }
            
            if(_dataObject == null)
            {
                _dataObject = new ClsDataThread(serialNumber, ftdiDevices, VID, DATAPID, KEITVID, KEITDATAPID, _debugLogger);
            }
            else
            {
                _dataObject.UpdateFtdiDevices(ftdiDevices);
            }

            // A new watchdog is made on each call, bound to the control object in use.
            _watchdog = new ClsWatchdog(_controlObject);

            // note at control object constructor has attempted to find the controlport

            if (_controlObject.FindPort(serialNumber))
            {
                // The shared serial number is updated only after the control port for it has been
                // found.
                _serialNumber = serialNumber;
                inBootLoader = true;  //  if we have found the serial number then assume we are in the bootloader until proved otherwise
                // Removing before adding keeps exactly one subscription however many times
                // Initialise runs; removing a handler that is not attached does nothing.
                _controlObject.ProgressUpdate -= ControlObject_ProgressUpdate;
                _controlObject.ProgressUpdate += ControlObject_ProgressUpdate;

                // did we find it
       
                if (_dataObject.FindPort(_serialNumber) == false)
                {
                    // This exception leaves Initialise at once, so the bootloader check and the
                    // worker start below never run when the data port is missing.
                    throw new UbolException(EnErrorCodes.ErrHwErr + " Data Port"); // this card cant cope with e.g. microUSB not present
                }
         
                // The clock sync and the device-type query are best effort: any failure is ignored
                // and has no effect on the bootloader decision.
                try
                {
                    _controlObject.SyncRtc();  //  sync the uBolometers RTC if we can
                }
                catch
                {
                }

                try
                {
                    _controlObject.GetDeviceType(out byte _, out byte _);
                }
                catch (Exception)
                {
                }

                // The micro status read is the bootloader test. Only a UbolException counts as
                // still in the bootloader; an exception of any other type leaves Initialise.
                try
                {
                    _controlObject.ReadMicroStatusReg(out _); 
                    inBootLoader = false;  //  if this succeeds we are out of the bootloader!
                }
                catch (UbolException)
                {
                }

                // The worker is started only when the main firmware answered; in the bootloader no
                // data port traffic is started.
                if (!inBootLoader)
                {
                    StartDataThread();   //  will throw an excaption if the hardware has not enumerated all its endpoints
                }
            }
            else
            {
                errorCode = EnErrorCodes.ErrHwErr;
            }

            if (inBootLoader)
            {
                errorMessage = "In Bootloader";
                throw new UbolException(EnErrorCodes.ErrInBootloader.ToString());
            }
            else if (errorCode != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrHwErr.ToString());
            }

            return errorCode;
        }

        /// <summary>
        /// Steps run in order: the data object is asked to stop, the worker is cancelled and waited
        /// for at 10 ms intervals and disposed, and only then are the data and control ports
        /// closed, so the worker is no longer running when its port closes. Before Initialise every
        /// step is skipped because its object is null. It always returns ErrNone.
        /// </summary>
        public EnErrorCodes Shutdown(out string errorMessage)
        {
            EnErrorCodes rc = EnErrorCodes.ErrNone;

            if (_dataObject != null)
            {
                // stop the data thread
                _dataObject.RequestStop();
                if (_dataWorker != null)
                {
                    _dataWorker.CancelAsync();
                    while (_dataWorker.IsBusy)
                    {
                        Thread.Sleep(10);    // wait for data thread to stop
                    }
                    _dataWorker.Dispose();
                }

                _dataObject.CloseDown();
            }

            _controlObject?.CloseDown();

            errorMessage = "bye bye";
            return rc;
        }

        /// <summary>
        /// Needs the data object from Initialise.
        /// </summary>
        public void ResetErrors()
        {
            _dataObject.ResetErrors();
        }

        // some test functions
        public int DebugCorrections { get; set; } = 0;

        public short DebugPixelValue { get; set; } = 0;

        /// <summary>
        /// Reports "unknown" until Initialise has created the control object; the library version
        /// below does the same.
        /// </summary>
        public string FtdiDriverVersion()
        {
            return _controlObject == null ? "unknown" : _controlObject.FtdiDriverVersion();
        }

        public string FtdiLibraryVersion()
        {
            return _controlObject == null ? "unknown" : _controlObject.FtdiLibraryVersion();
        }

        /// <summary>
        /// Fills _cardProperties from card registers without fetching the dark and gain calibration
        /// arrays, which ReadProperties adds afterwards. The out parameter is assigned first so it
        /// has a value on every path. The version fields are zeroed before any read, so if the
        /// reads stop early those fields read zero instead of keeping values from an earlier card.
        /// </summary>
        public EnErrorCodes ReadPropertiesWithoutGainOffset(out CardProperties cardProperties)
        {
            cardProperties = _cardProperties;

            _cardProperties.MicroFwVersion = 0;
            _cardProperties.FpgafwVersion = 0;
            _cardProperties.DspfwVersion = 0;
            _cardProperties.HwRev = 0;
            _cardProperties.FtdiDriverVersion = FtdiDriverVersion();
            _cardProperties.FtdiLibraryVersion = FtdiLibraryVersion();
            _cardProperties.UsingQuanozoUsbIds = _controlObject.UsingQuanozoUsbIds;
            Console.WriteLine("FtdiDriverVersion = " + FtdiDriverVersion());
            Console.WriteLine("FtdiLibraryVersion = " + FtdiLibraryVersion());
            // An exception from here on, such as a disconnected card, ends the reads and returns
            // ErrComms; the out value then holds the properties from before this call.
            try
            {
                // An empty serial, or one that ulong.Parse rejects, gives UnitSerialNumber 0; for
                // example "12345" gives 12345 and "AB12" gives 0.
                if (string.IsNullOrEmpty(_serialNumber))
                {
                    _cardProperties.UnitSerialNumber = 0;
                }
                else
                {
                    try
                    {
                        _cardProperties.UnitSerialNumber = ulong.Parse(_serialNumber);
                    }
                    catch (System.Exception)
                    {
                        _cardProperties.UnitSerialNumber = 0;
                    }
                }
                
                _controlObject.ReadDetectorSerNum(out _cardProperties.DetectorConfig.SerialNumber);
                _controlObject.ReadHwRev(out _cardProperties.HwRev);

                EnDetectorTypes detectorType = EnDetectorTypes.ULIS_UL05251_026;

                // Up to five reads are made while the type still comes back as UnknownDetector. A byte
                // that is not a defined EnDetectorTypes member leaves the previous value, which
                // starts as ULIS_UL05251_026. That fallback is not UnknownDetector, so it also ends the
                // loop.
                ushort i = 0;
                do {
                    _controlObject.ReadFromCard((int)EnFpgaRegs.Detectortype, out byte dectype);
                    try
                    {
                        // Enum.GetName returns null for a byte with no named member, and the ??
                        // throw turns that into an exception so the empty catch keeps the previous
                        // type.
                        detectorType = (EnDetectorTypes)Enum.Parse(typeof(EnDetectorTypes), Enum.GetName(typeof(EnDetectorTypes), dectype) ?? throw new InvalidOperationException());
                    }
                    catch
                    {
                        
                    }
                    _cardProperties.DetectorConfig.DetectorType = detectorType;
                    i++;
                } while ((i < 5) && (_cardProperties.DetectorConfig.DetectorType == EnDetectorTypes.UnknownDetector));

                // The 10 MHz default is replaced at once by the register's kHz value times 1000,
                // so 10000 kHz gives 10,000,000 Hz. The ushort i is reused for several of the
                // register reads below.
                _cardProperties.DetectorConfig.PixelClockRateHz = 10000000;
                _controlObject.ReadFromCard((int)EnFpgaRegs.PixelClockKhz, out i);
                _cardProperties.DetectorConfig.PixelClockRateHz = i * 1000u;

                // ExpTime holds a count of pixel clocks. Dividing the count by the clock rate
                // gives seconds, and dividing by one millionth gives microseconds: 500 clocks at
                // 10 MHz is 50 µs. The cast to uint drops any fraction.
                _controlObject.ReadFromCard((int)EnFpgaRegs.ExpTime, out i);
                double exposureTime = i * (1.0 / _cardProperties.DetectorConfig.PixelClockRateHz); // exposure time in seconds
                exposureTime /= (1.0 / 1000000.0); // exposure time in microseconds
                _cardProperties.DetectorConfig.ExposureTime = (uint)exposureTime;

                EnOperatingModes operatingMode = EnOperatingModes.RawFrame;
                _controlObject.ReadFromCard((int)EnFpgaRegs.OperatingMode, out byte opmode);
                try
                {
                    // Same null-name guard as the detector type: a mode byte with no named member
                    // keeps RawFrame.
                    operatingMode = (EnOperatingModes)Enum.Parse(typeof(EnOperatingModes), Enum.GetName(typeof(EnOperatingModes), opmode) ?? throw new InvalidOperationException());
                }
                catch
                {
                    
                }
                _cardProperties.DetectorConfig.OperatingMode = operatingMode;
                _controlObject.ReadFromCard((int)EnFpgaRegs.MaxCols, out i);
                _controlObject.ReadFromCard((int)EnFpgaRegs.MaxRows, out ushort j);
                // MaxArea gets the full sensor columns and rows reported by the card, and MinArea
                // is built from zeros. Both carry the clock rate and detector type just read, so
                // those reads must come first.
                _cardProperties.DetectorConfig.MaxArea = new MinMaxDetectorArea(i, j, _cardProperties.DetectorConfig.PixelClockRateHz, _cardProperties.DetectorConfig.DetectorType);
                _cardProperties.DetectorConfig.MinArea = new MinMaxDetectorArea(0, 0, _cardProperties.DetectorConfig.PixelClockRateHz, _cardProperties.DetectorConfig.DetectorType);
                // Default DRAM size, kept unless the card reports more than 1 MiB (1,048,576
                // bytes). The GrabTime setter divides this size by the frame size to bound the
                // averaging length.
                _cardProperties.DetectorConfig.DramStorageSize = 0x29A00000;

                _controlObject.ReadFromCard((int)EnFpgaRegs.RamSize, out uint dramsize);
                if(dramsize > (1024*1024))
                    _cardProperties.DetectorConfig.DramStorageSize = dramsize;


                // The lock-in phase comes from a micro register, not from the FPGA registers read
                // around it.
                _controlObject.ReadFromCard((int)EnMicroRegs.LockInPhaseAngle, out i);
                _cardProperties.DetectorConfig.LockInPhase = i;
                _controlObject.ReadFromCard((int)EnFpgaRegs.ActiveAreaStartCol, out i);
                _controlObject.ReadFromCard((int)EnFpgaRegs.ActiveAreaEndCol, out j);
                _controlObject.ReadFromCard((int)EnFpgaRegs.ActiveAreaStartRow, out ushort k);
                _controlObject.ReadFromCard((int)EnFpgaRegs.ActiveAreaEndRow, out ushort m);
                _controlObject.ReadFromCard((int)EnFpgaRegs.ModClkTimer, out byte regByte);
                // DetectorArea takes start column, start row, end column, end row, so the
                // arguments are i, k, j, m rather than the order of the reads. The exposure time
                // must already be converted above because it is passed in.
                _cardProperties.DetectorConfig.ActiveArea = new DetectorArea(i, k, j, m, _cardProperties.DetectorConfig.PixelClockRateHz, _cardProperties.DetectorConfig.DetectorType, _cardProperties.DetectorConfig.ExposureTime);
                _controlObject.ReadFromCard((int)EnFpgaRegs.GrabTime, out dramsize);
                _cardProperties.DetectorConfig.GrabTime = dramsize;
                _controlObject.ReadFromCard((int)EnMicroRegs.PowerMode, out regByte);
                // The power-mode byte is cast with no range check, so an undefined value is kept
                // as a plain number.
                _cardProperties.DetectorConfig.PowerMode = (EnPowerMode)regByte;

                StModSetting setting = new StModSetting();
                _controlObject.ReadFromCard((int)EnMicroRegs.IrModPower, out setting.SetOnPowerMw);
                _controlObject.ReadFromCard((int)EnMicroRegs.IrModPowerOff, out setting.SetOffPowerMw);
      
                _cardProperties.DetectorConfig.EmitterSettings = setting;
                _controlObject.ReadFromCard((int)EnMicroRegs.IrModFreq, out _cardProperties.DetectorConfig.EmitterFrequency);
                _controlObject.ReadFromCard((int)EnMicroRegs.IrModDuty, out _cardProperties.DetectorConfig.EmitterDutyCycle);
                _controlObject.ReadFromCard((int)EnFpgaRegs.IrModDutyL, out byte dutyCyclePercentage);
                _cardProperties.DetectorConfig.EmitterDutyCyclePercentage = dutyCyclePercentage;
                _controlObject.ReadFromCard((int)EnMicroRegs.FpgaModulationSource, out byte modsource);
                _cardProperties.DetectorConfig.ModulationSource = EnModSource.Off;
                // Codes 0 to 3 map to Off, Cw, Internal and External, and any other byte leaves
                // Off. UpdateDetectorSettings writes the same mapping back to the card.
                switch (modsource)
                {
                    case 0:
                        _cardProperties.DetectorConfig.ModulationSource = EnModSource.Off;
                        break;
                    case 1:
                        _cardProperties.DetectorConfig.ModulationSource = EnModSource.Cw;
                        break;
                    case 2:
                        _cardProperties.DetectorConfig.ModulationSource = EnModSource.Internal;
                        break;
                    case 3:
                        _cardProperties.DetectorConfig.ModulationSource = EnModSource.External;
                        break;
                }

                // Version reads check their return codes: a nonzero code throws ErrComms, and the
                // catch at the end turns it into a returned ErrComms with all later fields left
                // unread.
                if (_controlObject.GetVersion(out VersionInfo vi) == 0)
                {
                    _cardProperties.MicroFwVersion = vi.FwWord;
                    _cardProperties.MicroBuildNumber = vi.BuildNumber;
                }
                else
                {
                    throw new UbolException(EnErrorCodes.ErrComms.ToString());
                }

                if (_controlObject.ReadFromCard((int)EnMicroRegs.BootVersion, out ushort bootver) == 0)
                {
                    _cardProperties.BootVersion = bootver;
                }
                else
                {
                    throw new UbolException(EnErrorCodes.ErrComms.ToString());
                }

                if (_controlObject.GetFpgaVersion(out vi) == 0)
                {
                    _cardProperties.FpgafwVersion = vi.FwWord;
                    _cardProperties.FpgaBuildNumber = (ushort)vi.BuildNumber;
                }
                else
                {
                    throw new UbolException(EnErrorCodes.ErrComms.ToString());
                }

                _controlObject.ReadDetectorStatusReg(out uint detStatus);

                _cardProperties.DetectorConfig.DetectorStatus = new StDetectorStatus(detStatus);

                // Computed only after the reads above, since CalculateAveragingLength takes the
                // whole DetectorConfig.
                _cardProperties.DetectorConfig.AveragingLength = _utils.CalculateAveragingLength(_cardProperties.DetectorConfig);

                _controlObject.ReadMicroControlReg(out uint microControlReg);
      
                // One micro control register read supplies the watchdog flag and both averaging
                // flags; WatchdogEnabled is the inverse of the disable bit.
                var mcr = new StMicroControlReg(microControlReg);
                _cardProperties.WatchdogEnabled = !mcr.WatchdogDisable;
                _cardProperties.DetectorConfig.FrameAveragingDisabled = mcr.FrameAvDisable;
                _cardProperties.DetectorConfig.TemperatureFrameAverageEnabled = mcr.TempFrameAvEnable;

                // ControlL is read into the same uint variable, and only its chopper bit is used.
                _controlObject.ReadFromCard((int)EnFpgaRegs.ControlL, out microControlReg);

                _cardProperties.DetectorConfig.ChopperEnabled = (microControlReg & Constants.FpgaCtrlChopperEnabled) != 0;

                // The right-hand sides are this class's own properties, so each makes another card
                // read and falls back to the cached value if its read fails.
                _cardProperties.DetectorConfig.SagnacTempSet = SagnacTempSet;
                _cardProperties.DetectorConfig.SagnacHeatLimit = SagnacHeatLimit;
                _cardProperties.DetectorConfig.SagnacCoolLimit = SagnacCoolLimit;
                _cardProperties.DetectorConfig.SagnacVoltLimit = SagnacVoltageLimit;
                _cardProperties.DetectorConfig.SagnacEnabled = SagnacEnabled;

                _cardProperties.DetectorConfig.DetectorTempSet = DetectorTempSet;
                _cardProperties.DetectorConfig.DetectorTecEnabled = DetectorTecEnabled;

                _cardProperties.DetectorConfig.UnderRangePixelThreshold = UnderRangePixelThreshold;
                _cardProperties.DetectorConfig.OverRangePixelThreshold = OverRangePixelThreshold;


                _controlObject.ReadFromCard((int)EnMicroRegs.DetectorHwRev, out regByte);
                _cardProperties.DetectorConfig.HwRev = regByte;

                // The four-word ESN array is allocated only when it is still null and is refilled
                // in place by later calls.
                if (_cardProperties.DetectorConfig.Esn == null)
                {
                    _cardProperties.DetectorConfig.Esn = new uint[4];
                }


                _controlObject.ReadFromCard((int)EnMicroRegs.DetectorEsn0, out _cardProperties.DetectorConfig.Esn[0]);
                _controlObject.ReadFromCard((int)EnMicroRegs.DetectorEsn1, out _cardProperties.DetectorConfig.Esn[1]);
                _controlObject.ReadFromCard((int)EnMicroRegs.DetectorEsn2, out _cardProperties.DetectorConfig.Esn[2]);
                _controlObject.ReadFromCard((int)EnMicroRegs.DetectorEsn3, out _cardProperties.DetectorConfig.Esn[3]);
                _controlObject.ReadFromCard((int)EnMicroRegs.DipProbeEsn, out uint dipEsn);
                _cardProperties.DetectorConfig.DipProbeEsn = dipEsn;
                // The storage length goes to the data object and is not kept in CardProperties.
                _controlObject.ReadFromCard((int)EnMicroRegs.LabviewStorageLength, out uint labviewStorageLength);
                _dataObject.LabviewStorageLength = labviewStorageLength;
            }
            catch (Exception)
            {  
                return EnErrorCodes.ErrComms;
            }
            // On success the caller gets the refreshed properties and the data object gets the new
            // config through SetDetectorConfig.
            cardProperties = _cardProperties;
            _dataObject?.SetDetectorConfig(ref _cardProperties.DetectorConfig);
            return EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// Runs ReadPropertiesWithoutGainOffset, ignoring its return code. When the detector status
        /// marks any stored calibration item as valid, it then grabs the dark and gain arrays by
        /// running the detector once in each calibration mode and waiting for DataProgress to
        /// deliver them. Any exception, including one from the grabs, is rethrown as a
        /// UbolException with ErrComms; otherwise it returns ErrNone.
        /// </summary>
        public EnErrorCodes ReadProperties(out CardProperties cardProperties)
        {
            ReadPropertiesWithoutGainOffset(out CardProperties _);

            try{
                // The control register and the mode are saved so the detector can be put back as
                // it was after the calibration grabs.
                _controlObject.ReadFpgaControlReg(out ushort fpgaControlReg);
                _controlObject.ReadFromCard((int)EnFpgaRegs.OperatingMode, out byte opmode);

                // Clearing the arrays lets the wait loops below notice a new delivery, because
                // DataProgress fills them when the worker reports calibration data. An array whose
                // calibration is marked invalid stays null.
                _cardProperties.DetectorConfig.DarkCal = null;
                _cardProperties.DetectorConfig.GainCal = null;
                _cardProperties.DetectorConfig.LabviewStorage = null;
                StDetectorStatus ds = _cardProperties.DetectorConfig.DetectorStatus;

                // The worker is restarted when any of the three items is valid. The storage file
                // has no grab loop here; its array is filled only if the worker reports it.
                if ((!ds.DarkCalInvalid) || (!ds.GainCalInvalid) || (!ds.LabviewStorageInvalid))
                {
                    StopDetector();
                    StopDataThread();
                    Thread.Sleep(50);
                    StartDataThread();                             

                    // Each calibration gets up to two attempts, and each attempt polls every 50 ms
                    // for up to 20 polls, about 1 s. On success grabTries is set to 6, so
                    // ++grabTries < 2 is false and both loops end at once. If both attempts fail
                    // the array stays null and no error is raised.
                    int grabTries = 0;
                    if (!ds.DarkCalInvalid)
                    {
                        _controlObject.WriteToCard((int)EnFpgaRegs.OperatingMode, 0xff);    // operating mode = none

                        do
                        {
                            StopDetector();
                            Thread.Sleep(50); // give it time to kill itself!
                            _controlObject.WriteToCard((int)EnFpgaRegs.OperatingMode, 0xff);    // operating mode = none
                            StartDetector(EnOperatingModes.DarkCalData, EnStartModes.Single);

                            for (int i = 0; i < 20; i++)
                            {
                                Thread.Sleep(50);  //  give it lots of opportunity to grab some new data
                                if (_cardProperties.DetectorConfig.DarkCal != null)
                                {
                                    grabTries = 6;  // break out of outer and inner loop
                                    break;
                                }
                            }

                        } while (++grabTries < 2);   // try and grab it twice
                        StopDetector();
                    }

                    if (!ds.GainCalInvalid)
                    {
                        _controlObject.WriteToCard((int)EnFpgaRegs.OperatingMode, 0xff);    // operating mode = none
                        grabTries = 0;

                        // Same two-attempt scheme as the dark grab, except that the gain array is
                        // cleared again at the start of every attempt.
                        do
                        {
                            _cardProperties.DetectorConfig.GainCal = null;  //  dont need to stop the detector here as this will be dont in the do loop
                            StopDetector();
                        
                            _controlObject.WriteToCard((int)EnFpgaRegs.OperatingMode, 0xff);    // operating mode = none

                            StartDetector(EnOperatingModes.GainCalData, EnStartModes.Single);

                            for (int i = 0; i < 20; i++)
                            {
                                Thread.Sleep(50);  //  give it lots of opportunity to grab some new data
                                if (_cardProperties.DetectorConfig.GainCal != null)
                                {
                                    grabTries = 6;   // break out of inner and outer loop
                                    break;
                                }
                            }
                        } while (++grabTries < 2);   // try and grab it twice
                        StopDetector();                 
                    }

                    
                    // The saved mode is restored first, then the saved ControlL, which puts the
                    // run bits back as they were before the grabs.
                    _controlObject.WriteToCard((int)EnFpgaRegs.OperatingMode, opmode);

                    _controlObject.WriteToCard((int)EnFpgaRegs.ControlL, fpgaControlReg);                // restart the detector

                }

                _controlObject.ReadDetectorSerNum(out var _);

                cardProperties = _cardProperties;
                _dataObject?.SetDetectorConfig(ref _cardProperties.DetectorConfig);

                // Only the first successful call seeds the tracked area and mode. Later calls
                // leave them alone, so changes not yet sent to the card remain visible to
                // UpdateDetectorSettings.
                if (_firstRead)
                {
                    _currentArea = _cardProperties.DetectorConfig.ActiveArea;
                    _currentMode = _cardProperties.DetectorConfig.OperatingMode;
                }

                _firstRead = false;
            }
            catch(Exception)
            {
                throw new UbolException(EnErrorCodes.ErrComms.ToString());
            }
            return EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// Changes only the cached config. The card sees it on the next UpdateDetectorSettings, and
        /// the Read*Frame methods check this cached value.
        /// </summary>
        public EnOperatingModes OperatingMode
        {
            get => _cardProperties.DetectorConfig.OperatingMode;
            set => _cardProperties.DetectorConfig.OperatingMode = value;
        }
        /// <summary>
        /// All three sensors are read even if an earlier read fails, and their status codes are
        /// added up. Any nonzero total throws ErrComms, so codes 0, 0 and 1 throw.
        /// </summary>
        public EnErrorCodes ReadBoardTemp(out float temperature1, out float temperature2, out float temperature3)
        {
            if ((_controlObject.ReadBoardTemp(0, out temperature1) + 
                _controlObject.ReadBoardTemp(1, out temperature2) +
                _controlObject.ReadBoardTemp(2, out temperature3)) == 0 )
            {
                return EnErrorCodes.ErrNone;
            } else
            {
                throw new UbolException(EnErrorCodes.ErrComms.ToString());
            }
    
        }
        /// <summary>
        /// Returns ErrNone when the upgrade reports 0 and throws ErrComms otherwise. The detector
        /// and the data worker are not touched.
        /// </summary>
        public EnErrorCodes DownloadMicroFirmware(string fileName)
        {
            if (_controlObject.UpgradeMicroFirmware(fileName) == 0)
            {
                return EnErrorCodes.ErrNone;
            }
            throw new UbolException(EnErrorCodes.ErrComms.ToString());
        }

        /// <summary>
        /// The three reset methods differ only in the two flags passed to ResetMicro: false and
        /// false for this warm reset, false and true to enter the bootloader, true and false for a
        /// hard reset. Each ignores ResetMicro's result and returns ErrNone, and none stops the
        /// data worker.
        /// </summary>
        public EnErrorCodes WarmResetMicro()
        {
            _controlObject.ResetMicro(false, false);
            return EnErrorCodes.ErrNone;
        }
    
        public EnErrorCodes ResetMicroToBootloader()
        {
            _controlObject.ResetMicro(false, true);
            return EnErrorCodes.ErrNone;
        }
    
        public EnErrorCodes HardResetMicro()
        {
            _controlObject.ResetMicro(true, false);
            return EnErrorCodes.ErrNone;
        }
    
        public EnErrorCodes ForceCalReload()
        {
            return _controlObject.ForceCalReload();
        }

        public EnErrorCodes ResetMavisRemoteCommsLink()
        {
            return _controlObject.ResetMavisRemoteCommsLink();
        }
    
        /// <summary>
        /// Status is Running or Idle from the temperature-good bit, with Disabled ORed in when the
        /// TEC disable bit is set. Current, voltage and temperature are raw register values with no
        /// scaling. Every read's status code is added up, so tc is filled even when ErrComms is
        /// returned.
        /// </summary>
        public EnErrorCodes GetTecStatus(out TempControl tc)
        {
            int sc = 0;
            TempControl myTc = new TempControl();

            sc += _controlObject.ReadMicroStatusReg(out uint microStatusReg);
            myTc.Status = ((microStatusReg & Constants.MicroStatTempGood)>0) ? (byte)EnTecStatus.Running : (byte)EnTecStatus.Idle;

            sc += _controlObject.ReadMicroControlReg(out uint microControlReg);
            myTc.Status |= ((microControlReg & Constants.StMicroControlBits.MicroCtrlTecDisable)>0) ? (byte)EnTecStatus.Disabled : (byte)0;

            sc += _controlObject.ReadFromCard((int)EnMicroRegs.AdcTecI, out ushort res);
            myTc.TecCurrent = res;

            sc += _controlObject.ReadFromCard((int)EnMicroRegs.AdcTecV, out res);
            myTc.TecVoltage = res;

            sc += _controlObject.ReadFromCard((int)EnMicroRegs.AdcThermSense, out res);
            myTc.Temperature = res;

            tc = myTc;
            return sc != 0 ? EnErrorCodes.ErrComms : EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// Same scheme as GetTecStatus for the second TEC, using its disable bit and its own
        /// current, voltage and temperature registers.
        /// </summary>
        public EnErrorCodes GetSagnacTecStatus(out TempControl tc)
        {
  
            int sc = 0;
            TempControl myTc = new TempControl();

            sc += _controlObject.ReadMicroStatusReg(out uint microStatusReg);
            myTc.Status = ((microStatusReg & 4)>0) ? (byte)EnTecStatus.Running : (byte)EnTecStatus.Idle;

            sc += _controlObject.ReadMicroControlReg(out uint microControlReg);
            myTc.Status |= ((microControlReg & Constants.StMicroControlBits.MicroCtrlSagnacDisable)>0) ? (byte)EnTecStatus.Disabled : (byte)0;

            sc += _controlObject.ReadFromCard((int)EnMicroRegs.SagnacExtITec, out ushort res);
            myTc.TecCurrent = res;

            sc += _controlObject.ReadFromCard((int)EnMicroRegs.SagnacExtVTec, out res);
            myTc.TecVoltage = res;

            sc += _controlObject.ReadFromCard((int)EnMicroRegs.SagnacThermsensemon, out res);
            myTc.Temperature = res;

            sc += _controlObject.ReadFromCard((int)EnMicroRegs.SagnacThermsensemon, out res);
            myTc.Temperature = res;

            tc = myTc;
            return sc != 0 ? EnErrorCodes.ErrComms : EnErrorCodes.ErrNone;
        }

    
        /// <summary>
        /// Returns the stored frame and does not read the card for it. It throws
        /// ErrWrongOperatingMode when the cached mode is not RawFrame. After the stopwatch passes
        /// PeriodicMicroRead milliseconds, a board temperature read is also made and its result
        /// dropped.
        /// </summary>
        public EnErrorCodes ReadRawFrame(out FrameData newFrame)
        {
            if(_cardProperties.DetectorConfig.OperatingMode != EnOperatingModes.RawFrame)
            {
                throw new UbolException(EnErrorCodes.ErrWrongOperatingMode.ToString());
            }

            if(_lastRawFrameTime.ElapsedMilliseconds > PeriodicMicroRead)
            {
                 _controlObject.ReadBoardTemp(0, out float _);
            }
            
            newFrame = _latestRawFrame;

            return EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// Any exception from ReadRawFrame passes straight through, so the JSON form is built only
        /// when the mode matches.
        /// </summary>
        public EnErrorCodes ReadRawJsonFrame(out JsonFrameData newFrame)
        {
            ReadRawFrame(out FrameData f);  // will throw an exception if the operating mode is wrong or function call fails
            newFrame = JsonFormatFrame(f);
            return EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// Same scheme as ReadRawFrame, for AveragedRawFrames and the averaged frame's stopwatch.
        /// </summary>
        public EnErrorCodes ReadAveragedFrame(out FrameData newFrame)
        {
            if (_cardProperties.DetectorConfig.OperatingMode != EnOperatingModes.AveragedRawFrames)
            {
                throw new UbolException(EnErrorCodes.ErrWrongOperatingMode.ToString());
            }

            if (_lastAveragedFrameTime.ElapsedMilliseconds > PeriodicMicroRead)
            {
                _controlObject.ReadBoardTemp(0, out float _);
            }
            
            newFrame = _latestAveragedFrame;

            return EnErrorCodes.ErrNone;

        }

        public EnErrorCodes ReadAveragedJsonFrame(out JsonFrameData newFrame)
        {
            ReadAveragedFrame(out FrameData f);
            newFrame = JsonFormatFrame(f);

            return EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// Same scheme as ReadRawFrame, for AvgLockedInFrames and the locked frame's stopwatch.
        /// </summary>
        public EnErrorCodes ReadAveragedLockedFrame(out FrameData newFrame)
        {
            if (_cardProperties.DetectorConfig.OperatingMode != EnOperatingModes.AvgLockedInFrames)
            {
                throw new UbolException(EnErrorCodes.ErrWrongOperatingMode.ToString());
            }

            if (_lastAveragedLockedFrameTime.ElapsedMilliseconds > PeriodicMicroRead)
            {
                _controlObject.ReadBoardTemp(0, out float _);
            }
            
            newFrame = _latestAveragedLockedFrame;            

            return EnErrorCodes.ErrNone;
        }

        public EnErrorCodes ReadAveragedLockedJsonFrame(out JsonFrameData newFrame)
        {
            ReadAveragedLockedFrame(out FrameData f);

            newFrame = JsonFormatFrame(f);

            return EnErrorCodes.ErrNone;
        }
        /// <summary>
        /// The setter keeps GrabTime and the derived AveragingLength, GrabTime times twice the duty
        /// cycle, only in the cache. UpdateDetectorSettings sends GrabTime to the card. A later
        /// change of area or duty cycle does not check these again.
        /// </summary>
        public uint GrabTime
        {
            get => _cardProperties.DetectorConfig.GrabTime;
            set
            {
                if (value == 0)
                {
                    throw new UbolException(EnErrorCodes.ErrZeroGrabtime.ToString());
                }

                // dram becomes the number of active-area frames that fit, at 2 bytes per pixel and
                // with integer division: 67,108,864 bytes over 640 × 480 × 2 = 614,400 gives 109.
                uint dram = _cardProperties.DetectorConfig.DramStorageSize;
                dram /= (uint)(_cardProperties.DetectorConfig.ActiveArea.Rows * _cardProperties.DetectorConfig.ActiveArea.Cols * 2);

                // With duty cycle 5 the factor is 10, so GrabTime 10 gives an averaging length of
                // 100, which fits within 109 frames; GrabTime 11 gives 110 and is refused.
                uint emitterDutyCycle = _cardProperties.DetectorConfig.EmitterDutyCycle * 2u;

                uint averagingLength = value * emitterDutyCycle;

                // The averaging length is stored as ushort, so a product above 65535 is refused
                // as well.
                if(averagingLength > dram || averagingLength > ushort.MaxValue)
                {
                    throw new UbolException(EnErrorCodes.ErrGrabTimeExceedsStorage.ToString());
                }
                _cardProperties.DetectorConfig.GrabTime = value;
                _cardProperties.DetectorConfig.AveragingLength = (ushort)averagingLength;
            }
        }

        /// <summary>
        /// Checks in a fixed order, each failure throwing its own code, and replaces the cached
        /// ActiveArea only when every check passes. Nothing reaches the card until
        /// UpdateDetectorSettings. The bounds come from MaxArea, so ReadProperties must have filled
        /// it first.
        /// </summary>
        public EnErrorCodes SetActiveArea(ushort startCol, ushort startRow, ushort endCol, ushort endRow)
        {
           // A start past the last column or past the end column is reported as a start-column
           // error before the end column itself is checked.
           if(startCol > (_cardProperties.DetectorConfig.MaxArea.Cols - 1) || (startCol > endCol))
            {
                throw new UbolException(EnErrorCodes.ErrAreaParamStartcol.ToString());
            }

            if (startRow > (_cardProperties.DetectorConfig.MaxArea.Rows - 1) || (startRow > endRow))
            {
                throw new UbolException(EnErrorCodes.ErrAreaParamStartrow.ToString());
            }

            if (endCol > (_cardProperties.DetectorConfig.MaxArea.Cols - 1))
            {
                throw new UbolException(EnErrorCodes.ErrAreaParamEndcol.ToString());
            }

            if (endRow > (_cardProperties.DetectorConfig.MaxArea.Rows - 1))
            {
                throw new UbolException(EnErrorCodes.ErrAreaParamEndrow.ToString());
            }

            var myMinArea = new MinMaxDetectorArea(0, 0, 0, _cardProperties.DetectorConfig.DetectorType);

            // The column count endCol − startCol + 1 must be even, so the difference must be odd:
            // columns 0 to 639 (640 columns) pass, and 0 to 638 (639 columns) throw.
            if( ((endCol - startCol) % 2) == 0 )
            {
                throw new UbolException(EnErrorCodes.ErrNumberOfColumnsMustBeEven.ToString());
            }

            // Only these three detector types get the minimum-size check against myMinArea's
            // columns and rows. Every other type accepts any area that passed the checks above.
            switch (_cardProperties.DetectorConfig.DetectorType)
            {
                case EnDetectorTypes.DALI_DLD640:
                case EnDetectorTypes.ULIS_UL04272_032:
                case EnDetectorTypes.ULIS_UL05251_026:
                    if (((endCol - startCol + 1) < myMinArea.Cols) || ((endRow - startRow + 1) < myMinArea.Rows))
                        throw new UbolException(EnErrorCodes.ErrAreaLessThanMinimum.ToString() + " (" +
                                                myMinArea.Cols.ToString() + "x" + myMinArea.Rows.ToString() + ")");
                    break;
            }
            _cardProperties.DetectorConfig.ActiveArea = new DetectorArea(startCol, startRow, endCol, endRow, _cardProperties.DetectorConfig.PixelClockRateHz, _cardProperties.DetectorConfig.DetectorType, _cardProperties.DetectorConfig.ExposureTime);  //  do this to force update of the min and max exposure rate
            return EnErrorCodes.ErrNone;

        }

        /// <summary>
        /// Returns a new DetectorArea built from the stored bounds with the current clock rate and
        /// exposure time, so the caller's object is separate from the cache.
        /// </summary>
        public DetectorArea GetActiveArea()
        {
            return new DetectorArea(_cardProperties.DetectorConfig.ActiveArea.StartCol,
                _cardProperties.DetectorConfig.ActiveArea.StartRow, _cardProperties.DetectorConfig.ActiveArea.EndCol,
                _cardProperties.DetectorConfig.ActiveArea.EndRow, _cardProperties.DetectorConfig.PixelClockRateHz,
                _cardProperties.DetectorConfig.DetectorType, _cardProperties.DetectorConfig.ExposureTime);

        }

        /// <summary>
        /// Zero is refused; the value is only cached until UpdateDetectorSettings.
        /// </summary>
        public ushort EmitterFrequency
        {
            get => _cardProperties.DetectorConfig.EmitterFrequency;
            set
            {
                if (value == 0)
                {
                    throw new UbolException(EnErrorCodes.ErrModFreq.ToString());
                }
                _cardProperties.DetectorConfig.EmitterFrequency = value;
            }
        }
        /// <summary>
        /// Powers above Constants.MaxModulationPower are refused. The settings are copied out,
        /// changed and stored back, so the off power is kept; the card is written in
        /// UpdateDetectorSettings. The off-power setter works the same way.
        /// </summary>
        public ushort EmitterSetOnPower
        {
            get => _cardProperties.DetectorConfig.EmitterSettings.SetOnPowerMw;
            set
            {
                if (value > Constants.MaxModulationPower)
                {
                    throw new UbolException(EnErrorCodes.ErrModPower.ToString());
                }
                var myModSettings = _cardProperties.DetectorConfig.EmitterSettings;
                myModSettings.SetOnPowerMw = value;
                _cardProperties.DetectorConfig.EmitterSettings = myModSettings;
            }
        }
        public ushort EmitterSetOffPower
        {
            get => _cardProperties.DetectorConfig.EmitterSettings.SetOffPowerMw;
            set
            {
                if (value > Constants.MaxModulationPower)
                {
                    throw new UbolException(EnErrorCodes.ErrModPower.ToString());
                }
                var myModSettings = _cardProperties.DetectorConfig.EmitterSettings;
                myModSettings.SetOffPowerMw = value;
                _cardProperties.DetectorConfig.EmitterSettings = myModSettings;
            }
        }
        /// <summary>
        /// Zero is refused. The GrabTime setter uses the duty cycle current at the moment GrabTime
        /// is set.
        /// </summary>
        public byte EmitterDutyCycle
        {
            get => _cardProperties.DetectorConfig.EmitterDutyCycle;
            set
            {
                if (value == 0)
                {
                    throw new UbolException(EnErrorCodes.ErrModDutyCycle.ToString());
                }
                _cardProperties.DetectorConfig.EmitterDutyCycle = value;
            }
        }
        /// <summary>
        /// Read-only; the value is filled by ReadPropertiesWithoutGainOffset.
        /// </summary>
        public byte EmitterDutyCyclePercentage => _cardProperties.DetectorConfig.EmitterDutyCyclePercentage;
        /// <summary>
        /// Each Live* getter reads all four live values from the card and returns one, so reading
        /// all four properties makes four card reads. ReadLiveModulationValues below returns all
        /// four from a single read.
        /// </summary>
        public float LiveEmittterOnPower
        {
            get
            {
                _controlObject.ReadLiveModulationValues(out _irPower, out _irPowerOff, out _irRes, out _irResOff);

                return _irPower;
            }
        }

        public float LiveEmittterOffPower
        {
            get
            {
                _controlObject.ReadLiveModulationValues(out _irPower, out _irPowerOff, out _irRes, out _irResOff);

                return _irPowerOff;
            }
        }

        public float LiveEmittterOnResistance
        {
            get
            {
                _controlObject.ReadLiveModulationValues(out _irPower, out _irPowerOff, out _irRes, out _irResOff);

                return _irRes;
            }
        }

        public float LiveEmittterOffResistance
        {
            get
            {
                _controlObject.ReadLiveModulationValues(out _irPower, out _irPowerOff, out _irRes, out _irResOff);

                return _irResOff;
            }
        }

        /// <summary>
        /// Microseconds. The value is only cached; UpdateDetectorSettings converts it to pixel
        /// clocks for the card.
        /// </summary>
        public uint ExposureTime
        {
            get => _cardProperties.DetectorConfig.ExposureTime;
            set
            {
                if (value == 0)
                {
                    throw new UbolException(EnErrorCodes.ErrZeroExpTime.ToString());
                }

                // For these two detector types the limit is 4095 periods of twice the pixel clock:
                // at 10 MHz that is 4095 / 20,000,000 s = 204.75 µs, truncated to 204, so 205 is
                // refused.
                if(_cardProperties.DetectorConfig.DetectorType == EnDetectorTypes.SCD_UC640_17 || _cardProperties.DetectorConfig.DetectorType == EnDetectorTypes.SCD_UC1024_17)
                {
                    double maxExpTime = _cardProperties.DetectorConfig.PixelClockRateHz;
                    maxExpTime *= 2;
                    maxExpTime = 1.0 / maxExpTime; // exposure time in seconds
                    maxExpTime *= 4095;  // exposure time in seconds
                    maxExpTime *= (1000000.0); // exposure time in microseconds

                    if (value > (uint)maxExpTime)
                    {
                        throw new UbolException(EnErrorCodes.ErrExpTimeExceedsMaxTime + " " + ((uint)maxExpTime).ToString() + " us");
                    }
                    
                }
                else
                {
                    // Other types use the active area's MaxExposureTime. SetActiveArea does not
                    // check the stored exposure again, so a smaller area set afterwards is not
                    // checked against it.
                    if (value > _cardProperties.DetectorConfig.ActiveArea.MaxExposureTime)
                    {
                        throw new UbolException(EnErrorCodes.ErrExpTimeExceedsRowtime.ToString() + " " +
                                                _cardProperties.DetectorConfig.ActiveArea.MaxExposureTime.ToString());
                    }
                }

                _cardProperties.DetectorConfig.ExposureTime = value;
            }
        }

        /// <summary>
        /// Unlike the cache-only setters, both threshold setters write the micro register at once
        /// and throw ErrComms if that fails, leaving the cache as it was. Both getters fall back to
        /// the cached value when their read fails.
        /// </summary>
        public short OverRangePixelThreshold
        {
            get
            {
                if (_controlObject.ReadFromCard((int)EnMicroRegs.OverRangePixelThreshold, out short res) == 0)
                {
                    _cardProperties.DetectorConfig.OverRangePixelThreshold = res;
                }

                return _cardProperties.DetectorConfig.OverRangePixelThreshold;
            }
            set
            {
                // Negative values are refused, so the over-range threshold runs from 0 to 32767.
                if (value < 0) // max value
                {
                    throw new UbolException(EnErrorCodes.ErrInvalidThreshold.ToString());
                }

                if (_controlObject.WriteToCard((int)EnMicroRegs.OverRangePixelThreshold, value) != 0)
                {
                    throw new UbolException(EnErrorCodes.ErrComms.ToString());
                }

                _cardProperties.DetectorConfig.OverRangePixelThreshold = value;
            }
        }

        public short UnderRangePixelThreshold
        {
            get
            {
                if (_controlObject.ReadFromCard((int)EnMicroRegs.UnderRangePixelThreshold, out short res) == 0)
                {
                    _cardProperties.DetectorConfig.UnderRangePixelThreshold = res;
                }

                return _cardProperties.DetectorConfig.UnderRangePixelThreshold;
            }
            set
            {
                // Positive values are refused, so the under-range threshold runs from -32768 to 0.
                if (value > 0)
                {
                    throw new UbolException(EnErrorCodes.ErrInvalidThreshold.ToString());
                }

                if (_controlObject.WriteToCard((int)EnMicroRegs.UnderRangePixelThreshold, value) != 0)
                {
                    throw new UbolException(EnErrorCodes.ErrComms.ToString());
                }
                _cardProperties.DetectorConfig.UnderRangePixelThreshold = value;

            }
        }

        /// <summary>
        /// Bounds are inclusive: 10 and 45 are accepted, 9.9 and 45.1 are refused. The setter
        /// writes the card at once, and the cache changes only when that write succeeds.
        /// </summary>
        public float DetectorTempSet
        {
            get
            {
                if (_controlObject.ReadFromCard((int)EnMicroRegs.DetectorTempSetpoint, out float res) == 0)
                {
                    _cardProperties.DetectorConfig.DetectorTempSet = res;
                }

                return _cardProperties.DetectorConfig.DetectorTempSet;
            }
            set
            {
                if ((value < 10) || (value > 45))   // desired Celcius temperature
                {
                    throw new UbolException(EnErrorCodes.ErrInvalidDetectorSetpoint.ToString());
                }

                if (_controlObject.WriteToCard((int)EnMicroRegs.DetectorTempSetpoint, value) != 0)
                {
                    throw new UbolException(EnErrorCodes.ErrComms.ToString());
                }

                _cardProperties.DetectorConfig.DetectorTempSet = value;
            }
        }

        /// <summary>
        /// Same scheme as DetectorTempSet, with a range of 10 to 50 inclusive.
        /// </summary>
        public float SagnacTempSet
        {
            get
            {
                if (_controlObject.ReadFromCard((int)EnMicroRegs.SagnacTempSetpoint, out float res) == 0)
                {
                    _cardProperties.DetectorConfig.SagnacTempSet = res;
                }

                return _cardProperties.DetectorConfig.SagnacTempSet;
            }
            set
            {
                if ((value < 10) || (value > 50))   // desired Celcius temperature
                {
                    throw new UbolException(EnErrorCodes.ErrInvalidSagnacSetpoint.ToString());
                }

                if (_controlObject.WriteToCard((int)EnMicroRegs.SagnacTempSetpoint, value) != 0)
                {
                    throw new UbolException(EnErrorCodes.ErrComms.ToString());
                }

                _cardProperties.DetectorConfig.SagnacTempSet = value;
            }
        }

        /// <summary>
        /// The limit setters check fixed maxima, 10000 for the heat and cool limits and 12000 for
        /// the voltage limit, and each writes its micro register at once.
        /// </summary>
        public ushort SagnacHeatLimit
        {
            get
            {
                if (_controlObject.ReadFromCard((int)EnMicroRegs.SagnacHeatILimit, out ushort res) == 0)
                {
                    _cardProperties.DetectorConfig.SagnacHeatLimit = res;
                }

                return _cardProperties.DetectorConfig.SagnacHeatLimit;
            }
            set
            {
                if (value > 10000)
                {
                    throw new UbolException(EnErrorCodes.ErrInvalidSagnacHeatLimit.ToString());
                }

                if (_controlObject.WriteToCard((int)EnMicroRegs.SagnacHeatILimit, value) != 0)
                {
                    throw new UbolException(EnErrorCodes.ErrComms.ToString());
                }

                _cardProperties.DetectorConfig.SagnacHeatLimit = value;
            }
        }

        public ushort SagnacVoltageLimit
        {
            get
            {
                if (_controlObject.ReadFromCard((int)EnMicroRegs.SagnacVLimit, out ushort res) == 0)
                {
                    _cardProperties.DetectorConfig.SagnacVoltLimit = res;
                }

                return _cardProperties.DetectorConfig.SagnacVoltLimit;
            }
            set
            {
                if (value > 12000)
                {
                    throw new UbolException(EnErrorCodes.ErrInvalidSagnacVoltageLimit.ToString());
                }

                if (_controlObject.WriteToCard((int)EnMicroRegs.SagnacVLimit, value) != 0)
                {
                    throw new UbolException(EnErrorCodes.ErrComms.ToString());
                }

                _cardProperties.DetectorConfig.SagnacVoltLimit = value;
            }
        }

        public ushort SagnacCoolLimit
        {
            get
            {
                if (_controlObject.ReadFromCard((int)EnMicroRegs.SagnacCoolILimit, out ushort res) == 0)
                {
                    _cardProperties.DetectorConfig.SagnacCoolLimit = res;
                }

                return _cardProperties.DetectorConfig.SagnacCoolLimit;
            }
            set
            {
                if (value > 10000)
                {
                    throw new UbolException(EnErrorCodes.ErrInvalidSagnacCoolLimit.ToString());
                }

                if (_controlObject.WriteToCard((int)EnMicroRegs.SagnacCoolILimit, value) != 0)
                {
                    throw new UbolException(EnErrorCodes.ErrComms.ToString());
                }

                _cardProperties.DetectorConfig.SagnacCoolLimit = value;
            }
        }
        /// <summary>
        /// The register holds a disable bit, so enabled means the bit is clear. The setter changes
        /// only that bit by read-modify-write; if the read fails it returns without writing and
        /// without changing the cache.
        /// </summary>
        public bool SagnacEnabled
        {
            get
            {
                if (_controlObject.ReadMicroControlReg(out uint temp) == 0)
                {
                    _cardProperties.DetectorConfig.SagnacEnabled = ((temp & Constants.StMicroControlBits.MicroCtrlSagnacDisable) == 0);
                }

                return _cardProperties.DetectorConfig.SagnacEnabled;
            }
            set
            {
                if (_controlObject.ReadMicroControlReg(out uint temp) != 0) return;

                if (value == true)
                {
                    temp = temp & ~Constants.StMicroControlBits.MicroCtrlSagnacDisable;  // clear the bit to enable the sagnac comp tec, don't touch anything else
                }
                else
                {
                    temp |= Constants.StMicroControlBits.MicroCtrlSagnacDisable;   // set the bit and disable Sagnac tec
                }

                _controlObject.WriteMicroControlReg(temp);
                _cardProperties.DetectorConfig.SagnacEnabled = value;
            }
        }

        /// <summary>
        /// Same disable-bit scheme as SagnacEnabled, but here the cache is updated right after a
        /// successful read, before the register is written.
        /// </summary>
        public bool DetectorTecEnabled
        {
            get
            {
      
                if (_controlObject.ReadMicroControlReg(out uint temp) == 0)
                {
                    _cardProperties.DetectorConfig.DetectorTecEnabled = ( (temp & Constants.StMicroControlBits.MicroCtrlTecDisable) == 0);
                }

                return _cardProperties.DetectorConfig.DetectorTecEnabled;
            }
            set
            {
                if (_controlObject.ReadMicroControlReg(out uint temp) != 0) return;
                _cardProperties.DetectorConfig.DetectorTecEnabled = value;

                if (value)
                {
                    temp = temp & ~Constants.StMicroControlBits.MicroCtrlTecDisable; // clear the bit to enable the det comp tec, don't touch anything else
                }
                else
                {
                    temp |= Constants.StMicroControlBits.MicroCtrlTecDisable;   // set the bit and disable det tec
                }

                _controlObject.WriteMicroControlReg(temp);

            }
        }

        /// <summary>
        /// Cache only; UpdateDetectorSettings maps it to a code from 0 to 3 and writes it.
        /// </summary>
        public EnModSource ModulationSource
        {
            get => _cardProperties.DetectorConfig.ModulationSource;
            set => _cardProperties.DetectorConfig.ModulationSource = value;
        }

        public ushort AverageLength => _cardProperties.DetectorConfig.AveragingLength;
        /// <summary>
        /// Values from 0 to 360 inclusive are accepted. UpdateDetectorSettings reduces the value
        /// modulo 360, so 360 is stored and sent as 0.
        /// </summary>
        public ushort LockInPhase
        {
            get => _cardProperties.DetectorConfig.LockInPhase;
            set
            {
                if (value > 360)
                {
                    throw new UbolException(EnErrorCodes.ErrPhaseTooLarge.ToString());
                }

                _cardProperties.DetectorConfig.LockInPhase = value;
            }
        }
        /// <summary>
        /// Sends the cached DetectorConfig to the card. The emitter, grab, exposure, phase,
        /// power-mode, averaging and threshold registers are rewritten on every call; the area
        /// registers and a detector restart happen only when they differ from the tracked area and
        /// mode. Any exception becomes a UbolException with ErrComms, and if it comes after
        /// StopDataThread the worker stays stopped until a later call or Initialise starts it.
        /// </summary>
        public EnErrorCodes UpdateDetectorSettings()
        {
            bool areaChanged = false;

            try
            {
                // program the options we have just changed
                bool restartDetector = false;

                // A restart is needed only when the mode, the area size or the area's start has
                // changed. The data thread is stopped before the detector, so no frames in the old
                // layout arrive while the area and mode registers are being rewritten.
                if (_currentMode != _cardProperties.DetectorConfig.OperatingMode || _currentArea.Rows != _cardProperties.DetectorConfig.ActiveArea.Rows || _currentArea.Cols != _cardProperties.DetectorConfig.ActiveArea.Cols || _currentArea.StartCol != _cardProperties.DetectorConfig.ActiveArea.StartCol || _currentArea.StartRow != _cardProperties.DetectorConfig.ActiveArea.StartRow)
                {
                    restartDetector = true;
                    StopDataThread();
                    StopDetector();

                    // A change of mode alone skips the area registers and leaves areaChanged
                    // false, so the update-detector bit toggling below is skipped too.
                    if (_currentArea.Rows != _cardProperties.DetectorConfig.ActiveArea.Rows || _currentArea.Cols != _cardProperties.DetectorConfig.ActiveArea.Cols || _currentArea.StartCol != _cardProperties.DetectorConfig.ActiveArea.StartCol || _currentArea.StartRow != _cardProperties.DetectorConfig.ActiveArea.StartRow)
                    {
                        _controlObject.WriteToCard((int)EnFpgaRegs.ActiveAreaStartCol, _cardProperties.DetectorConfig.ActiveArea.StartCol);
                        _controlObject.WriteToCard((int)EnFpgaRegs.ActiveAreaEndCol, _cardProperties.DetectorConfig.ActiveArea.EndCol);
                        _controlObject.WriteToCard((int)EnFpgaRegs.ActiveAreaStartRow, _cardProperties.DetectorConfig.ActiveArea.StartRow);
                        _controlObject.WriteToCard((int)EnFpgaRegs.ActiveAreaEndRow, _cardProperties.DetectorConfig.ActiveArea.EndRow);
                        areaChanged = true;
                        // The tracked area and mode are updated before the remaining writes, so a
                        // later failure in this call does not make the next call repeat the
                        // restart.
                        _currentArea = _cardProperties.DetectorConfig.ActiveArea;
                    }
                    _currentMode = _cardProperties.DetectorConfig.OperatingMode;
                }

                byte modsource;
                // Reverse of the mapping in ReadPropertiesWithoutGainOffset; an unexpected value
                // sends 0, as Off does.
                switch (_cardProperties.DetectorConfig.ModulationSource)
                {
                    case EnModSource.Off:
                        modsource = 0;
                        break;
                    case EnModSource.Cw:
                        modsource = 1;
                        break;
                    case EnModSource.Internal:
                        modsource = 2;
                        break;
                    case EnModSource.External:
                        modsource = 3;
                        break;
                    default:
                        modsource = 0;
                        break;
                }

                // Firmware older than MicroFirmwareRev6Onwards takes the source in an FPGA
                // register; newer firmware takes it in a micro register.
                if (_cardProperties.MicroFwVersion < Constants.MicroFirmwareRev6Onwards)
                {
                    _controlObject.WriteToCard((int)EnFpgaRegs.ModSources, modsource);
                }
                else
                {
                    _controlObject.WriteToCard((int)EnMicroRegs.FpgaModulationSource, modsource);
                }

                _controlObject.WriteToCard((int)EnMicroRegs.IrModFreq, _cardProperties.DetectorConfig.EmitterFrequency);
                _controlObject.WriteToCard((int)EnMicroRegs.IrModDuty, _cardProperties.DetectorConfig.EmitterDutyCycle);
                _controlObject.WriteToCard((int)EnFpgaRegs.GrabTime, _cardProperties.DetectorConfig.GrabTime);
                _controlObject.WriteToCard((int)EnMicroRegs.IrModPower, _cardProperties.DetectorConfig.EmitterSettings.SetOnPowerMw);
                _controlObject.WriteToCard((int)EnMicroRegs.IrModPowerOff, _cardProperties.DetectorConfig.EmitterSettings.SetOffPowerMw);
      
                // The clock is read again so the exposure conversion uses the card's current rate.
                // Microseconds times clock rate gives pixel clocks: 50 µs at 10 MHz is 500, and
                // the ushort cast drops any fraction, so 50.05 µs also gives 500.
                _cardProperties.DetectorConfig.PixelClockRateHz = 10000000;
                _controlObject.ReadFromCard((int)EnFpgaRegs.PixelClockKhz, out ushort miscdiv);
                _cardProperties.DetectorConfig.PixelClockRateHz = miscdiv * 1000u;
                double exposureTime = _cardProperties.DetectorConfig.ExposureTime * (1.0 / 1000000.0); // exposure time in seconds
                exposureTime /= (1.0 / _cardProperties.DetectorConfig.PixelClockRateHz); // exposure time in pixel clocks
                _controlObject.WriteToCard((int)EnFpgaRegs.ExpTime, (ushort)exposureTime);

                // The reduced phase is stored back in the cache too, so the cached value matches
                // what the card receives.
                _cardProperties.DetectorConfig.LockInPhase = (ushort)(_cardProperties.DetectorConfig.LockInPhase % 360);
                _controlObject.WriteToCard((int)EnMicroRegs.LockInPhaseAngle, _cardProperties.DetectorConfig.LockInPhase);

                _controlObject.WriteToCard((int)EnMicroRegs.PowerMode, (byte)_cardProperties.DetectorConfig.PowerMode);

                // The averaging bits are changed by read-modify-write, so the other micro control
                // bits, such as the TEC disables, keep their values.
                _controlObject.ReadMicroControlReg(out uint currentmcr);
                if (_cardProperties.DetectorConfig.FrameAveragingDisabled)
                {
                    currentmcr = (currentmcr | Constants.StMicroControlBits.MicroCtrlFrameAvDisable);
                }
                else
                {
                    currentmcr = (currentmcr & ~Constants.StMicroControlBits.MicroCtrlFrameAvDisable);
                }
                if (_cardProperties.DetectorConfig.TemperatureFrameAverageEnabled)
                {
                    currentmcr = (currentmcr | Constants.StMicroControlBits.MicroCtrlTempFrameAvEnable);
                }
                else
                {
                    currentmcr = (currentmcr & ~Constants.StMicroControlBits.MicroCtrlTempFrameAvEnable);
                }
                _controlObject.WriteMicroControlReg(currentmcr);

                // Here the thresholds go to FPGA registers, whereas the threshold property setters
                // write micro registers.
                _controlObject.WriteToCard((int)EnFpgaRegs.UnderRangePixelThreshold, _cardProperties.DetectorConfig.UnderRangePixelThreshold);
                _controlObject.WriteToCard((int)EnFpgaRegs.OverRangePixelThreshold, _cardProperties.DetectorConfig.OverRangePixelThreshold);

                // update the data thread if needs be
                _dataObject.SetDetectorConfig(ref _cardProperties.DetectorConfig);

                if (restartDetector)
                {

                    // Area registers 100020 to 100032 are written only when the size or the start
                    // of the area differs from _currentArea.
                    if (areaChanged) // only need to reset the device if a parameter was changed that requires it, otherwise just restart the micro
                    {
                        // ControlL's FpgaUpdateDetector bit is cleared, set and cleared again,
                        // each step a new read-modify-write, which leaves the bit clear and every
                        // other bit as it was.
                        _controlObject.ReadFromCard((int)EnFpgaRegs.ControlL, out ushort rxBuffer);
                        rxBuffer = (ushort)(rxBuffer & ~Constants.FpgaUpdateDetector);
                        _controlObject.WriteToCard((int)EnFpgaRegs.ControlL, rxBuffer);    // reset the card        
                        _controlObject.ReadFromCard((int)EnFpgaRegs.ControlL, out rxBuffer);
                        rxBuffer = (ushort)(rxBuffer | Constants.FpgaUpdateDetector);
                        _controlObject.WriteToCard((int)EnFpgaRegs.ControlL, rxBuffer);    // clear the reset
                        _controlObject.ReadFromCard((int)EnFpgaRegs.ControlL, out rxBuffer);
                        rxBuffer = (ushort)(rxBuffer & ~Constants.FpgaUpdateDetector);
                        _controlObject.WriteToCard((int)EnFpgaRegs.ControlL, rxBuffer);    // reassert it for the next cycle
                    }
                    // operating mode must be written after area, because when it is written the firmware regenerates the SCD control paramters for the new area, overwriting what we just set

                    if ( (_cardProperties.DetectorConfig.DetectorType == EnDetectorTypes.SCD_UC640_17) || (_cardProperties.DetectorConfig.DetectorType == EnDetectorTypes.SCD_UC1024_17))
                    {
                        _controlObject.WriteToCard((int)EnFpgaRegs.OperatingMode, (byte)(_cardProperties.DetectorConfig.OperatingMode));    // start detector in specified operating mode       
                    }
                    else
                    {
                        // Other types start through StartDetector, which writes the mode and then
                        // sets the continuous run bits.
                        StartDetector(_cardProperties.DetectorConfig.OperatingMode, EnStartModes.Continuous); // start detector in specified operating mode
                    }                       
                    // The worker is restarted only on the restart path, matching the
                    // StopDataThread call at the top.
                    StartDataThread();
                }

                // Runs on every successful call, whether or not a restart happened.
                _controlObject.SaveRuntimeSettings();
            }
            catch (UbolException)
            {
                throw new UbolException(EnErrorCodes.ErrComms.ToString());
            }
            catch(Exception)
            {
                throw new UbolException(EnErrorCodes.ErrComms.ToString());
            }

            return EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// Plain fields are copied as they are. Each nested status object becomes a JSON string
        /// from JavaScriptSerializer, so consumers must parse those strings separately. The storage
        /// CRC appears under the name CRC32_TransferMatrixCal.
        /// </summary>
        private static JsonFrameData JsonFormatFrame(FrameData f)
        {
            JsonFrameData jf;
            jf.Data = f.Data;
            jf.FrameNumber = f.FrameNumber;
            jf.FrameSequenceErrors = f.FrameSequenceErrors;
            jf.FrameChecksumErrors = f.FrameChecksumErrors;
            jf.FrameTime = f.FrameTime;
            jf.FrameOutputTime = f.FrameOutputTime;
            jf.SystemUptime = f.SystemUptime;
            jf.CRC32_SystemCal = f.CRC32_SystemCal;
            jf.CRC32_DetectorCal = f.CRC32_DetectorCal;
            jf.CRC32_DetectorROCal = f.CRC32_DetectorROCal;
            jf.CRC32_DetectorFactoryCal = f.CRC32_DetectorFactoryCal;
            jf.CRC32_FPGA_Firmware = f.CRC32_FPGA_Firmware;
            jf.CRC32_Micro_Firmware = f.CRC32_Micro_Firmware;
            jf.CRC32_ArbWaveformFile = f.CRC32_ArbWaveformFile;
            jf.CRC32_GainCal = f.CRC32_GainCal;
            jf.CRC32_DarkCal = f.CRC32_DarkCal;
            jf.CRC32_TransferMatrixCal = f.CRC32_LabviewStorage;
            jf.WatchdogEnabled = f.WatchdogEnabled;
            jf.RemoteCommsResetCounter = f.RemoteCommsResetCounter;
            jf.WatchdogCounter = f.WatchdogCounter;
            jf.DdrResetCounter = f.DdrResetCounter;
            jf.EmitterElapsedTime = f.EmitterElapsedTime;
            var serializer = new JavaScriptSerializer();
            jf.AdcRawValues = serializer.Serialize(f.AdcRawValues);
            jf.SystemStatus = serializer.Serialize(f.SystemStatus);
            jf.DetectorStatus = serializer.Serialize(f.DetectorStatus);
            jf.TemperatureStatus = serializer.Serialize(f.TemperatureStatus);
            jf.ElectricalStatus = serializer.Serialize(f.ElectricalStatus);
            jf.FrameStatus = serializer.Serialize(f.FrameStatus);
            jf.I2CStatus = serializer.Serialize(f.I2CStatus);
            jf.Errors = serializer.Serialize(f.Errors);
            jf.Warnings = serializer.Serialize(f.Warnings);
            jf.AzDiagnostics = serializer.Serialize(f.AzDiagnostics);
            jf.ChopperStatus = serializer.Serialize(f.ChopperStatus);
            jf.MicroControlReg = serializer.Serialize(f.MicroControlReg);
            return jf;
        }

        /// <summary>
        /// The worker reports through ReportProgress with an EnOperatingModes value in
        /// ProgressPercentage and the payload in UserState. Frames are kept as the latest of their
        /// kind. Calibration and storage arrays go into the cached DetectorConfig, which is what
        /// the wait loops in ReadProperties watch. FiltLockedInFrames reports are dropped, and a
        /// number with no named mode makes Enum.GetName return null and Enum.Parse throw.
        /// </summary>
        private void DataProgress(object sender, ProgressChangedEventArgs e)
        {
            var progressType = (EnOperatingModes)Enum.Parse(typeof(EnOperatingModes), Enum.GetName(typeof(EnOperatingModes), e.ProgressPercentage));

            switch(progressType)
            {
                case EnOperatingModes.RawFrame:
                    _latestRawFrame = (FrameData)e.UserState;
                    _rawFrameEvent?.Invoke(_latestRawFrame);
                    break;
                case EnOperatingModes.AveragedRawFrames:
                    _latestAveragedFrame = (FrameData)e.UserState;
                    AveragedFrameEvent?.Invoke(_latestAveragedFrame);
                    break;
                case EnOperatingModes.AvgLockedInFrames:
                    _latestAveragedLockedFrame = (FrameData)e.UserState;
                    LockedFrameEvent?.Invoke(_latestAveragedLockedFrame);
                    break;
                case EnOperatingModes.FiltLockedInFrames:
                    break;
                case EnOperatingModes.LabviewStorageFile:
                    _cardProperties.DetectorConfig.LabviewStorage = (byte[])e.UserState;
                    _newLabviewStorageEvent?.Invoke(_cardProperties.DetectorConfig.LabviewStorage);
                    break;
                case EnOperatingModes.GainCalData:
                    _cardProperties.DetectorConfig.GainCal = (float[,])e.UserState;
                    _gainFrameEvent?.Invoke(_cardProperties.DetectorConfig.GainCal);
                    break;
                case EnOperatingModes.DarkCalData:
                    _cardProperties.DetectorConfig.DarkCal = (float[,])e.UserState;
                    _darkFrameEvent?.Invoke(_cardProperties.DetectorConfig.DarkCal);
                    break;
            }
        }


        /// <summary>
        /// rxBuffer is passed by reference so DoCommand can fill or replace it, and the received
        /// length is discarded. Any nonzero status becomes ErrComms, not an exception. RawWrite
        /// works the same way with the generic write command.
        /// </summary>
        public EnErrorCodes RawRead(byte[] txBuffer, ref byte[] rxBuffer, long timeout)
        {
            if (_controlObject.DoCommand(EnCommands.MtypeReadGeneric, txBuffer, ref rxBuffer, out _, timeout) != 0)
            {
                return EnErrorCodes.ErrComms;
            }

            return EnErrorCodes.ErrNone;
        }

        public EnErrorCodes RawWrite(byte[] txBuffer, ref byte[] rxBuffer, long timeout)
        {
            if (_controlObject.DoCommand(EnCommands.MtypeWriteGeneric, txBuffer, ref rxBuffer, out _, timeout) != 0)
            {
                return EnErrorCodes.ErrComms;
            }

            return EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// Reads false and ignores writes until Initialise has created the data object.
        /// </summary>
        public bool DebugUsbComms
        {
            get => _dataObject?.DebugUsbComms ?? false;
            set
            {
                if (_dataObject != null)
                {
                    _dataObject.DebugUsbComms = value;
                }
            }
        }

        /// <summary>
        /// Rescan picks up newly attached devices, then Reload runs for each control and data id
        /// pair so the driver binds to devices under either pair. The object is closed afterwards,
        /// and no status code is checked.
        /// </summary>
        static void FtdiUsbReload()
        {
            FTDI ftdi = new FTDI();

            ftdi.Rescan();
            ftdi.Reload(VID, PID);  //  control port
            ftdi.Reload(VID, DATAPID);  //  data port
            ftdi.Reload(KEITVID, KEITPID);  //  quanozo control port
            ftdi.Reload(KEITVID, KEITDATAPID);  //  quanozo data port
            ftdi.Close();
        }



        /// <summary>
        /// A missing local file returns ErrNoFile, while a transfer failure throws ErrFileError
        /// with the control object's message as the inner exception. The detector is stopped before
        /// the transfer and is not started again, whether or not the FPGA is reset.
        /// </summary>
        public EnErrorCodes DownloadFpgaFirmware(string fileName, out string errorString, bool rebootFpgaAfter)
        {

            if (File.Exists(fileName) == false)  //  check if the chosen file exists
            {
                errorString = "File Not Found";
                return EnErrorCodes.ErrNoFile;
            }

            StopDetector();   // stop the detector

            EnErrorCodes status = _controlObject.DownloadFile(Constants.FilenameFpga, fileName, out errorString);   //  write the fpga firmware file

            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }
            if (rebootFpgaAfter)
            {
                _controlObject.ResetFpga();  //  reconfigure the FPGA with new firmware
            }

            // n.b. we dont start the detector, or even restart the data thread because we might be in the bootloader!

            return EnErrorCodes.ErrNone;

        }
    
        public EnErrorCodes EraseFpgaFirmware(out string errorString)
        {
            return _controlObject.EraseFile(Constants.FilenameFpga, out errorString);
        }

        /// <summary>
        /// Upload methods copy a card file to the host and Download methods write to the card.
        /// Whether failure is thrown or returned varies by method; this one throws ErrFileError
        /// with the message as the inner exception.
        /// </summary>
        public EnErrorCodes UploadSettingsFile(string fileName, out string errorString)
        {
            EnErrorCodes status = _controlObject.UploadFile(Constants.FilenameSettings, fileName, out errorString);
            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;
        }

        public EnErrorCodes UploadSettingsFileToMemory(out string fileContents, out string errorString)
        {
            EnErrorCodes status = _controlObject.UploadFile(Constants.FilenameSettings, out fileContents, out errorString);   //  read the settings file
            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// Returns the control object's status as it is, and File.ReadAllBytes throws if the file
        /// is missing, unlike the methods that check File.Exists first.
        /// </summary>
        public EnErrorCodes DownloadSettingsFile(string fileName, out string errorString)
        {
            return _controlObject.DownloadFile(Constants.FilenameSettings, File.ReadAllBytes(fileName), out errorString);
        }

        /// <summary>
        /// The string is encoded as ASCII, so any character outside ASCII is sent as '?'.
        /// </summary>
        public EnErrorCodes DownloadSettingsFileFromMemory(string fileContents, out string errorString)
        {
            EnErrorCodes status = _controlObject.DownloadFile(Constants.FilenameSettings, Encoding.ASCII.GetBytes(fileContents), out errorString);

            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;
        }

        public EnErrorCodes EraseSettingsFile(out string errorString)
        {
            return _controlObject.EraseFile(Constants.FilenameSettings, out errorString);
        }

        public EnErrorCodes UploadGainCal(string fileName, out string errorString)
        {
            EnErrorCodes status = _controlObject.UploadFloatCsvFile(Constants.FilenameGainCal, fileName, out errorString);
            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// Passes the full-sensor MaxArea size to the transfer, so ReadProperties must have run;
        /// before that the size comes from a default config.
        /// </summary>
        public EnErrorCodes DownloadGainCal(string fileName, out string errorString)
        {
            EnErrorCodes status = _controlObject.DownloadFloatCsvFile(Constants.FilenameGainCal, fileName, out errorString, _cardProperties.DetectorConfig.MaxArea.Cols, _cardProperties.DetectorConfig.MaxArea.Rows);

            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;
        }

        public EnErrorCodes EraseGainCal(out string errorString)
        {
            return _controlObject.EraseFile(Constants.FilenameGainCal, out errorString);
        }

        /// <summary>
        /// The storage-file methods return the control object's status and do not throw on failure.
        /// </summary>
        public EnErrorCodes UploadLabviewStorageFile(string fileName, out string errorString)
        {
            return _controlObject.UploadFile(Constants.FilenameLabviewStorage, fileName, out errorString);
        }

        public EnErrorCodes UploadLabviewStorageFile(out byte[] data, out string errorString)
        {
            return _controlObject.UploadFile(Constants.FilenameLabviewStorage, out data, out errorString);
        }

        /// <summary>
        /// DownloadFile is given a fixed maximum size for this file, which the in-memory overload
        /// below also passes.
        /// </summary>
        public EnErrorCodes DownloadLabviewStorageFile(string fileName, out string errorString)
        {
            return _controlObject.DownloadFile(Constants.FilenameLabviewStorage, fileName, out errorString, maxFileSize: Constants.MaxLabviewSize);
        }

        public EnErrorCodes DownloadLabviewStorageFile(byte[] data, out string errorString)
        {
            return _controlObject.DownloadFile(Constants.FilenameLabviewStorage, data, out errorString, maxFileSize: Constants.MaxLabviewSize);
        }

        public EnErrorCodes EraseLabviewStorageFile(out string errorString)
        {
            return _controlObject.EraseFile(Constants.FilenameLabviewStorage, out errorString);
        }

        public EnErrorCodes UploadDarkOffsetCal(string fileName, out string errorString)
        {
            EnErrorCodes status = _controlObject.UploadFloatCsvFile(Constants.FilenameOffsetCal, fileName, out errorString);
            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;
        }

        public EnErrorCodes DownloadDarkOffsetCal(string fileName, out string errorString)
        {
            EnErrorCodes status = _controlObject.DownloadFloatCsvFile(Constants.FilenameOffsetCal, fileName, out errorString, _cardProperties.DetectorConfig.MaxArea.Cols, _cardProperties.DetectorConfig.MaxArea.Rows);

            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;
        }

        public EnErrorCodes EraseDarkOffsetCal(out string errorString)
        {
            return _controlObject.EraseFile(Constants.FilenameOffsetCal, out errorString);
        }

        /// <summary>
        /// Any result or exception of this read is discarded, and the download below runs either
        /// way.
        /// </summary>
        public EnErrorCodes DownloadDetectorCalData(string fileName, out string errorString)
        {
            if (File.Exists(fileName) == false)  //  check if the chosen file exists
            {
                errorString = "File Not Found";
                return EnErrorCodes.ErrNoFile;
            }

            try
            {
                _controlObject.UploadFile(Constants.FilenameDetectorCalibration, null, out errorString);
            }
            catch
            {
            }

            EnErrorCodes status = _controlObject.DownloadFile(Constants.FilenameDetectorCalibration, fileName, out errorString);   //  write the detector calibration file
            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;

        }

        public EnErrorCodes UploadDetectorCalData(string fileName, out string errorString)
        {

            EnErrorCodes status = _controlObject.UploadFile(Constants.FilenameDetectorCalibration, fileName, out errorString);   //  read the file
            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;

        }

        public EnErrorCodes EraseDetectorCalData(out string errorString)
        {
            return _controlObject.EraseFile(Constants.FilenameDetectorCalibration, out errorString);
        }

        public EnErrorCodes DownloadDetectorConfig(string fileName, out string errorString)
        {
            if (File.Exists(fileName) == false)  //  check if the chosen file exists
            {
                errorString = "File Not Found";
                return EnErrorCodes.ErrNoFile;
            }


            EnErrorCodes status = _controlObject.DownloadFile(Constants.FilenameDetectorConfig, fileName, out errorString);   //  write the detector config file
            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;

        }

        public EnErrorCodes DownloadDetectorConfigFromMemory(string fileContents, out string errorString)
        {

            EnErrorCodes status = _controlObject.DownloadFile(Constants.FilenameDetectorConfig, Encoding.ASCII.GetBytes(fileContents), out errorString); // write the detector config file
            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;

        }



        public EnErrorCodes UploadDetectorConfig(string fileName, out string errorString)
        {
            EnErrorCodes status = _controlObject.UploadFile(Constants.FilenameDetectorConfig, fileName, out errorString);
            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;
        }

        public EnErrorCodes UploadDetectorConfig(out string fileContents, out string errorString)
        {
            EnErrorCodes status = _controlObject.UploadFile(Constants.FilenameDetectorConfig, out fileContents, out errorString);
            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;
        }

        public EnErrorCodes EraseDetectorConfig(out string errorString)
        {
            return _controlObject.EraseFile(Constants.FilenameDetectorConfig, out errorString);
        }

        /// <summary>
        /// Write-once: an existing card file is detected by uploading it, and an exception from
        /// that upload counts as no file. Only a successful upload makes it return
        /// ErrCalFileAlreadyPresent without writing.
        /// </summary>
        public EnErrorCodes DownloadDetectorRoConfig(string fileName, out string errorString)
        {
            if (File.Exists(fileName) == false)  //  check if the chosen file exists
            {
                errorString = "File Not Found";
                return EnErrorCodes.ErrNoFile;
            }

            EnErrorCodes status;

            try
            {
                status = _controlObject.UploadFile(Constants.FilenameDetectorRoConfig, out string _, out errorString);  // check if file exists
            }
            catch  //  file doesnt exist - this is expected.....
            {
                status = EnErrorCodes.ErrFileError;
            }

            if (status == EnErrorCodes.ErrNone) // if it does
            {
                errorString = "File Already Exists";
                return EnErrorCodes.ErrCalFileAlreadyPresent;   // give up - this file may only be downloaded once
            }

            status = _controlObject.DownloadFile(Constants.FilenameDetectorRoConfig, fileName, out errorString);   //  write the detector config file
            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// The size is checked on the host before any transfer; a file of exactly ScratchPadMaxSize
        /// bytes is allowed.
        /// </summary>
        public EnErrorCodes DownloadScratchPad(string fileName, out string errorString)
        {
            if (File.Exists(fileName) == false)  //  check if the chosen file exists
            {
                errorString = "File Not Found";
                return EnErrorCodes.ErrNoFile;
            }
            FileInfo fileStat = new FileInfo(fileName);
            if (fileStat.Length > Constants.ScratchPadMaxSize)
            {
                errorString = "File size exceeds " + Constants.ScratchPadMaxSize.ToString() + "Bytes";
                return EnErrorCodes.ErrFileSize;
            }
            EnErrorCodes status = _controlObject.DownloadFile(Constants.FilenameScratchpad, fileName, out errorString);   //  write the scratch pad file
            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;

        }

        public EnErrorCodes UploadScratchPad(string fileName, out string errorString)
        {

            EnErrorCodes status = _controlObject.UploadFile(Constants.FilenameScratchpad, fileName, out errorString);   //  read the file
            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;

        }

        public EnErrorCodes EraseScratchPad(out string errorString)
        {
            return _controlObject.EraseFile(Constants.FilenameScratchpad, out errorString);
        }

        /// <summary>
        /// The limit is 1,048,576 bytes: a file of that size passes, and one byte more returns
        /// ErrFileSize.
        /// </summary>
        public EnErrorCodes DownloadSCDCompData(string fileName, out string errorString)
        {
            if (File.Exists(fileName) == false)  //  check if the chosen file exists
            {
                errorString = "File Not Found";
                return EnErrorCodes.ErrNoFile;
            }
            FileInfo fileStat = new FileInfo(fileName);
            if (fileStat.Length > (1024 * 1024))
            {
                errorString = "File size exceeds " + (1024 * 1024).ToString() + "Bytes";
                return EnErrorCodes.ErrFileSize;
            }
            EnErrorCodes status = _controlObject.DownloadFile(Constants.FilenameScdCompData, fileName, out errorString);   //  write the SCD comp file
            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }
           
            return EnErrorCodes.ErrNone;
        }

        public EnErrorCodes UploadSCDCompData(string fileName, out string errorString)
        {

            EnErrorCodes status = _controlObject.UploadFile(Constants.FilenameScdCompData, fileName, out errorString);   //  read the file
            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;

        }

        public EnErrorCodes EraseSCDCompData(out string errorString)
        {
            return _controlObject.EraseFile(Constants.FilenameScdCompData, out errorString);
        }

        public EnErrorCodes UploadArbitraryWaveform(string fileName, out string errorString)
        {
            EnErrorCodes status = _controlObject.UploadWaveformFile(Constants.FilenameWaveformData, fileName, out errorString);   //  read the waveform file
            if (status != EnErrorCodes.ErrNone)
            {
                throw new UbolException(EnErrorCodes.ErrFileError.ToString(), new UbolException(errorString));
            }

            return EnErrorCodes.ErrNone;
        }

        public EnErrorCodes EraseArbitraryWaveform(out string errorString)
        {
            return _controlObject.EraseFile(Constants.FilenameWaveformData, out errorString);
        }

        /// <summary>
        /// Reads one signed 16-bit sample per line and stops at the first line that is not a plain
        /// short, so a blank line ends the list: lines "10", "-3", "", "99" give 10 and -3. Unlike
        /// the other downloads, a missing file throws. No samples means nothing is sent and ErrNone
        /// is returned.
        /// </summary>
        public EnErrorCodes DownloadArbitraryWaveform(string filename, out string errMsg)
        {
            errMsg = "";
            if (!File.Exists(filename))
            {
                throw new UbolException(EnErrorCodes.ErrNoFile.ToString());
            }

            try
            {
                // Dropping every '\r' before splitting on '\n' handles both Windows and Unix line
                // endings.
                string[] allLines = File.ReadAllText(filename).Replace("\r", "").Split('\n');

                // At most 1,000,000 samples are read. A longer file throws, and that is caught
                // below into errMsg and ErrFileError.
                short[] aw = new short[1000000];
                int waveForms = 0;
                
                foreach (string t in allLines)
                {
                    try
                    {
                        short s = short.Parse(t);
                        aw[waveForms++] = s;
                    }
                    catch (System.Exception e) when (!(e is IndexOutOfRangeException))
                    {
                        // Values outside -32768 to 32767 also end the list, because short.Parse
                        // throws OverflowException for them.
                        break;
                    }
                }

                // The samples are copied into an array of exactly the parsed length, so only real
                // samples are sent.
                if (waveForms > 0)
                {
                    short[] temp = new short[waveForms];
                    for (int i = 0; i < waveForms; i++)
                    {
                        temp[i] = aw[i];
                    }

                    aw = temp;
                }
                else
                {
                    aw = null;
                }


                if ((aw != null) && (aw.Length > 0))
                {
                    // BlockCopy copies the array's raw memory, two bytes per sample in the
                    // machine's byte order; on a little-endian machine 3 and -2 become 03 00 FE
                    // FF.
                    byte[] byteArray = new byte[waveForms * 2];
                    Buffer.BlockCopy(aw, 0, byteArray, 0, waveForms * 2);

                    return _controlObject.DownloadFile(Constants.FilenameWaveformData, byteArray, out errMsg);
                }

            }
            catch (System.Exception ex)
            {
                errMsg = ex.Message;
                return EnErrorCodes.ErrFileError;
            }

            return EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// The drive number goes in the first byte, followed by a fixed four-byte sequence. The
        /// command gets a 5 s timeout, and any nonzero status becomes ErrFileError.
        /// </summary>
        public EnErrorCodes FormatStorage(EnDrives drive)
        {
            byte[] txBuffer = new byte[5];
            byte[] rxBuffer = new byte[20];
            txBuffer[0] = (byte)drive; // drive number
            txBuffer[1] = 0xaa;
            txBuffer[2] = 0x55;
            txBuffer[3] = 0xa1;
            txBuffer[4] = 0xe5;
            if (_controlObject.DoCommand( EnCommands.MtypeFormatStorage , txBuffer, ref rxBuffer, out _ ,5000) != 0)
            {
                return EnErrorCodes.ErrFileError;
            }

            return EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// All four live values come from one card read; failure is returned as ErrComms, not
        /// thrown.
        /// </summary>
        public EnErrorCodes ReadLiveModulationValues(out float irPwr, out float irPwrOff, out float irRes, out float irResOff)
        {
            if (_controlObject.ReadLiveModulationValues(out irPwr, out irPwrOff, out irRes, out irResOff) != 0)
            {
                return EnErrorCodes.ErrComms;
            }
        
            return EnErrorCodes.ErrNone;
        }
        /// <summary>
        /// This and the averaging flags below are only cached; UpdateDetectorSettings writes them
        /// to the card.
        /// </summary>
        public EnPowerMode PowerMode
        {
            get => _cardProperties.DetectorConfig.PowerMode;
            set => _cardProperties.DetectorConfig.PowerMode = value;
        }

        public bool DisableFrameAverage
        {
            get => _cardProperties.DetectorConfig.FrameAveragingDisabled;
            set => _cardProperties.DetectorConfig.FrameAveragingDisabled = value;
        }

        /// <summary>
        /// Enabling temperature averaging also sets DisableFrameAverage, but disabling it leaves
        /// DisableFrameAverage set.
        /// </summary>
        public bool EnableTemperatureFrameAverage
        {
            get => _cardProperties.DetectorConfig.TemperatureFrameAverageEnabled;
            set
            {
                _cardProperties.DetectorConfig.TemperatureFrameAverageEnabled = value;
                if(value) DisableFrameAverage = true;  //  force true on this - if temperature averaging is enabled then frame averaging is disabled.

            }
        }

        /// <summary>
        /// Unlike most settings, the chopper bit is written to the FPGA control register at once.
        /// If the register read fails, the setter does nothing and the cache is unchanged.
        /// </summary>
        public bool EnableChopper
        {
            get
            {
                if (_controlObject.ReadFpgaControlReg(out ushort fpgacontrolreg) == 0)
                {
                    _cardProperties.DetectorConfig.ChopperEnabled = ((fpgacontrolreg & Constants.FpgaCtrlChopperEnabled) != 0);
                }

                return _cardProperties.DetectorConfig.ChopperEnabled;
            }
            set
            {
                if (_controlObject.ReadFpgaControlReg(out ushort fpgacontrolreg) == 0)
                {
                    if (value == false)
                    {
                        // 0xffff ^ FpgaCtrlChopperEnabled has every bit set except bit 8, so only the
                        // chopper bit is cleared.
                        fpgacontrolreg &= (0xffff ^ Constants.FpgaCtrlChopperEnabled);  // clear the bit to disable the chopper
                    }
                    else
                    {
                        fpgacontrolreg |= Constants.FpgaCtrlChopperEnabled;   // set the bit to enable the chopper
                    }
                    _controlObject.WriteFpgaControlReg(fpgacontrolreg);
                    _cardProperties.DetectorConfig.ChopperEnabled = value;
                }
            }
        }

        /// <summary>
        /// Written to the card at once; a failed write throws ErrComms and leaves the cache as it
        /// was.
        /// </summary>
        public byte ChopperParkTrim
        {
            get
            {
                if (_controlObject.ReadFromCard((int)EnFpgaRegs.ChopperParkTrim, out byte res) == 0)
                {
                    _cardProperties.DetectorConfig.ChopperParkTrim = res;
                }

                return _cardProperties.DetectorConfig.ChopperParkTrim;
            }
            set
            {
                if (_controlObject.WriteToCard((int)EnFpgaRegs.ChopperParkTrim, value) != 0)
                {
                    throw new UbolException(EnErrorCodes.ErrComms.ToString());
                }
                _cardProperties.DetectorConfig.ChopperParkTrim = value;
            }
        }

        /// <summary>
        /// Each Run method sets one command bit in the micro control register by read-modify-write;
        /// nothing is written if the read fails, and no status is returned to the caller.
        /// </summary>
        public void RunScdReset()
        {
            if (_controlObject.ReadMicroControlReg(out uint microControlReg) == 0)
            {
                microControlReg |= Constants.StMicroControlBits.MicroCtrlScdReset;
                _controlObject.WriteMicroControlReg(microControlReg);
            }
        }

        private void DoScdAutoCompensation()
        {
            if (_controlObject.ReadMicroControlReg(out uint microControlReg) == 0)
            {
                microControlReg |= Constants.StMicroControlBits.MicroCtrlScdRunAutocompensation;
                _controlObject.WriteMicroControlReg(microControlReg);
            }
        }

        public void RunScdAutoCompensation()
        {
            DoScdAutoCompensation();
        }

        public void RunReadScdCompData()
        {
            if (_controlObject.ReadMicroControlReg(out uint microControlReg) == 0)
            {
                microControlReg |= Constants.StMicroControlBits.MicroCtrlScdReadCompensation;
                _controlObject.WriteMicroControlReg(microControlReg);
            }
        }

        public void RunWriteScdCompData()
        {
            if (_controlObject.ReadMicroControlReg(out uint microControlReg) == 0)
            {
                microControlReg |= Constants.StMicroControlBits.MicroCtrlScdWriteCompensation;
                _controlObject.WriteMicroControlReg(microControlReg);
            }
        }

        public void ResetI2CErrors()
        {
            _controlObject.ResetI2CErrors();
        }

        /// <summary>
        /// Passes the current cached properties and the logging options to the data object; needs
        /// Initialise.
        /// </summary>
        public EnErrorCodes StartLogging(string folderName, bool oneCycle, bool logBitmap, bool logColour, int offset, int scale, string filePrefix, int logDecimate)
        {
            return _dataObject.StartLoggingToFolder(folderName, _cardProperties, oneCycle, logBitmap, logColour, offset, scale, filePrefix, logDecimate);
        }

        /// <summary>
        /// Both counters read 0 until Initialise has created the data object.
        /// </summary>
        public int FramesLogged => _dataObject?.FramesLogged ?? 0;

        public int FramesPending => _dataObject?.FramesPending ?? 0;

        public EnErrorCodes StopLogging()
        {
            return _dataObject.StopLogging();
        }

        /// <summary>
        /// True only when both status reads return 0, neither memory flag is set and the detector
        /// reports itself initialised. Exceptions give false, except one whose message equals the
        /// ErrUnitDisconnected name, ignoring case, which is rethrown.
        /// </summary>
        public bool Initialised()
        {
            bool rv = false;
            try
            {
                if ((_controlObject.ReadMicroStatusReg(out uint microStatusReg) == 0) && (_controlObject.ReadDetectorStatusReg(out uint detStatus) == 0))
                {
                    var mStatus = new microStatusReg(microStatusReg);
                    var dStatus = new StDetectorStatus(detStatus);

                    if (mStatus.SCD_ReadMemory == false && mStatus.SCD_WriteMemory == false && dStatus.DetectorInitialised == true)
                    {
                        rv = true;
                    }
                }
            }
            catch (Exception e)
            {
                if (e.Message.Equals(EnErrorCodes.ErrUnitDisconnected.ToString(), StringComparison.CurrentCultureIgnoreCase))
                {
                    throw;
                }
            }
            return rv;
        }

        /// <summary>
        /// True while either memory flag in the micro status is set, with the same exception rule
        /// as Initialised.
        /// </summary>
        public bool DetectorBusy()
        {
            bool rv = false;
            try
            {
                if (_controlObject.ReadMicroStatusReg(out uint microStatusReg) == 0)
                {
                    var mStatus = new microStatusReg(microStatusReg);

                    if (mStatus.SCD_ReadMemory || mStatus.SCD_WriteMemory)
                    {
                        rv = true;
                    }
                }
            }
            catch (Exception e)
            {
                if (e.Message.Equals(EnErrorCodes.ErrUnitDisconnected.ToString(), StringComparison.CurrentCultureIgnoreCase))
                {
                    throw;
                }
            }
            return rv;
        }

        /// <summary>
        /// Sets the loop-restart bit and saves the runtime settings. Every exception is swallowed,
        /// so the caller gets no report of failure.
        /// </summary>
        public void ReEnableSagnacTec()
        {
            try
            {
                _controlObject.ReadMicroControlReg(out uint temp);
                temp |= Constants.StMicroControlBits.MicroCtrlSagnacTempLoopRestart;  // set the bit to re-enable the sagnac comp tec, don't touch anything else
                _controlObject.WriteMicroControlReg(temp);
                _controlObject.SaveRuntimeSettings();
            }
            catch
            {
            }
        }

        /// <summary>
        /// First starts averaged mode and waits up to 5 s, polling every 50 ms, for the averaged
        /// frame number to change; if it does not, ErrLogNotStarted is returned and logging is not
        /// started. Then control register writes switch the card to RawCapture and one-cycle
        /// logging starts with an empty prefix. oneCycle only chooses the start mode of the first
        /// stage, and the logging call's result is not returned.
        /// </summary>
        public EnErrorCodes CaptureRawFrames(string folderName, bool oneCycle, bool logBitmap, bool logColour, int offset, int scale, int logDecimate)
        {
            int frameNumber = _latestAveragedFrame.FrameNumber;
            StartDetector(EnOperatingModes.AveragedRawFrames, oneCycle ? EnStartModes.Single : EnStartModes.Continuous);
            var t = new Stopwatch();
            t.Start();
            while (t.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(50);
                if (_latestAveragedFrame.FrameNumber != frameNumber)
                {
                    break;
                }
            }
            t.Stop();
            if (_latestAveragedFrame.FrameNumber == frameNumber)
            {
                return EnErrorCodes.ErrLogNotStarted;
            }

            _controlObject.WriteFpgaControlReg(0);
            _controlObject.WriteFpgaControlReg(1);
            _controlObject.WriteToCard((int)EnFpgaRegs.OperatingMode, (byte)EnOperatingModes.RawCapture);
            _controlObject.WriteFpgaControlReg(1);
            _controlObject.WriteFpgaControlReg(0x61);
            _dataObject.StartLoggingToFolder(folderName, _cardProperties, true, logBitmap, logColour, offset, scale, "", logDecimate);

            return EnErrorCodes.ErrNone;
        }

        public void PllShift(int output, int p1)
        {
            //  S20 = PLL BYPASS
            //  S19 = disable N - command 6
            //  S18 = disable counter C * -command 6
            //  S17 = command 0
            //  S16 = command 1
            //  S15 = command 0 - command 6

            // S20 = 0, S19 = 0, S18 = 0, S17 = 0, S16 = 0, S15 = 0; - bank 2
            // S20 = 0, S19 = 0, S18 = 0, S17 = 1, S16 = 0, S15 = 0; - counter C4       - p2
            // S20 = 0, S19 = 0, S18 = 0, S17 = 1, S16 = 0, S15 = 1; - bank 4
            //      then 
            // S20 = 0, S19 = 0, S18 = 1, S17 = 0, S16 = 0, S15 = 0;                    =
            // S20 = 0, S19 = 0, S18 = 1, S17 = 0, S16 = 0, S15 = 1;                    -command 6


            int counter = output;  //  conign counters up to 31 because 32 is the N counter that controls everything!

            // The counter goes in bits 16 to 20, the magnitude of p1 in bits 0 to 15, and bit 21
            // marks a positive shift. Output 4 with p1 = 100 gives 0x00240064, p1 = -100 gives
            // 0x00040064, and p1 = 0 gives 0x00040000. Counter bits above five and magnitude bits
            // above sixteen are dropped.
            uint p1bits = (uint)((counter & 0x1f) << 16);  //  put settings into correct place
            if (p1 > 0)
            {
                p1bits |= (1 << 21);  //  postive
                p1bits |= (uint)(p1 & 0xffff);
            }
            else
            {
                p1bits |= (uint)((p1 * -1) & 0xffff);  //  negative
            }
            // The data word is written first; then address 0x06 and address 0x02 are each written,
            // and after each address the control register is written 0, 1, 0.
            _controlObject.WriteToCard((int)EnFpgaRegs.SysPllDw, p1bits);
            _controlObject.WriteToCard((int)EnFpgaRegs.SysPllAdd, (byte)0x06);
            _controlObject.WriteToCard((int)EnFpgaRegs.SysPllControl, (byte)0);
            _controlObject.WriteToCard((int)EnFpgaRegs.SysPllControl, (byte)0x01);
            _controlObject.WriteToCard((int)EnFpgaRegs.SysPllControl, (byte)0);
            _controlObject.WriteToCard((int)EnFpgaRegs.SysPllAdd, (byte)0x02);
            _controlObject.WriteToCard((int)EnFpgaRegs.SysPllControl, (byte)0x00);
            _controlObject.WriteToCard((int)EnFpgaRegs.SysPllControl, (byte)0x01);
            _controlObject.WriteToCard((int)EnFpgaRegs.SysPllControl, (byte)0x00);

        }

        /// <summary>
        /// Accepts only ushort[,] or float[,]; anything else returns without creating a file. It
        /// writes one comma-separated line per row, and GetUpperBound is inclusive, hence the &lt;=
        /// loops. Hex mode pads to four digits, so 255 becomes 00FF. Floats use the invariant
        /// culture so the decimal separator is never a comma. Write errors are swallowed, and the
        /// writer is closed in finally.
        /// </summary>
        private void SaveFrameData(object data, string fileName, bool writeHex)
        {

            int maxRow, maxCol;
            ushort[,] frame = null;
            float[,] frameCal = null;

            if (data is ushort[,] tmp1)
            {
                frame = tmp1;
                maxRow = frame.GetUpperBound(0);
                maxCol = frame.GetUpperBound(1);
            }
            else if (data is float[,] tmp2)
            {
                frameCal = tmp2;
                maxRow = frameCal.GetUpperBound(0);
                maxCol = frameCal.GetUpperBound(1);
            }
            else
            {
                return;
            }

      
            StreamWriter sw = null;
            try
            {
                sw = new StreamWriter(fileName);
                for (int row = 0; row <= maxRow; row++)
                {
                    for (int col = 0; col <= maxCol; col++)
                    {
                        if (col > 0)
                        {
                            sw.Write(",");
                        }
                        if (frame != null)
                        {
                            sw.Write(writeHex
                                ? frame[row, col].ToString("X").PadLeft(4, '0')
                                : frame[row, col].ToString());
                        }
                        else
                        {
                            // ReSharper disable once PossibleNullReferenceException
                            sw.Write(frameCal[row, col].ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    sw.WriteLine("");
                }
            }
            catch
            {
                
            }
            finally
            {
                sw?.Close();
            }
        }

        /// <summary>
        /// Three stages. It starts continuous locked-in averaging and waits for a new locked frame.
        /// Then it writes the control register with the continuous bits cleared, starts logging
        /// with prefix "Locked_" and waits for another frame. Then it clears the single-shot bits,
        /// starts one-cycle logging in RawCapture and waits up to 20 s for the data object to stop
        /// logging. The first two waits share a 5 s timer that restarts after stage 2 begins. The
        /// mode found on entry is restarted before returning or throwing
        /// ErrFailedToGrabLockedFrameBuffer.
        /// </summary>
        public EnErrorCodes GrabCompleteLockinCycle(string saveToDirectory)
        {
            // stop it all
            StopDetector();
            // get current operating mode
            EnOperatingModes om = _cardProperties.DetectorConfig.OperatingMode;

            byte frameNumberA = _latestAveragedLockedFrame.FrameNumber;

            byte frameNumberB = frameNumberA;

            bool stage2Started = false;
            bool stage3Started = false;

            Stopwatch grabTime = new Stopwatch();
            grabTime.Start();

            // ensure we pass a new averaged frame before starting the clock
            StartDetector(EnOperatingModes.AvgLockedInFrames, EnStartModes.Continuous);


            _controlObject.ReadFpgaControlReg(out ushort ctrl);
            // ctrl is read once and reused: stage 2 writes it with the FpgaCtrlContinuous bits
            // cleared, and stage 3 also clears the single-shot bits before writing it.
            ctrl &= 0xffff ^ Constants.FpgaCtrlContinuous;

            while (grabTime.ElapsedMilliseconds < 5000)
            {
                // Stage 2 starts on the first new locked frame. The timer restarts, so stage 3 has
                // its own 5 s to see a further frame.
                if (!stage2Started && _latestAveragedLockedFrame.FrameNumber != frameNumberA)
                {
                    _controlObject.WriteFpgaControlReg(ctrl);

                    StartLogging(saveToDirectory, false, false, false, 0, 0, "Locked_", 1);
                    frameNumberB = _latestAveragedLockedFrame.FrameNumber;

                    stage2Started = true;

                    grabTime.Restart();
                }

                if (stage2Started && _latestAveragedLockedFrame.FrameNumber != frameNumberB)
                {
                    // restart the master reset engine
                    ctrl &= 0xffff ^ Constants.FpgaCtrlRunSingleShot;
                    _controlObject.WriteFpgaControlReg(ctrl);

                    stage3Started = true;

                    break; // out of while loop
                }
                Thread.Sleep(100);
            }

            if (stage3Started)
            {

                StopLogging();

                StartLogging(saveToDirectory, true, false, false, 0, 0, "", 1);

                // interesting discovery - when the onecycle option is false, all the frames are dropped until the status reg is checked
                StartDetector(EnOperatingModes.RawCapture, EnStartModes.Continuous);

                grabTime.Restart();

                while (grabTime.ElapsedMilliseconds < 20 * 1000 && !_dataObject.StoppedLogging)
                {
                    // Progress is the share of frames logged so far, so 50 of 200 gives 25; 0 is
                    // sent when the wait ends.
                    ProgressUpdate?.Invoke(100 * _dataObject.FramesLogged / _dataObject.FramesToLog);
                    Thread.Sleep(100);
                }
                ProgressUpdate?.Invoke(0);
                

                // The grab counts as good only if the data object stopped logging by itself within
                // the 20 s.
                bool goodGrab = _dataObject.StoppedLogging;

                //  stop the logging to finish the process off.
                StopLogging();

                // restart the averaged mode
                StartDetector(om, EnStartModes.Continuous);

                if (goodGrab == false)
                {
                    throw new UbolException(EnErrorCodes.ErrFailedToGrabLockedFrameBuffer.ToString());
                }
            }
            else
            {
                StartDetector(om, EnStartModes.Continuous);
                // if we are here, then the grab has timed out, either because the frame not started or the truncated second stage grab timed out
                throw new UbolException(EnErrorCodes.ErrFailedToGrabLockedFrameBuffer.ToString());
            }

            // restart the detector
            StartDetector(om, EnStartModes.Continuous);

            //  stop the logging to finish the process off.
            StopLogging();


            return EnErrorCodes.ErrNone;
        }

        /// <summary>
        /// Runs one commissioning operation against the FTDI devices, reloading drivers first.
        /// Status codes from the FTDI calls are not checked, so rc stays ErrNone except in
        /// FindBackdoorCable, which starts from ErrHwErr.
        /// </summary>
        public EnErrorCodes Commission(EnCommissionOperations operation, string data, uint udata, out string response)
        {
            EnErrorCodes rc = EnErrorCodes.ErrNone;
            response = "";

            FTDI ftdi = new FTDI();
            uint ftdiDeviceCount = 0;

            FtdiUsbReload();

            switch (operation)
            {
                // The response is "cp|dp|cds|dds|cs": the found control and data markers with
                // their locations, comma lists of 232R and 2232H locations, and the control port
                // serial, for example MICRO_FOUND=17|DATA_FOUND=33|17|33|A1. It is emptied if
                // either location list is empty. The scan stops once both ports are found or at a
                // null entry, and a device type not listed throws.
                case EnCommissionOperations.FindDevices:
                    string cp = "";
                    string dp = "";
                    string cds = "";
                    string dds = "";
                    string cs = "";
                    bool controlFound = false;
                    bool dataFound = false;

                    FtdiUsbReload();
                    
                    if (ftdi.GetNumberOfDevices(ref ftdiDeviceCount) == FT_STATUS.FT_OK)
                    {
                        if (ftdiDeviceCount > 0)
                        {
                            FT_DEVICE_INFO_NODE[] ftdiDevices = new FT_DEVICE_INFO_NODE[ftdiDeviceCount];
                            ftdi.GetDeviceList(ftdiDevices);

                            foreach (FT_DEVICE_INFO_NODE info in ftdiDevices)
                            {
                                if (info == null)
                                    break;

                                switch (info.Type)
                                {
                                    case FT_DEVICE.FT_DEVICE_232R: // check for control port
                                        if ((info.ID == 0x415A1001) || (info.ID == 0x040370A0))  // uBol control port
                                        {
                                            cp += "MICRO_FOUND=" + info.LocId;
                                            // Finding the control port replaces the locations
                                            // gathered so far with its own, and 232R devices seen
                                            // after it are appended.
                                            cds = info.LocId.ToString();
                                            cs = info.SerialNumber;
                                            controlFound = true;
                                        }
                                        else
                                        {
                                            // The cable matched by this id and description is left
                                            // out of the location lists.
                                            if ((info.ID == 0x04036001) && (info.Description == "TTL232RG-VIP"))  // backdoor cable - dont add it to the system
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                if (cds != "")
                                                {
                                                    cds += ",";
                                                }
                                                cds += info.LocId;
                                            }
                                        }
                                        break;
                                    case FT_DEVICE.FT_DEVICE_2232H: // check for data port
                                        if ((info.ID == 0x415A1002) || (info.ID == 0x040370A1))   // uBol data port
                                        {
                                            dp = "DATA_FOUND=" + info.LocId;
                                            dds = info.LocId.ToString();
                                            dataFound = true;
                                        }
                                        else
                                        {
                                            if (dds != "")
                                            {
                                                dds += ",";
                                            }
                                            dds += info.LocId;
                                        }
                                        break;
                                    case FT_DEVICE.FT_DEVICE_BM:
                                    case FT_DEVICE.FT_DEVICE_AM:
                                    case FT_DEVICE.FT_DEVICE_100AX:
                                    case FT_DEVICE.FT_DEVICE_UNKNOWN:
                                    case FT_DEVICE.FT_DEVICE_2232:
                                    case FT_DEVICE.FT_DEVICE_4232H:
                                    case FT_DEVICE.FT_DEVICE_232H:
                                    case FT_DEVICE.FT_DEVICE_X_SERIES:
                                        break;
                                    default:
                                        throw new ArgumentOutOfRangeException();
                                }
                                if (dataFound && controlFound)
                                    break;
                            }
                            response = cp + "|" + dp + "|" + cds + "|" + dds + "|" + cs;
                            if ((cds == "") || (dds == ""))
                            {
                                response = "";
                            }
                        }
                    }
                    break;
                case EnCommissionOperations.ProgramControlUsb:
                    // data is "location|serial". A udata of 0 writes the main ids into the EEPROM
                    // and any other value writes the second pair. With an empty serial only the
                    // ids change; otherwise the CBUS, inversion, power and string fields are set
                    // too. uint.Parse throws on a bad location.
                    string[] serNumbers = data.Split('|');
                    uint ctrlUsbLocation = uint.Parse(serNumbers[0]);
                    string ctrlSerNum = serNumbers.Length > 1 ? serNumbers[1] : "";
                    // microprocessor usb
                    FT232R_EEPROM_STRUCTURE eeRoms = new FT232R_EEPROM_STRUCTURE();
                    ftdi.OpenByLocation(ctrlUsbLocation);
                    ftdi.ReadFT232REEPROM(eeRoms);
                    if (udata == 0)
                    {
                        eeRoms.VendorID = VID;
                        eeRoms.ProductID = PID;
                    }
                    else
                    {
                        eeRoms.VendorID = KEITVID;
                        eeRoms.ProductID = KEITPID;
                    }
                    if (!string.IsNullOrEmpty(ctrlSerNum))
                    {
                        eeRoms.UseExtOsc = false;
                        eeRoms.HighDriveIOs = false;
                        eeRoms.EndpointSize = 64;

                        eeRoms.PullDownEnable = false;
                        eeRoms.SerNumEnable = true;
                        eeRoms.InvertTXD = false;
                        eeRoms.InvertRXD = false;
                        eeRoms.InvertRTS = false;
                        eeRoms.InvertCTS = false;
                        eeRoms.InvertDTR = false;
                        eeRoms.InvertDSR = false;
                        eeRoms.InvertDCD = false;
                        eeRoms.InvertRI = false;

                        eeRoms.Cbus0 = 0x3;
                        eeRoms.Cbus1 = 0x2;
                        eeRoms.Cbus2 = 0x0;
                        eeRoms.Cbus3 = 0x1;
                        eeRoms.Cbus4 = 0x5;

                        eeRoms.RIsD2XX = true;
                        eeRoms.Manufacturer = "Quanozo";
                        eeRoms.ManufacturerID = "18";
                        eeRoms.Description = "Microbolometer Control Port";
                        eeRoms.SerialNumber = ctrlSerNum;
                        eeRoms.MaxPower = 90;
                        eeRoms.SelfPowered = true;
                        eeRoms.RemoteWakeup = false;
                    }
                    ftdi.WriteFT232REEPROM(eeRoms);
                    ftdi.Close();
                    break;

                case EnCommissionOperations.ProgramDataUsb:
                    // Same format and id choice as the control port. With a serial given, both
                    // channels are set up as FIFO interfaces with 4 mA drive, and the string and
                    // power fields are set.
                    string[] serNums = data.Split('|');
                    uint dataUsbLocation = uint.Parse(serNums[0]);
                    string dataSerNum = serNums.Length > 1 ? serNums[1] : "";

                    // data port usb
                    FT2232H_EEPROM_STRUCTURE eeData = new FT2232H_EEPROM_STRUCTURE();
                    ftdi.OpenByLocation(dataUsbLocation);

                    ftdi.ReadFT2232HEEPROM(eeData);
                    if (udata == 0)
                    {
                        eeData.VendorID = VID;
                        eeData.ProductID = DATAPID;
                    } else
                    {
                        eeData.VendorID = KEITVID;
                        eeData.ProductID = KEITDATAPID;
                    }

                    if (!string.IsNullOrEmpty(dataSerNum))
                    {
                        eeData.PullDownEnable = false;
                        eeData.SerNumEnable = true;

                        eeData.ALSlowSlew = false;
                        eeData.ALSchmittInput = false;
                        eeData.ALDriveCurrent = 4;

                        eeData.AHSlowSlew = false;
                        eeData.AHSchmittInput = false;
                        eeData.AHDriveCurrent = 4;

                        eeData.BLSlowSlew = false;
                        eeData.BLSchmittInput = false;
                        eeData.BLDriveCurrent = 4;

                        eeData.BHSlowSlew = false;
                        eeData.BHSchmittInput = false;
                        eeData.BHDriveCurrent = 4;

                        eeData.IFAIsFifo = true;
                        eeData.IFAIsFifoTar = false;
                        eeData.IFAIsFastSer = false;
                        eeData.AIsVCP = false;  // false = load VCP driver

                        eeData.IFBIsFifo = true;
                        eeData.IFBIsFifoTar = false;
                        eeData.IFBIsFastSer = false;
                        eeData.BIsVCP = false; // false = load VCP driver

                        eeData.PowerSaveEnable = false;
                        eeData.Manufacturer = "Quanozo";
                        eeData.ManufacturerID = "18";
                        eeData.Description = "Microbolometer Data Port";
                        eeData.SerialNumber = dataSerNum;
                        eeData.MaxPower = 0;

                        eeData.SelfPowered = false;
                        eeData.RemoteWakeup = false;
                    }
                    ftdi.WriteFT2232HEEPROM(eeData);
                    ftdi.Close();

                    break;
                case EnCommissionOperations.CyclePort:
                    // After the port is cycled and the drivers reloaded, the call blocks for 5 s
                    // before returning.
                    uint uLoc = uint.Parse(data);
                    ftdi.OpenByLocation(uLoc);
                    ftdi.CyclePort();
                    
                    FtdiUsbReload();
                    Thread.Sleep(5000);
                    break;

                // Looks for a 232R device with this description. The response becomes its serial,
                // and if the USB lookup finds the device, "|" and the COM number from the Name
                // text inside parentheses are added, so a Name ending "(COM7)" adds 7. rc becomes
                // ErrNone only then, and the loop stops at the first such device even if the
                // lookup failed.
                case EnCommissionOperations.FindBackdoorCable:
                    FtdiUsbReload();
                    response = "";
                    rc = EnErrorCodes.ErrHwErr;
                    if (ftdi.GetNumberOfDevices(ref ftdiDeviceCount) == FT_STATUS.FT_OK)
                    {
                        if (ftdiDeviceCount > 0)
                        {
                            FT_DEVICE_INFO_NODE[] ftdiDevices = new FT_DEVICE_INFO_NODE[ftdiDeviceCount];
                            ftdi.GetDeviceList(ftdiDevices);

                            foreach (FT_DEVICE_INFO_NODE info in ftdiDevices)
                            {
                                if (info == null)
                                    break;

                                if ((info.Type == FT_DEVICE.FT_DEVICE_232R) && (info.Description == "TTL232RG-VIP"))  // backdoor cable
                                {
                                    response = info.SerialNumber;

                                    try
                                    {
                                        var serial = UsbBrowser.GetUsbDevices(response);
                                        if (serial != null)
                                        {
                                            ftdi.OpenBySerialNumber(response);
                                            ftdi.Close();
                                            response += "|" +
                                                        serial[0].Properties["Name"].Value.ToString().Split('(')[1].Replace(")", "").Replace("COM", "");
                                            rc = EnErrorCodes.ErrNone;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (response != "")
                                    break;

                            }
                        }
                    }
                    break;
            }
            return rc;
        }

        public void WatchdogPing()
        {
            _watchdog?.Ping();
        }
        /// <summary>
        /// With no watchdog yet, the null-conditional gives null, which is not ErrNone, so ErrHwErr
        /// is returned. On success the cached flag copies the state the watchdog reports rather
        /// than the one requested.
        /// </summary>
        public EnErrorCodes WatchdogEnable(bool state)
        {
            if(_watchdog?.Enable(state) != EnErrorCodes.ErrNone)
            {
                return EnErrorCodes.ErrHwErr;
            }
            _cardProperties.WatchdogEnabled = _watchdog?.EnabledState ?? false;
            return EnErrorCodes.ErrNone;
        }

        public bool WatchdogEnabledState => _cardProperties.WatchdogEnabled;


        /// <summary>
        /// The Proxy methods pass calls straight to the port objects and return their raw int
        /// status codes, with no EnErrorCodes mapping and no exception on failure.
        /// </summary>
        public bool ProxycbDataThreadPortInfo(string serialNumber)
        {
            return _dataObject.FindPort(serialNumber);
        }

        public FrameData ProxycbDataThreadFrameData()
        {
             return _dataObject.GetProxyFrameData();
        }

        public string ProxyControlDataThreadFTDIVersion()
        {
            return _controlObject.FtdiDriverVersion();
        }

        public string ProxyControlDataThreadFTDILibraryVersion()
        {
            return _controlObject.FtdiLibraryVersion();
        }

        /// <summary>
        /// Writes the fixed value 0xff to the given address.
        /// </summary>
        public int ProxyControlDataThreadWriteToCard(int address)
        {
            return _controlObject.WriteToCard(address, 0xff);
        }


        public int ProxyControlDataThreadGetFPGAVersionInfo(out VersionInfo vi)
        {
            return _controlObject.GetFpgaVersion(out vi);
        }

        /// <summary>
        /// Passes 2 and a new 15-byte buffer to ReadFromCard, and returns the buffer whatever the
        /// status.
        /// </summary>
        public int ProxyControlDataThreadReadFromTargetDevice(int address, out byte[] rxBuffer1)
        {
            var buffer = new byte[15];
            int rv = _controlObject.ReadFromCard(address, 2, ref buffer);
            rxBuffer1 = buffer;
            return rv;
        }

        public int ProxyControlDataThreadReadFromTargetDevice(int address, out ushort rxBuffer1)
        {
            return _controlObject.ReadFromCard(address, out rxBuffer1);
        }

        public int ProxyControlDataThreadReadFromTargetDevice(int address, out short rxBuffer1)
        {
            return _controlObject.ReadFromCard(address, out rxBuffer1);
        }

        public int ProxyControlDataThreadReadFromTargetDevice(int address, out byte rxBuffer1)
        {
            return _controlObject.ReadFromCard(address, out rxBuffer1);
        }

        public int ProxyControlDataThreadReadFromTargetDevice(int address, out uint rxBuffer1)
        {
            return _controlObject.ReadFromCard(address, out rxBuffer1);
        }

        public int ProxyControlDataThreadReadFromTargetDevice(int address, out float rxBuffer1)
        {
            return _controlObject.ReadFromCard(address, out rxBuffer1);
        }

        public int ProxyControlDataThreadReadFrameHeader(out byte[] b)
        {
            return _controlObject.ReadFrameHeader(out b);
        }

        public int ProxyControlDataThreadReadBoardTemp(int id, out float temperature)
        {
            return _controlObject.ReadBoardTemp(id, out temperature);
        }

        public int ProxyControlDataThreadGetDeviceType(out byte devTypeMajor, out byte devTypeMinor)
        {
            return _controlObject.GetDeviceType(out devTypeMajor, out devTypeMinor);
        }

        public int ProxyControlDataThreadReadDetectorSerNum(out string serialNumber)
        {
            return _controlObject.ReadDetectorSerNum(out serialNumber);
        }

        public int ProxyControlDataThreadReadLiveModulationValues(out float irPwr, out float irPwrOff, out float irRes, out float irResOff)
        {
            return _controlObject.ReadLiveModulationValues(out irPwr, out irPwrOff, out irRes, out irResOff);
        }

        public int ProxyControlDataThreadReadHwRev(out byte hwRev)
        {
            return _controlObject.ReadHwRev(out hwRev);
        }

        public int ProxyControlDataThreadDoCommand(EnCommands cmdNum, byte[] txData, ref byte[] rxBuff, out int rxLen, long timeout)
        {
            return _controlObject.DoCommand(cmdNum, txData, ref rxBuff, out rxLen, timeout);
        }
        public int ProxyControlDataWriteTargetDevice(int address, ushort data)
        {
            return _controlObject.WriteToCard(address, data);
        }

        public int ProxyControlDataWriteTargetDevice(int address, short data)
        {
            return _controlObject.WriteToCard(address, data);
        }

        public int ProxyControlDataWriteTargetDevice(int address, byte data)
        {
            return _controlObject.WriteToCard(address, data);
        }

        public int ProxyControlDataWriteTargetDevice(int address, float data)
        {
            return _controlObject.WriteToCard(address, data);
        }

        public int ProxyControlDataWriteTargetDevice(int address, uint data)
        {
            return _controlObject.WriteToCard(address, data);
        }
        /// <summary>
        /// Writes the byte array straight to the card, with no host-side size check like the one in
        /// DownloadScratchPad.
        /// </summary>
        public EnErrorCodes ProxyControlDataWriteScratchPadDevice(byte[] fileContents, out string errorString)
        {
            return _controlObject.DownloadFile(Constants.FilenameScratchpad, fileContents, out errorString);   //  write the scratch pad file
        }

        public EnErrorCodes ProxyControlDataReadScratchPadDevice(out byte[] fileContents, out string errorString)
        {
            return _controlObject.UploadFile(Constants.FilenameScratchpad, out fileContents, out errorString);   //  read the scratch pad file
        }
    }
}
