using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using uBolometerDLL;
using Xunit;

// One card stand-in serves the whole test process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace uBolometerDLL.Tests
{
    /// <summary>
    /// A UBolometer opened on the stand-in card the way a caller opens it, and shut down again on
    /// Dispose.
    /// </summary>
    internal sealed class OpenCard : IDisposable
    {
        public const string Serial = "12345";

        public readonly UBolometer Bolometer = new UBolometer(Serial);

        // boxed, so that a reader never sees half of a frame that is being stored
        private object _lastFrame;

        /// <summary>
        /// With readProperties the card first goes back to streaming raw frames of its whole area,
        /// as at power-up, and its properties are read.
        /// </summary>
        public OpenCard(bool readProperties = true)
        {
            Bolometer.Initialise(Serial, out string _);
            Bolometer.RawFrameEvent += frame => _lastFrame = frame;
            if (readProperties)
            {
                Bolometer.ProxyControlDataWriteTargetDevice((int)EnFpgaRegs.OperatingMode, (byte)EnOperatingModes.RawFrame);
                Bolometer.ProxyControlDataWriteTargetDevice((int)EnFpgaRegs.ActiveAreaStartCol, (ushort)0);
                Bolometer.ProxyControlDataWriteTargetDevice((int)EnFpgaRegs.ActiveAreaEndCol, (ushort)319);
                Bolometer.ProxyControlDataWriteTargetDevice((int)EnFpgaRegs.ActiveAreaStartRow, (ushort)0);
                Bolometer.ProxyControlDataWriteTargetDevice((int)EnFpgaRegs.ActiveAreaEndRow, (ushort)239);
                Bolometer.ProxyControlDataWriteTargetDevice((int)EnFpgaRegs.ControlL, (ushort)0x60);
                Bolometer.ReadPropertiesWithoutGainOffset(out CardProperties _);
            }
        }

        public void Dispose()
        {
            Bolometer.Shutdown(out string _);
            Bolometer.Dispose();
        }

        /// <summary>
        /// A raw frame made after this call: frame events may arrive out of order, so the frame
        /// number the card will give next is read from its header first.
        /// </summary>
        public FrameData NextRawFrame()
        {
            Bolometer.ProxyControlDataThreadReadFrameHeader(out byte[] header);
            FrameData frame = default(FrameData);
            WaitFor(() => _lastFrame is FrameData last && (byte)((frame = last).FrameNumber - header[10]) < 128);
            return frame;
        }

        public static string ErrorOf(Action action)
        {
            return Assert.Throws<UbolException>(action).Message;
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ubolometer-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void WaitFor(Func<bool> condition, int milliseconds = 3000)
        {
            var timer = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(timer.ElapsedMilliseconds < milliseconds, "timed out");
                Thread.Sleep(20);
            }
        }
    }
}
