/*
 * Exercises acquisition through UBolometer on a card opened with OpenCard: property reads,
 * detector settings that a later caller reads back, calibration download and readback, active-area
 * checks and restarts, frame events in raw, averaged and locked-in modes, the USB debug hold, and
 * CSV logging. Frame events arrive off the test thread, so handlers fill ConcurrentQueue instances
 * or use Interlocked, and tests poll them with OpenCard.WaitFor. Every assertion on pixel values
 * relies on one rule: a pixel equals its detector row plus its detector column plus the frame
 * number. That rule lets a test tell where the active area sits on the detector. Settings stay on
 * the card between OpenCard instances, so tests that change shared flags put them back before
 * disposing.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using uBolometerDLL;
using Xunit;

namespace uBolometerDLL.Tests
{
    /// <summary>
    /// Each test opens its own card in a using block, so it works from whatever settings earlier
    /// tests left on the card.
    /// </summary>
    public class AcquisitionTests
    {
        [Fact]
        public void ReadPropertiesWithoutGainOffsetReportsTheCard()
        {
            // The false argument is used here and in every later block that only reads what an
            // earlier caller left on the card.
            using (var card = new OpenCard(false))
            {
                Assert.Equal(EnErrorCodes.ErrNone, card.Bolometer.ReadPropertiesWithoutGainOffset(out CardProperties cp));
                DetectorConfig dc = cp.DetectorConfig;

                Assert.Equal(0x0602, cp.MicroFwVersion);
                Assert.Equal(1234u, cp.MicroBuildNumber);
                Assert.Equal(0x0103, cp.BootVersion);
                Assert.Equal(0x0710, cp.FpgafwVersion);
                Assert.Equal(55, cp.FpgaBuildNumber);
                Assert.Equal(12345ul, cp.UnitSerialNumber);
                Assert.Equal(2, cp.HwRev);
                Assert.Equal(EnDetectorTypes.ULIS_UL05251_026, dc.DetectorType);
                Assert.Equal("UL05251-0417", dc.SerialNumber);
                // Each pair is packed into an array, so one assertion checks both columns and
                // rows.
                Assert.Equal(new ushort[] { 320, 240 }, new[] { dc.MaxArea.Cols, dc.MaxArea.Rows });
                Assert.Equal(new ushort[] { 160, 80 }, new[] { dc.MinArea.Cols, dc.MinArea.Rows });
                Assert.Equal(10000000u, dc.PixelClockRateHz);
                Assert.Equal(50, dc.EmitterDutyCyclePercentage);
                Assert.Equal(3, dc.HwRev);
                Assert.Equal(new uint[] { 0x05251000, 0x05251001, 0x05251002, 0x05251003 }, dc.Esn);
                Assert.Equal(0x00D1B0E5u, dc.DipProbeEsn);
                Assert.True(dc.DetectorStatus.FlashFound);

                // After Shutdown the same read reports ErrComms as a return code, not as an
                // exception.
                card.Bolometer.Shutdown(out string _);
                Assert.Equal(EnErrorCodes.ErrComms, card.Bolometer.ReadPropertiesWithoutGainOffset(out cp));
            }
        }

        [Fact]
        public void SettingsWrittenByUpdateDetectorSettingsAreReadBackByANewCaller()
        {
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                // Bounds are inclusive: columns 40..239 give 200 columns and rows 20..179 give 160
                // rows. The column count is even and above the 160 x 80 minimum.
                b.SetActiveArea(40, 20, 239, 179);
                b.ExposureTime = 9;
                b.EmitterDutyCycle = 3;
                b.GrabTime = 7;
                b.EmitterFrequency = 9;
                b.EmitterSetOnPower = 321;
                b.EmitterSetOffPower = 12;
                b.ModulationSource = EnModSource.Cw;
                b.LockInPhase = 90;
                b.PowerMode = EnPowerMode.ConstantResistance;
                b.EnableTemperatureFrameAverage = true;
                // The values above are only sent to the card here; the second block proves this by
                // reading them back through a separate OpenCard.
                Assert.Equal(EnErrorCodes.ErrNone, b.UpdateDetectorSettings());
            }

            using (var card = new OpenCard(false))
            {
                card.Bolometer.ReadPropertiesWithoutGainOffset(out CardProperties cp);
                DetectorConfig dc = cp.DetectorConfig;
                Assert.Equal(new ushort[] { 40, 20, 239, 179 }, new[] { dc.ActiveArea.StartCol, dc.ActiveArea.StartRow, dc.ActiveArea.EndCol, dc.ActiveArea.EndRow });
                Assert.Equal(9u, dc.ExposureTime);
                Assert.Equal(7u, dc.GrabTime);
                Assert.Equal(3, dc.EmitterDutyCycle);
                Assert.Equal(9, dc.EmitterFrequency);
                Assert.Equal(321, dc.EmitterSettings.SetOnPowerMw);
                Assert.Equal(12, dc.EmitterSettings.SetOffPowerMw);
                Assert.Equal(EnModSource.Cw, dc.ModulationSource);
                Assert.Equal(90, dc.LockInPhase);
                Assert.Equal(EnPowerMode.ConstantResistance, dc.PowerMode);
                Assert.True(dc.TemperatureFrameAverageEnabled);
                // DisableFrameAverage is not set in the first block, yet the card reports
                // averaging disabled; this is what the test expects after the update.
                Assert.True(dc.FrameAveragingDisabled);
                // The expected averaging length is grab time x emitter frequency x 2, which is 7 x
                // 9 x 2 = 126.
                Assert.Equal(7 * 9 * 2, dc.AveragingLength);

                // Both averaging flags are switched off and sent again, because the card keeps
                // them for every later test.
                card.Bolometer.EnableTemperatureFrameAverage = false;
                card.Bolometer.DisableFrameAverage = false;
                card.Bolometer.UpdateDetectorSettings();
            }
        }

        [Fact]
        public void ReadPropertiesGrabsTheCalibrationsTheCardHolds()
        {
            string folder = OpenCard.TempFolder();
            string gains = Path.Combine(folder, "gains.csv"), offsets = Path.Combine(folder, "offsets.csv");
            // Writes 240 rows of 320 comma-separated gains, each 1 + row x 0.5 + column x 0.25,
            // with the invariant culture so the decimal separator is always a dot.
            File.WriteAllLines(gains, Enumerable.Range(0, 240).Select(r => string.Join(",", Enumerable.Range(0, 320).Select(c => (1 + r * 0.5f + c * 0.25f).ToString(CultureInfo.InvariantCulture)))));
            // Offsets follow row - column x 0.5; at [17, 300] that is 17 - 150 = -133.
            File.WriteAllLines(offsets, Enumerable.Range(0, 240).Select(r => string.Join(",", Enumerable.Range(0, 320).Select(c => (r - c * 0.5f).ToString(CultureInfo.InvariantCulture)))));

            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                float[,] gainEvent = null, darkEvent = null;
                b.GainCalEvent += cal => gainEvent = cal;
                b.DarkCalEvent += cal => darkEvent = cal;

                // Before any download, ReadProperties leaves both calibration arrays null.
                b.ReadProperties(out CardProperties none);
                Assert.Null(none.DetectorConfig.GainCal);
                Assert.Null(none.DetectorConfig.DarkCal);

                b.DownloadGainCal(gains, out string _);
                b.DownloadDarkOffsetCal(offsets, out string _);
                b.ReadProperties(out CardProperties cp);
                // The calibrations are erased straight after the read so later tests find none. cp
                // keeps the arrays it has already read.
                b.EraseGainCal(out string _);
                b.EraseDarkOffsetCal(out string _);

                Assert.Equal(240, cp.DetectorConfig.GainCal.GetLength(0));
                Assert.Equal(320, cp.DetectorConfig.GainCal.GetLength(1));
                // At [17, 300] the gain is 1 + 8.5 + 75 = 84.5.
                Assert.Equal(1 + 17 * 0.5f + 300 * 0.25f, cp.DetectorConfig.GainCal[17, 300]);
                Assert.Equal(17 - 300 * 0.5f, cp.DetectorConfig.DarkCal[17, 300]);
                // The event handlers receive the same array instances that ReadProperties returns,
                // not equal copies.
                Assert.Same(cp.DetectorConfig.GainCal, gainEvent);
                Assert.Same(cp.DetectorConfig.DarkCal, darkEvent);
            }
        }

        [Fact]
        public void UpdateDetectorSettingsRestartsTheDetectorOnAResizedOrMovedArea()
        {
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                b.ReadProperties(out CardProperties _);
                var raw = new ConcurrentQueue<FrameData>();
                b.RawFrameEvent += raw.Enqueue;

                // Columns 100..279 and rows 60..179 give a 180 x 120 frame.
                b.SetActiveArea(100, 60, 279, 179);
                b.UpdateDetectorSettings();
                Assert.Equal(new ushort[] { 180, 120 }, new[] { b.GetActiveArea().Cols, b.GetActiveArea().Rows });
                // Frames already queued may still be full size, so the wait selects the first
                // frame that is 120 rows tall.
                OpenCard.WaitFor(() => raw.Any(f => f.Data.GetLength(0) == 120));
                FrameData frame = raw.First(f => f.Data.GetLength(0) == 120);
                Assert.Equal(180, frame.Data.GetLength(1));
                // Pixel [0, 0] equals 100 + 60 + frame number, so the frame's origin is detector
                // column 100, row 60.
                Assert.Equal(100 + 60 + frame.FrameNumber, frame.Data[0, 0]);

                // the same size moved: frames start at detector (120, 80)
                b.SetActiveArea(120, 80, 299, 199);
                // The moved area has the same size, so frame size cannot tell old frames from new
                // ones; the test takes the next frame from NextRawFrame and checks its origin
                // instead.
                b.UpdateDetectorSettings();
                Assert.Equal(new ushort[] { 120, 80 }, new[] { b.GetActiveArea().StartCol, b.GetActiveArea().StartRow });
                frame = card.NextRawFrame();
                Assert.Equal(180, frame.Data.GetLength(1));
                Assert.Equal(120 + 80 + frame.FrameNumber, frame.Data[0, 0]);
            }
        }

        [Fact]
        public void SettersRejectBadValues()
        {
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                // Start column 320 lies beyond the last column, 319.
                Assert.Equal(EnErrorCodes.ErrAreaParamStartcol.ToString(), OpenCard.ErrorOf(() => b.SetActiveArea(320, 0, 319, 239)));
                // A start row of 200 is after the end row of 199.
                Assert.Equal(EnErrorCodes.ErrAreaParamStartrow.ToString(), OpenCard.ErrorOf(() => b.SetActiveArea(0, 200, 319, 199)));
                // Both 320 as an end column and 240 as an end row (next line) fall one past the
                // last index.
                Assert.Equal(EnErrorCodes.ErrAreaParamEndcol.ToString(), OpenCard.ErrorOf(() => b.SetActiveArea(0, 0, 320, 239)));
                Assert.Equal(EnErrorCodes.ErrAreaParamEndrow.ToString(), OpenCard.ErrorOf(() => b.SetActiveArea(0, 0, 319, 240)));
                // Columns 0..318 are 319 columns, an odd count.
                Assert.Equal(EnErrorCodes.ErrNumberOfColumnsMustBeEven.ToString(), OpenCard.ErrorOf(() => b.SetActiveArea(0, 0, 318, 239)));
                // Columns 0..157 are 158, below the 160-column minimum; rows 0..78 on the next
                // check are 79, below 80. StartsWith is used because more text follows the code
                // name.
                Assert.StartsWith(EnErrorCodes.ErrAreaLessThanMinimum.ToString(), OpenCard.ErrorOf(() => b.SetActiveArea(0, 0, 157, 239)));
                Assert.StartsWith(EnErrorCodes.ErrAreaLessThanMinimum.ToString(), OpenCard.ErrorOf(() => b.SetActiveArea(0, 0, 319, 78)));

                Assert.Equal(EnErrorCodes.ErrZeroExpTime.ToString(), OpenCard.ErrorOf(() => b.ExposureTime = 0));
                // (320 - 10) columns at 10 MHz, halved for this detector: 15 us
                b.ExposureTime = 15;
                // Sixteen microseconds is one more than the 15 worked out above.
                Assert.StartsWith(EnErrorCodes.ErrExpTimeExceedsRowtime.ToString(), OpenCard.ErrorOf(() => b.ExposureTime = 16));

                Assert.Equal(EnErrorCodes.ErrZeroGrabtime.ToString(), OpenCard.ErrorOf(() => b.GrabTime = 0));
                // 256 MiB holds 1747 frames of 320 x 240; a duty cycle of 5 takes 10 frames per unit
                b.EmitterDutyCycle = 5;
                // 174 x 10 = 1740 frames fits in 1747, while 175 x 10 = 1750 does not.
                b.GrabTime = 174;
                Assert.Equal(EnErrorCodes.ErrGrabTimeExceedsStorage.ToString(), OpenCard.ErrorOf(() => b.GrabTime = 175));

                Assert.Equal(EnErrorCodes.ErrModFreq.ToString(), OpenCard.ErrorOf(() => b.EmitterFrequency = 0));
                // 321 mW was accepted in an earlier test, but 801 mW is refused for both the on
                // and the off power.
                Assert.Equal(EnErrorCodes.ErrModPower.ToString(), OpenCard.ErrorOf(() => b.EmitterSetOnPower = 801));
                Assert.Equal(EnErrorCodes.ErrModPower.ToString(), OpenCard.ErrorOf(() => b.EmitterSetOffPower = 801));
                Assert.Equal(EnErrorCodes.ErrModDutyCycle.ToString(), OpenCard.ErrorOf(() => b.EmitterDutyCycle = 0));
                // A phase of 90 was accepted earlier, but 361 is refused.
                Assert.Equal(EnErrorCodes.ErrPhaseTooLarge.ToString(), OpenCard.ErrorOf(() => b.LockInPhase = 361));
            }
        }

        [Fact]
        public void RawFramesFollowThePixelRuleWithSteppingNumbers()
        {
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                var frames = new ConcurrentQueue<FrameData>();
                b.RawFrameEvent += frames.Enqueue;
                OpenCard.WaitFor(() => frames.Count >= 3);

                FrameData[] f = frames.Take(3).ToArray();
                // Frame numbers are bytes, so the expected next number is cast to byte and wraps
                // from 255 to 0.
                Assert.Equal((byte)(f[0].FrameNumber + 1), f[1].FrameNumber);
                Assert.Equal((byte)(f[1].FrameNumber + 1), f[2].FrameNumber);
                Assert.Equal(240, f[2].Data.GetLength(0));
                Assert.Equal(320, f[2].Data.GetLength(1));
                // Pixel [17, 301] of a full-frame image holds 17 + 301 + frame number.
                Assert.Equal(17 + 301 + f[2].FrameNumber, f[2].Data[17, 301]);
                // Adding the two counters checks in one assertion that there were no sequence
                // errors and no checksum errors.
                Assert.Equal(0u, f[2].FrameSequenceErrors + f[2].FrameChecksumErrors);

                // These reads return the most recent frame, not a queued one. The pixel at [2, 3]
                // holds 2 + 3 + frame number, which is the 5 in the next checks.
                b.ReadRawFrame(out FrameData latest);
                b.ReadRawJsonFrame(out JsonFrameData json);
                Assert.Equal(latest.FrameNumber + 5, latest.Data[2, 3]);
                Assert.Equal(json.FrameNumber + 5, json.Data[2, 3]);
                // The JSON frame carries the detector status as JSON text, and FlashFound matches
                // the value seen in the properties.
                Assert.Contains("\"FlashFound\":true", json.DetectorStatus);
            }
        }

        [Fact]
        public void AveragedAndLockedInModesDeliverTheirOwnFrames()
        {
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                var averaged = new ConcurrentQueue<FrameData>();
                var locked = new ConcurrentQueue<FrameData>();
                b.AveragedFrameEvent += averaged.Enqueue;
                b.LockedFrameEvent += locked.Enqueue;
                // Columns 20..199 and rows 10..129 give 180 x 120, with the origin at detector
                // column 20, row 10.
                b.SetActiveArea(20, 10, 199, 129);

                b.OperatingMode = EnOperatingModes.AveragedRawFrames;
                b.UpdateDetectorSettings();
                OpenCard.WaitFor(() => averaged.Count > 0);
                b.ReadAveragedFrame(out FrameData av);
                b.ReadAveragedJsonFrame(out JsonFrameData avJson);
                Assert.Equal(10 + 20 + av.FrameNumber, av.Data[0, 0]);
                // The 30 is the origin's row 10 plus column 20.
                Assert.Equal(avJson.FrameNumber + 30, avJson.Data[0, 0]);
                // A read for a mode other than the current one fails with ErrWrongOperatingMode;
                // OpenCard.ErrorOf returns the failure's text.
                Assert.Equal(EnErrorCodes.ErrWrongOperatingMode.ToString(), OpenCard.ErrorOf(() => b.ReadAveragedLockedFrame(out FrameData _)));

                // each pixel arrives as an (I, Q) pair and is delivered as its magnitude
                b.OperatingMode = EnOperatingModes.AvgLockedInFrames;
                b.UpdateDetectorSettings();
                OpenCard.WaitFor(() => locked.Count > 0);
                b.ReadAveragedLockedFrame(out FrameData lf);
                b.ReadAveragedLockedJsonFrame(out JsonFrameData lfJson);
                Assert.Equal(120, lf.Data.GetLength(0));
                Assert.Equal(180, lf.Data.GetLength(1));
                // Pixel [5, 7] is detector row 15 and column 27, so the expected value is 5 x (15
                // + 27 + frame number).
                Assert.Equal(5 * (10 + 5 + 20 + 7 + lf.FrameNumber), lf.Data[5, 7]);
                Assert.Equal(5 * (30 + lfJson.FrameNumber), lfJson.Data[0, 0]);
                Assert.Equal(EnErrorCodes.ErrWrongOperatingMode.ToString(), OpenCard.ErrorOf(() => b.ReadAveragedJsonFrame(out JsonFrameData _)));
            }

            // a new caller that only reads the properties gets the card's mode, area and detector
            using (var card = new OpenCard(false))
            {
                var locked = new ConcurrentQueue<FrameData>();
                card.Bolometer.LockedFrameEvent += locked.Enqueue;
                card.Bolometer.ReadPropertiesWithoutGainOffset(out CardProperties cp);
                // This caller never sets a mode or an area, yet it receives 180-column locked
                // frames because the card still holds the previous block's settings.
                OpenCard.WaitFor(() => locked.Any(f => f.Data.GetLength(1) == 180));
                FrameData lf = locked.First(f => f.Data.GetLength(1) == 180);
                Assert.Equal(5 * (10 + 5 + 20 + 7 + lf.FrameNumber), lf.Data[5, 7]);
                // The last argument is xUnit's precision, so the temperature must match the
                // setpoint to one decimal place.
                Assert.Equal(cp.DetectorConfig.DetectorTempSet, lf.TemperatureStatus.Detector, 1);
            }
        }

        [Fact]
        public void DebugUsbCommsHoldsFramesBackAndResetErrorsClearsTheGapsItLeaves()
        {
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                FrameData last = default(FrameData);
                int count = 0;
                // The handler runs off the test thread; count uses Interlocked and the test only
                // compares it against snapshots.
                b.RawFrameEvent += f =>
                {
                    last = f;
                    Interlocked.Increment(ref count);
                };
                OpenCard.WaitFor(() => count > 0);

                // The 200 ms pause lets frames already in flight arrive before the snapshot, so no
                // new frames may be counted over the next second.
                b.DebugUsbComms = true;
                Thread.Sleep(200);
                int held = count;
                Thread.Sleep(1000);
                Assert.Equal(held, count);

                // the card's FIFO filled while nothing was read, so frames were lost
                b.DebugUsbComms = false;
                // Frames lost during the hold appear as a non-zero FrameSequenceErrors count once
                // reading resumes.
                OpenCard.WaitFor(() => last.FrameSequenceErrors > 0);
                b.ResetErrors();
                int after = count;
                // The wait asks for at least two frames after the reset, so last comes from after
                // ResetErrors and reports zero errors.
                OpenCard.WaitFor(() => count > after + 1);
                Assert.Equal(0u, last.FrameSequenceErrors);
            }
        }

        [Fact]
        public void StartLoggingWritesCsvFilesWithAJsonFirstLine()
        {
            string folder = OpenCard.TempFolder();
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                // Columns 100..259 and rows 100..179 give 160 x 80 frames whose first pixel is 200
                // + frame number.
                b.SetActiveArea(100, 100, 259, 179);
                b.UpdateDetectorSettings();
                // The pause lets frames at the new size arrive before logging starts, so every
                // logged file has 80 rows.
                Thread.Sleep(200);

                // The final 2 makes every second frame logged, as the file numbers below show; the
                // Run_ prefix begins each file name.
                Assert.Equal(EnErrorCodes.ErrNone, b.StartLogging(folder, false, false, false, 0, 1, "Run_", 2));
                // A second StartLogging while logging is running is refused, and the first run
                // carries on.
                Assert.Equal(EnErrorCodes.ErrAlreadyLogging, b.StartLogging(folder, false, false, false, 0, 1, "Run_", 1));
                OpenCard.WaitFor(() => b.FramesLogged >= 3);
                Assert.Equal(EnErrorCodes.ErrNone, b.StopLogging());

                // a writer that cannot write ends, and StopLogging still returns
                b.StartLogging(Path.Combine(folder, "missing"), false, false, false, 0, 1, "", 1);
                OpenCard.WaitFor(() => b.FramesPending > 1);
                Assert.True(Task.Run(() => b.StopLogging()).Wait(3000));
            }

            // every second frame is written, numbered from 1
            int[] numbers = Enumerable.Range(1, 3).Select(n =>
            {
                // Files are named prefix + "Frame_" + a count that starts at 1.
                string[] lines = File.ReadAllLines(Path.Combine(folder, "Run_Frame_" + n + ".csv"));
                // The JSON first line begins with a key:value pair that holds the frame number
                // after the colon.
                int frameNumber = int.Parse(lines[0].Split(',')[0].Split(':')[1]);
                // That is one JSON line plus 80 pixel rows of 160 values each.
                Assert.Equal(81, lines.Length);
                Assert.Equal(160, lines[1].Split(',').Length);
                Assert.Equal(200 + frameNumber, int.Parse(lines[1].Split(',')[0]));
                return frameNumber;
            }).ToArray();
            // Numbers two apart confirm that every second frame was logged, wrapping as bytes.
            Assert.Equal((byte)(numbers[0] + 2), numbers[1]);
            Assert.Equal((byte)(numbers[1] + 2), numbers[2]);
        }

        [Fact]
        public void LoggingOneCycleStopsAtTheCycleLength()
        {
            string folder = OpenCard.TempFolder();
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                b.EmitterDutyCycle = 2;
                b.EmitterFrequency = 1;
                b.GrabTime = 2;
                b.UpdateDetectorSettings();

                // (duty cycle + frequency) x grab time = 6 frames
                b.StartLogging(folder, true, false, false, 0, 1, "", 1);
                OpenCard.WaitFor(() => b.FramesLogged == 6);
                // The pause shows that no frame is logged after the sixth.
                Thread.Sleep(300);
                Assert.Equal(6, b.FramesLogged);
                b.StopLogging();
            }
            Assert.Equal(6, Directory.GetFiles(folder, "Frame_*.csv").Length);
        }

        [Fact]
        public void CaptureRawFramesLogsOneCycleOfRawCaptureFrames()
        {
            string folder = OpenCard.TempFolder();
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                b.EmitterDutyCycle = 1;
                b.EmitterFrequency = 2;
                b.GrabTime = 1;
                b.UpdateDetectorSettings();

                // One cycle here is (1 + 2) x 1 = 3 raw frames.
                Assert.Equal(EnErrorCodes.ErrNone, b.CaptureRawFrames(folder, true, false, false, 0, 1, 1));
                OpenCard.WaitFor(() => b.FramesLogged == 3);
                b.StopLogging();
            }
            Assert.Equal(3, Directory.GetFiles(folder, "Frame_*.csv").Length);
        }

        [Fact]
        public void GrabCompleteLockinCycleWritesLockedFramesThenACycleOfRawFrames()
        {
            string folder = OpenCard.TempFolder();
            var progress = new ConcurrentQueue<int>();
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                b.ReadProperties(out CardProperties _);
                b.EmitterDutyCycle = 1;
                b.EmitterFrequency = 1;
                b.GrabTime = 2;
                b.UpdateDetectorSettings();
                // The subscription is made before the grab, so the progress percentages it reports
                // are collected.
                b.ProgressUpdate += progress.Enqueue;

                Assert.Equal(EnErrorCodes.ErrNone, b.GrabCompleteLockinCycle(folder));

                // 500 raw frames take 25 s, longer than the 20 s the raw capture is given
                b.SetActiveArea(0, 0, 159, 79);
                b.GrabTime = 250;
                b.UpdateDetectorSettings();
                Assert.Equal(EnErrorCodes.ErrFailedToGrabLockedFrameBuffer.ToString(), OpenCard.ErrorOf(() => b.GrabCompleteLockinCycle(OpenCard.TempFolder())));
            }

            // A successful grab writes Locked_Frame files followed by one raw cycle of (1 + 1) x 2
            // = 4 Frame files.
            Assert.NotEmpty(Directory.GetFiles(folder, "Locked_Frame_*.csv"));
            Assert.Equal(4, Directory.GetFiles(folder, "Frame_*.csv").Length);
            Assert.Contains(progress, percent => percent > 0);
        }
    }
}
