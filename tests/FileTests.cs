/*
 * Round-trips files and in-memory data between the test machine and the card through UBolometer,
 * checking that each download comes back unchanged on upload and that erase or format removes it.
 * Helpers write deterministic binary files and CSV grids into OpenCard.TempFolder, so every
 * comparison has a known source. Further tests cover size, shape and missing-file refusals, the
 * write-once read-only config, the storage-file event, firmware loading with progress reports, and
 * how resets show in the following frames. Some calls return an EnErrorCodes value directly;
 * others are checked through OpenCard.ErrorOf, which yields the code's name as text.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using uBolometerDLL;
using Xunit;

namespace uBolometerDLL.Tests
{
    public class FileTests
    {
        /// <summary>
        /// Fills a file with length bytes, where byte i is i*seed+3 kept to its low eight bits by
        /// the cast; with seed 13, byte 20 is 263, stored as 7. Returns the full path.
        /// </summary>
        private static string WriteFile(string folder, string name, int length, int seed)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, Enumerable.Range(0, length).Select(i => (byte)(i * seed + 3)).ToArray());
            return path;
        }

        /// <summary>
        /// Writes rows lines of cols comma-separated floats, r*0.25-c/7, formatted with "R" and the
        /// invariant culture so the text parses back to the same float on any machine; row 4,
        /// column 0 gives "1".
        /// </summary>
        private static string CsvOf(string folder, string name, int rows, int cols)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllLines(path, Enumerable.Range(0, rows).Select(r => string.Join(",", Enumerable.Range(0, cols).Select(c => (r * 0.25f - c / 7f).ToString("R", CultureInfo.InvariantCulture)))));
            return path;
        }

        [Fact]
        public void FilesGoToTheCardComeBackAndEraseRemovesThem()
        {
            string folder = OpenCard.TempFolder();
            string source = WriteFile(folder, "source.bin", 10000, 13), back = Path.Combine(folder, "back.bin");
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                // Each tuple binds one stored file's download, upload and erase to the same source
                // and back paths, so the loop below checks every kind with one body.
                var kinds = new (Func<EnErrorCodes> download, Action upload, Func<EnErrorCodes> erase)[]
                {
                    (() => b.DownloadSettingsFile(source, out string _), () => b.UploadSettingsFile(back, out string _), () => b.EraseSettingsFile(out string _)),
                    (() => b.DownloadDetectorCalData(source, out string _), () => b.UploadDetectorCalData(back, out string _), () => b.EraseDetectorCalData(out string _)),
                    (() => b.DownloadDetectorConfig(source, out string _), () => b.UploadDetectorConfig(back, out string _), () => b.EraseDetectorConfig(out string _)),
                    (() => b.DownloadScratchPad(source, out string _), () => b.UploadScratchPad(back, out string _), () => b.EraseScratchPad(out string _)),
                    (() => b.DownloadSCDCompData(source, out string _), () => b.UploadSCDCompData(back, out string _), () => b.EraseSCDCompData(out string _)),
                };
                foreach (var kind in kinds)
                {
                    // Deleting first makes the byte comparison depend on this kind's upload alone;
                    // File.Delete does nothing when the file is absent.
                    File.Delete(back);
                    Assert.Equal(EnErrorCodes.ErrNone, kind.download());
                    kind.upload();
                    Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(back));
                    Assert.Equal(EnErrorCodes.ErrNone, kind.erase());
                    // After erase the upload fails with ErrFileError; these uploads report it
                    // through ErrorOf, while the storage-file upload below returns the code
                    // directly.
                    Assert.Equal(EnErrorCodes.ErrFileError.ToString(), OpenCard.ErrorOf(kind.upload));
                }

                Assert.Equal(EnErrorCodes.ErrNone, b.DownloadLabviewStorageFile(source, out string _));
                Assert.Equal(EnErrorCodes.ErrNone, b.UploadLabviewStorageFile(back, out string _));
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(back));
                Assert.Equal(EnErrorCodes.ErrNone, b.EraseLabviewStorageFile(out string _));
                Assert.Equal(EnErrorCodes.ErrFileError, b.UploadLabviewStorageFile(back, out string _));

                // The memory variants move strings instead of files, and the text must come back
                // exactly, trailing CRLF included.
                b.DownloadSettingsFileFromMemory("exposure=12\r\n", out string _);
                b.UploadSettingsFileToMemory(out string settings, out string _);
                Assert.Equal("exposure=12\r\n", settings);
                b.DownloadDetectorConfigFromMemory("rows=240", out string _);
                b.UploadDetectorConfig(out string config, out string _);
                Assert.Equal("rows=240", config);
            }
        }

        [Fact]
        public void CalibrationsAndWaveformsTravelAsText()
        {
            string folder = OpenCard.TempFolder();
            string gains = CsvOf(folder, "gains.csv", 240, 320), waveform = Path.Combine(folder, "waveform.txt");
            // The values include both ends of the 16-bit signed range and a negative, and the
            // uploaded copy must match line for line.
            File.WriteAllLines(waveform, new[] { "-32768", "0", "17", "32767", "-5" });
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                // The same 240 by 320 grid serves as both gain and dark-offset calibration; the
                // comparisons after the using block check that both uploads reproduced the source
                // text exactly.
                b.DownloadGainCal(gains, out string _);
                b.DownloadDarkOffsetCal(gains, out string _);
                b.UploadGainCal(Path.Combine(folder, "gains-back.csv"), out string _);
                b.UploadDarkOffsetCal(Path.Combine(folder, "offsets-back.csv"), out string _);
                b.EraseGainCal(out string _);
                b.EraseDarkOffsetCal(out string _);
                Assert.Equal(EnErrorCodes.ErrFileError.ToString(), OpenCard.ErrorOf(() => b.UploadGainCal(gains, out string _)));

                b.DownloadArbitraryWaveform(waveform, out string _);
                b.UploadArbitraryWaveform(Path.Combine(folder, "waveform-back.txt"), out string _);
                Assert.Equal(EnErrorCodes.ErrNone, b.EraseArbitraryWaveform(out string _));
            }

            Assert.Equal(File.ReadAllLines(gains), File.ReadAllLines(Path.Combine(folder, "gains-back.csv")));
            Assert.Equal(File.ReadAllLines(gains), File.ReadAllLines(Path.Combine(folder, "offsets-back.csv")));
            Assert.Equal(File.ReadAllLines(waveform), File.ReadAllLines(Path.Combine(folder, "waveform-back.txt")));
        }

        [Fact]
        public void DownloadsRefuseWrongShapesSizesAndMissingFiles()
        {
            string folder = OpenCard.TempFolder();
            string missing = Path.Combine(folder, "missing.bin"), big = WriteFile(folder, "big.bin", 1024 * 1024 + 1, 5);
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                // Each grid is off by one in a single dimension from 240 rows by 320 columns, and
                // each dimension and calibration kind has its own code, which arrives as the
                // message of the UbolException's inner exception.
                Assert.Equal(EnErrorCodes.ErrPixelGainRowCountWrong.ToString(), Assert.Throws<UbolException>(() => b.DownloadGainCal(CsvOf(folder, "a.csv", 239, 320), out string _)).InnerException.Message);
                Assert.Equal(EnErrorCodes.ErrPixelGainColCountWrong.ToString(), Assert.Throws<UbolException>(() => b.DownloadGainCal(CsvOf(folder, "b.csv", 240, 321), out string _)).InnerException.Message);
                Assert.Equal(EnErrorCodes.ErrPixelDarkRowCountWrong.ToString(), Assert.Throws<UbolException>(() => b.DownloadDarkOffsetCal(CsvOf(folder, "c.csv", 241, 320), out string _)).InnerException.Message);
                Assert.Equal(EnErrorCodes.ErrPixelDarkColCountWrong.ToString(), Assert.Throws<UbolException>(() => b.DownloadDarkOffsetCal(CsvOf(folder, "d.csv", 240, 319), out string _)).InnerException.Message);

                // A file one byte past 1 MiB is refused for scratch pad and SCD compensation data,
                // and a byte array one byte past 8 MiB for the storage file, each with
                // ErrFileSize.
                Assert.Equal(EnErrorCodes.ErrFileSize, b.DownloadScratchPad(big, out string _));
                Assert.Equal(EnErrorCodes.ErrFileSize, b.DownloadSCDCompData(big, out string _));
                Assert.Equal(EnErrorCodes.ErrFileSize, b.DownloadLabviewStorageFile(new byte[8 * 1024 * 1024 + 1], out string _));

                // A missing path returns ErrNoFile from each file download, but the waveform
                // download reports it through ErrorOf.
                Assert.Equal(EnErrorCodes.ErrNoFile, b.DownloadDetectorCalData(missing, out string _));
                Assert.Equal(EnErrorCodes.ErrNoFile, b.DownloadDetectorConfig(missing, out string _));
                Assert.Equal(EnErrorCodes.ErrNoFile, b.DownloadDetectorRoConfig(missing, out string _));
                Assert.Equal(EnErrorCodes.ErrNoFile, b.DownloadScratchPad(missing, out string _));
                Assert.Equal(EnErrorCodes.ErrNoFile, b.DownloadSCDCompData(missing, out string _));
                Assert.Equal(EnErrorCodes.ErrNoFile, b.DownloadLabviewStorageFile(missing, out string _));
                Assert.Equal(EnErrorCodes.ErrNoFile, b.DownloadFpgaFirmware(missing, out string _, false));
                Assert.Equal(EnErrorCodes.ErrNoFile.ToString(), OpenCard.ErrorOf(() => b.DownloadArbitraryWaveform(missing, out string _)));
                string longWaveform = Path.Combine(folder, "long.txt");
                File.WriteAllLines(longWaveform, Enumerable.Repeat("1", 1000001));
                // A waveform of 1,000,001 lines is refused with ErrFileError, returned as a code.
                Assert.Equal(EnErrorCodes.ErrFileError, b.DownloadArbitraryWaveform(longWaveform, out string _));
            }
        }

        [Fact]
        public void TheReadOnlyConfigIsWrittenOnceAndFormatClearsOneDrive()
        {
            string folder = OpenCard.TempFolder();
            string config = WriteFile(folder, "ro.txt", 300, 7);
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                // The read-only detector config can be written only once: a second download
                // returns ErrCalFileAlreadyPresent until the detector drive is formatted.
                Assert.Equal(EnErrorCodes.ErrNone, b.DownloadDetectorRoConfig(config, out string _));
                Assert.Equal(EnErrorCodes.ErrCalFileAlreadyPresent, b.DownloadDetectorRoConfig(config, out string _));
                b.DownloadSettingsFileFromMemory("motherboard", out string _);

                // Formatting the detector drive frees the read-only config yet leaves the settings
                // on the motherboard drive, and formatting the motherboard drive does the reverse.
                Assert.Equal(EnErrorCodes.ErrNone, b.FormatStorage(EnDrives.Detector));
                Assert.Equal(EnErrorCodes.ErrNone, b.DownloadDetectorRoConfig(config, out string _));
                b.UploadSettingsFileToMemory(out string settings, out string _);
                Assert.Equal("motherboard", settings);

                Assert.Equal(EnErrorCodes.ErrNone, b.FormatStorage(EnDrives.Motherboard));
                Assert.Equal(EnErrorCodes.ErrFileError.ToString(), OpenCard.ErrorOf(() => b.UploadSettingsFileToMemory(out string _, out string _)));
                Assert.Equal(EnErrorCodes.ErrCalFileAlreadyPresent, b.DownloadDetectorRoConfig(config, out string _));
                // The final detector format leaves the read-only config absent, so the write-once
                // checks above can pass again on a later run against the same card.
                b.FormatStorage(EnDrives.Detector);
            }
        }

        [Fact]
        public void TheLabviewStorageFileArrivesWhileTheDetectorRunsInItsMode()
        {
            // 4001 bytes, each i/3 cut to eight bits, so values repeat in threes and byte 4000
            // holds 1333 mod 256, which is 53.
            byte[] storage = Enumerable.Range(0, 4001).Select(i => (byte)(i / 3)).ToArray();
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                byte[] received = null;
                // The handler records the bytes handed to LabviewStorageUpdatedEvent; the storage
                // is downloaded before the mode switch, and WaitFor holds the test until the event
                // has fired.
                b.LabviewStorageUpdatedEvent += data => received = data;
                b.DownloadLabviewStorageFile(storage, out string _);
                b.ReadPropertiesWithoutGainOffset(out CardProperties _);

                b.OperatingMode = EnOperatingModes.LabviewStorageFile;
                b.UpdateDetectorSettings();
                OpenCard.WaitFor(() => received != null);
                b.UploadLabviewStorageFile(out byte[] back, out string _);
                b.EraseLabviewStorageFile(out string _);
                // Both the event's data and a direct upload to memory must equal the downloaded
                // bytes.
                Assert.Equal(storage, received);
                Assert.Equal(storage, back);
            }
        }

        [Fact]
        public void DownloadMicroFirmwareTakesTheCardOutOfItsBootloader()
        {
            string image = WriteFile(OpenCard.TempFolder(), "micro.bin", 10000, 7);
            var progress = new ConcurrentQueue<int>();
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                // Outside the bootloader the micro firmware download fails with ErrComms; after
                // ResetMicroToBootloader the card refuses Initialise until the firmware is loaded.
                Assert.Equal(EnErrorCodes.ErrComms.ToString(), OpenCard.ErrorOf(() => b.DownloadMicroFirmware(image)));
                b.ResetMicroToBootloader();
                Assert.Equal(EnErrorCodes.ErrInBootloader.ToString(), OpenCard.ErrorOf(() => b.Initialise(OpenCard.Serial, out string _)));

                // Each progress value is queued in order, and the whole sequence, ending at 100,
                // is checked after the card is released.
                b.ProgressUpdate += progress.Enqueue;
                Assert.Equal(EnErrorCodes.ErrNone, b.DownloadMicroFirmware(image));
                Assert.Equal(EnErrorCodes.ErrNone, b.Initialise(OpenCard.Serial, out string _));
                // The micro firmware checksum in the next frame must equal a fixed value for this
                // image.
                Assert.Equal(0xD5E50A16u, card.NextRawFrame().CRC32_Micro_Firmware);
            }
            Assert.Equal(new[] { 40, 81, 100 }, progress);
        }

        [Fact]
        public void DownloadFpgaFirmwareStoresTheImageAndRebootsTheFpgaWithIt()
        {
            string image = WriteFile(OpenCard.TempFolder(), "fpga.rbf", 5000, 1);
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                // With the last argument false, one erase then succeeds and a second returns
                // ErrFileError, as nothing is stored any more.
                Assert.Equal(EnErrorCodes.ErrNone, b.DownloadFpgaFirmware(image, out string _, false));
                Assert.Equal(EnErrorCodes.ErrNone, b.EraseFpgaFirmware(out string _));
                Assert.Equal(EnErrorCodes.ErrFileError, b.EraseFpgaFirmware(out string _));

                // the detector stays stopped until the FPGA starts again from the new image
                Assert.Equal(EnErrorCodes.ErrNone, b.DownloadFpgaFirmware(image, out string _, true));
                // The frame is taken before the image is erased, and its FPGA firmware checksum
                // must equal a fixed value for this image.
                FrameData frame = card.NextRawFrame();
                b.EraseFpgaFirmware(out string _);
                Assert.Equal(0xC0FB6048u, frame.CRC32_FPGA_Firmware);
            }
        }

        [Fact]
        public void ResetsShowInTheFramesThatFollow()
        {
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                // without a reset the uptime would have grown by the 500 ms slept
                FrameData before = card.NextRawFrame();
                System.Threading.Thread.Sleep(500);
                b.WarmResetMicro();
                FrameData warm = card.NextRawFrame();
                Assert.True(warm.SystemUptime < before.SystemUptime + 500);
                // A warm reset sets the WarmReset flag in the next frame; the hard reset below
                // must leave it clear while uptime again restarts.
                Assert.True(warm.SystemStatus.WarmReset);

                System.Threading.Thread.Sleep(500);
                b.HardResetMicro();
                FrameData hard = card.NextRawFrame();
                Assert.True(hard.SystemUptime < warm.SystemUptime + 500);
                Assert.False(hard.SystemStatus.WarmReset);

                b.ResetMavisRemoteCommsLink();
                // Resetting the remote comms link raises its counter by exactly one in the next
                // frame, compared with the frame taken after the hard reset.
                Assert.Equal(hard.RemoteCommsResetCounter + 1, card.NextRawFrame().RemoteCommsResetCounter);
                Assert.Equal(EnErrorCodes.ErrNone, b.ForceCalReload());
            }
        }
    }
}
