/*
 * Checks how UBolometer finds, opens, shuts down and identifies a card, using the OpenCard fixture
 * for a ready connection. Tests that borrow OpenCard.Bolometer hold it in a using block or call
 * Dispose, so the card's ports are released before the next test opens them.
 */
using FTD2XX_NET;
using uBolometerDLL;
using Xunit;

namespace uBolometerDLL.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void DeviceListNamesTheControlPortsOnly()
        {
            var bolometer = new UBolometer(null);

            // Three device nodes come back through the out array, yet only one serial name is
            // returned, and the overload without the array returns the same single name.
            Assert.Equal(new[] { OpenCard.Serial }, bolometer.DeviceList(out FTDI.FT_DEVICE_INFO_NODE[] devices));
            Assert.Equal(3, devices.Length);
            Assert.Equal(new[] { OpenCard.Serial }, bolometer.DeviceList());
        }

        [Fact]
        public void InitialiseOpensTheCardAndShutdownReleasesIt()
        {
            // The static serial is set before Instance is read, and Initialise is then given the
            // same serial.
            UBolometer.SerialNumber = OpenCard.Serial;
            UBolometer bolometer = UBolometer.Instance;

            Assert.Equal(EnErrorCodes.ErrNone, bolometer.Initialise(OpenCard.Serial, out string _));
            Assert.True(bolometer.Initialised());
            Assert.Equal(EnErrorCodes.ErrNone, bolometer.Shutdown(out string _));
            // Once shut down, Initialised does not simply return false; ErrorOf yields
            // ErrUnitDisconnected.
            Assert.Equal(EnErrorCodes.ErrUnitDisconnected.ToString(), OpenCard.ErrorOf(() => bolometer.Initialised()));
            bolometer.Dispose();

            // the ports are free again for another caller, and Dispose alone frees them too
            var first = new OpenCard();
            Assert.True(first.Bolometer.Initialised());
            first.Bolometer.Dispose();
            using (var card = new OpenCard())
            {
                Assert.True(card.Bolometer.Initialised());
            }
        }

        [Fact]
        public void InitialiseRefusesAnUnknownSerialAndACardInItsBootloader()
        {
            var bolometer = new UBolometer("99999");
            Assert.Equal(EnErrorCodes.ErrHwErr.ToString(), OpenCard.ErrorOf(() => bolometer.Initialise("99999", out string _)));

            using (var card = new OpenCard())
            {
                card.Bolometer.ResetMicroToBootloader();
                Assert.Equal(EnErrorCodes.ErrInBootloader.ToString(), OpenCard.ErrorOf(() => card.Bolometer.Initialise(OpenCard.Serial, out string _)));

                // A hard reset brings the card out of the bootloader, after which the same
                // Initialise call succeeds.
                card.Bolometer.HardResetMicro();
                Assert.Equal(EnErrorCodes.ErrNone, card.Bolometer.Initialise(OpenCard.Serial, out string _));
            }
        }

        [Fact]
        public void VersionsComeFromTheAssemblyAndTheFtdiDriver()
        {
            var bolometer = new UBolometer(OpenCard.Serial);
            Assert.Equal(0x0100, bolometer.GetDllVersion());
            // With no card opened the driver version reads "unknown"; only through OpenCard does
            // it report the driver and library versions.
            Assert.Equal("unknown", bolometer.FtdiDriverVersion());

            using (var card = new OpenCard(false))
            {
                Assert.Equal("1.02.03", card.Bolometer.FtdiDriverVersion());
                Assert.Equal("1.00.00", card.Bolometer.FtdiLibraryVersion());
            }
        }
    }
}
