/*
 * Runs UBolometer.Commission operations on a UBolometer built with a null serial: finding the
 * card's ports, programming the USB ports with a new serial and new IDs, cycling a port, and
 * locating the service cable. FindDevices answers with pipe-separated fields: the control and data
 * ports found, the ports again, then the card serial. The programming test restores
 * OpenCard.Serial in a finally block, because every other test opens the card by that serial.
 */
using System.Diagnostics;
using System.Linq;
using FTD2XX_NET;
using uBolometerDLL;
using Xunit;

namespace uBolometerDLL.Tests
{
    public class CommissionTests
    {
        /// <summary>
        /// These port strings are passed as the first pipe-separated field of the Commission
        /// parameter.
        /// </summary>
        private const string Control = "4113", Data = "4114";

        [Fact]
        public void FindDevicesListsTheCardsPortsButNotTheServiceCable()
        {
            var bolometer = new UBolometer(null);
            Assert.Equal(EnErrorCodes.ErrNone, bolometer.Commission(EnCommissionOperations.FindDevices, "", 0, out string response));
            // The serial in the last field is the one the card holds before any programming.
            Assert.Equal("MICRO_FOUND=4113|DATA_FOUND=4114|4113|4114|12345", response);
        }

        [Fact]
        public void ProgrammingTheUsbPortsGivesThemANewSerialAndIds()
        {
            var bolometer = new UBolometer(null);
            try
            {
                // A parameter of port|serial programs both the serial and the port's ID.
                bolometer.Commission(EnCommissionOperations.ProgramControlUsb, Control + "|67890", 1, out string _);
                bolometer.Commission(EnCommissionOperations.ProgramDataUsb, Data + "|67890", 1, out string _);
                // DeviceList returns only one card serial, though the device array has several
                // entries; the two programmed ports follow the first entry.
                Assert.Equal(new[] { "67890" }, bolometer.DeviceList(out FTDI.FT_DEVICE_INFO_NODE[] devices));
                Assert.Equal(new uint[] { 0x040370A0, 0x040370A1 }, devices.Skip(1).Select(d => d.ID));
                // The third entry carries the new serial with an A suffix.
                Assert.Equal("67890A", devices[2].SerialNumber);
                bolometer.Commission(EnCommissionOperations.FindDevices, "", 0, out string response);
                Assert.Equal("MICRO_FOUND=4113|DATA_FOUND=4114|4113|4114|67890", response);

                // with no serial only the ids change
                bolometer.Commission(EnCommissionOperations.ProgramControlUsb, Control, 0, out string _);
                bolometer.DeviceList(out devices);
                // The control port's ID changes while its serial stays 67890.
                Assert.Equal(0x415A1001u, devices[1].ID);
                Assert.Equal("67890", devices[1].SerialNumber);
                // Initialise succeeds with the new serial, so the card can be opened under it
                // before the serial is restored.
                Assert.Equal(EnErrorCodes.ErrNone, bolometer.Initialise("67890", out string _));
                bolometer.Shutdown(out string _);
            }
            finally
            {
                // Both ports get back the serial that OpenCard uses, even when an assertion above
                // fails.
                bolometer.Commission(EnCommissionOperations.ProgramControlUsb, Control + "|" + OpenCard.Serial, 0, out string _);
                bolometer.Commission(EnCommissionOperations.ProgramDataUsb, Data + "|" + OpenCard.Serial, 0, out string _);
            }
        }

        [Fact]
        public void CyclePortReturnsAfterTheReEnumerationWait()
        {
            var timer = Stopwatch.StartNew();
            Assert.Equal(EnErrorCodes.ErrNone, new UBolometer(null).Commission(EnCommissionOperations.CyclePort, Control, 0, out string _));
            // The call blocks for at least 5 s while the port re-enumerates; afterwards the card
            // can be opened and reports itself initialised.
            Assert.True(timer.ElapsedMilliseconds >= 5000);
            using (var card = new OpenCard())
            {
                Assert.True(card.Bolometer.Initialised());
            }
        }

        [Fact]
        public void FindBackdoorCableFindsTheCableThenNeedsWindowsForItsComPort()
        {
            // the COM port comes from WMI, which Mono does not have
            Assert.Equal(EnErrorCodes.ErrHwErr, new UBolometer(null).Commission(EnCommissionOperations.FindBackdoorCable, "", 0, out string response));
            // The cable's description is still returned even though the operation fails.
            Assert.Equal("FTVIP001", response);
        }
    }
}
