using System;
using System.IO;
using System.Threading;
using uBolometerDLL;

namespace Example
{
    /// <summary>
    /// Opens the first card, reads its properties, sets a smaller area, prints a few frames, logs a
    /// few to the folder named on the command line, then closes the card.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string folder = Path.GetFullPath(args.Length > 0 ? args[0] : "frames");
            Directory.CreateDirectory(folder);

            var bolometer = new UBolometer(null);
            string[] cards = bolometer.DeviceList();
            if (cards == null)
            {
                Console.WriteLine("No card found");
                return 1;
            }

            bolometer.Initialise(cards[0], out string message);
            bolometer.ReadProperties(out CardProperties properties);
            DetectorArea area = properties.DetectorConfig.ActiveArea;
            Console.WriteLine("Card " + cards[0] + ": micro firmware " + properties.MicroFwVersion.ToString("X4") + ", FPGA firmware " +
                              properties.FpgafwVersion.ToString("X4") + ", detector " + properties.DetectorConfig.DetectorType + ", active area " +
                              area.Cols + " x " + area.Rows);

            // a 160 x 80 area in the middle of the detector, with a shorter exposure
            bolometer.SetActiveArea(80, 80, 239, 159);
            bolometer.ExposureTime = 5;
            bolometer.UpdateDetectorSettings();

            int shown = 0;
            bolometer.RawFrameEvent += frame =>
            {
                if (Interlocked.Increment(ref shown) <= 5)
                {
                    Console.WriteLine("Frame " + frame.FrameNumber + ": " + frame.Data.GetLength(1) + " x " + frame.Data.GetLength(0) +
                                      ", pixel (0, 0) = " + frame.Data[0, 0]);
                }
            };
            Thread.Sleep(1000);

            bolometer.StartLogging(folder, false, false, false, 0, 1, "Example_", 1);
            while (bolometer.FramesLogged < 5)
            {
                Thread.Sleep(50);
            }
            Console.WriteLine("Frames logged to " + folder + ": " + bolometer.FramesLogged);
            bolometer.StopLogging();

            bolometer.Shutdown(out message);
            return 0;
        }
    }
}
