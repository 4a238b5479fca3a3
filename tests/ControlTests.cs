/*
 * Tests UBolometer's control-side members against a live card: temperature setpoints and limits,
 * TEC switches, emitter readings, pixel thresholds, the chopper, SCD actions, the watchdog, raw
 * byte transfers, PLL shifts and the Proxy pass-through methods. Most checks confirm the effect
 * through values the card echoes in the next raw frame, or by reading a register back with
 * ProxyControlDataThreadReadFromTargetDevice. Rejected values are reported as failures whose text,
 * taken with OpenCard.ErrorOf, equals the error code name, and they leave the earlier values in
 * place.
 */
using System;
using System.Linq;
using System.Threading;
using uBolometerDLL;
using Xunit;

namespace uBolometerDLL.Tests
{
    public class ControlTests
    {
        [Fact]
        public void TemperatureSettingsGoToTheCardAtOnce()
        {
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                b.DetectorTempSet = 22.5f;
                b.SagnacTempSet = 41.25f;
                b.SagnacHeatLimit = 1234;
                b.SagnacCoolLimit = 4321;
                b.SagnacVoltageLimit = 11000;

                // No UpdateDetectorSettings call is made, so the next frame's set points show that
                // these setters write to the card at once.
                StTemperatureStatus t = card.NextRawFrame().TemperatureStatus;
                Assert.Equal(22.5f, t.TECSetPoint);
                Assert.Equal(41.25f, t.SagnacTECSetPoint);
                Assert.Equal(new ushort[] { 1234, 4321, 11000 }, new[] { b.SagnacHeatLimit, b.SagnacCoolLimit, b.SagnacVoltageLimit });

                // Both 45.5 and 9.5 are refused, with the same code for too high and too low.
                Assert.Equal(EnErrorCodes.ErrInvalidDetectorSetpoint.ToString(), OpenCard.ErrorOf(() => b.DetectorTempSet = 45.5f));
                Assert.Equal(EnErrorCodes.ErrInvalidDetectorSetpoint.ToString(), OpenCard.ErrorOf(() => b.DetectorTempSet = 9.5f));
                Assert.Equal(EnErrorCodes.ErrInvalidSagnacSetpoint.ToString(), OpenCard.ErrorOf(() => b.SagnacTempSet = 50.5f));
                Assert.Equal(EnErrorCodes.ErrInvalidSagnacHeatLimit.ToString(), OpenCard.ErrorOf(() => b.SagnacHeatLimit = 10001));
                Assert.Equal(EnErrorCodes.ErrInvalidSagnacCoolLimit.ToString(), OpenCard.ErrorOf(() => b.SagnacCoolLimit = 10001));
                Assert.Equal(EnErrorCodes.ErrInvalidSagnacVoltageLimit.ToString(), OpenCard.ErrorOf(() => b.SagnacVoltageLimit = 12001));
                // After the refusals the properties still return the last values that were
                // accepted.
                Assert.Equal(22.5f, b.DetectorTempSet);
                Assert.Equal(41.25f, b.SagnacTempSet);
                Assert.Equal(new ushort[] { 1234, 4321, 11000 }, new[] { b.SagnacHeatLimit, b.SagnacCoolLimit, b.SagnacVoltageLimit });

                Assert.Equal(EnErrorCodes.ErrNone, b.ReadBoardTemp(out float main, out float psu, out float detector));
                // the card holds them in tenths of a degree
                Assert.Equal(new[] { 0.1f * 312, 0.1f * 305, 0.1f * 298 }, new[] { main, psu, detector });
            }
        }

        [Fact]
        public void TecSwitchesFlipTheirControlBitsAndShowInTheTecStatus()
        {
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                // Setting these flags to false puts both controllers into the Idle and Disabled
                // state and sets the disable bits in the micro control register.
                b.DetectorTecEnabled = false;
                b.SagnacEnabled = false;
                Assert.False(b.DetectorTecEnabled);
                Assert.False(b.SagnacEnabled);
                Assert.Equal(EnErrorCodes.ErrNone, b.GetTecStatus(out TempControl tec));
                Assert.Equal(EnErrorCodes.ErrNone, b.GetSagnacTecStatus(out TempControl sagnac));
                // Status is a byte, so the combined flags are cast before the comparison.
                Assert.Equal((byte)(EnTecStatus.Idle | EnTecStatus.Disabled), tec.Status);
                Assert.Equal((byte)(EnTecStatus.Idle | EnTecStatus.Disabled), sagnac.Status);
                StMicroControlReg control = card.NextRawFrame().MicroControlReg;
                Assert.True(control.TecDisable && control.SagnacDisable);

                b.DetectorTecEnabled = true;
                b.SagnacEnabled = true;
                // ReEnableSagnacTec sets SagnacTempLoopRestart, which the next frame's control
                // register shows.
                b.ReEnableSagnacTec();
                b.GetTecStatus(out tec);
                b.GetSagnacTecStatus(out sagnac);
                Assert.Equal((byte)EnTecStatus.Running, tec.Status);
                Assert.Equal(new float[] { 850, 1200, 3000 }, new[] { tec.TecCurrent, tec.TecVoltage, tec.Temperature });
                Assert.Equal((byte)EnTecStatus.Running, sagnac.Status);
                Assert.Equal(new float[] { 420, 900, 2500 }, new[] { sagnac.TecCurrent, sagnac.TecVoltage, sagnac.Temperature });
                control = card.NextRawFrame().MicroControlReg;
                Assert.False(control.TecDisable || control.SagnacDisable);
                Assert.True(control.SagnacTempLoopRestart);
            }
        }

        [Fact]
        public void LiveEmitterReadingsFollowTheSetPowers()
        {
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                b.EmitterSetOnPower = 345;
                b.EmitterSetOffPower = 67;
                b.UpdateDetectorSettings();

                Assert.Equal(EnErrorCodes.ErrNone, b.ReadLiveModulationValues(out float on, out float off, out float onResistance, out float offResistance));
                Assert.Equal(new[] { 345f, 67f, 12.5f, 11f }, new[] { on, off, onResistance, offResistance });
                // The Live... properties, with the name spelled as it stands, return the same four
                // values as ReadLiveModulationValues.
                Assert.Equal(new[] { 345f, 67f, 12.5f, 11f }, new[] { b.LiveEmittterOnPower, b.LiveEmittterOffPower, b.LiveEmittterOnResistance, b.LiveEmittterOffResistance });
            }
        }

        [Fact]
        public void ThresholdsAndChopperSettingsReadBackFromTheCard()
        {
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                b.OverRangePixelThreshold = 1500;
                b.UnderRangePixelThreshold = -300;
                // The over-range threshold must not be negative and, on the next check, the
                // under-range threshold must not be positive.
                Assert.Equal(EnErrorCodes.ErrInvalidThreshold.ToString(), OpenCard.ErrorOf(() => b.OverRangePixelThreshold = -1));
                Assert.Equal(EnErrorCodes.ErrInvalidThreshold.ToString(), OpenCard.ErrorOf(() => b.UnderRangePixelThreshold = 1));
                // The register is read as a short so that the signed value comes back unchanged.
                b.ProxyControlDataThreadReadFromTargetDevice((int)EnMicroRegs.OverRangePixelThreshold, out short over);
                Assert.Equal(1500, over);
                Assert.Equal(-300, b.UnderRangePixelThreshold);

                b.EnableChopper = true;
                b.ChopperParkTrim = 77;
                Assert.True(b.EnableChopper);
                // Enabling the chopper sets bit 0x100 of the FPGA control register, which each raw
                // frame reports.
                Assert.Equal(0x100, card.NextRawFrame().SystemStatus.FpgaControlReg & 0x100);
                Assert.Equal(77, b.ChopperParkTrim);
                b.EnableChopper = false;
                Assert.False(b.EnableChopper);
            }
        }

        [Fact]
        public void ScdActionsRunOnTheCardAndShowWhileTheyRun()
        {
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                Assert.True(b.Initialised());

                b.RunReadScdCompData();
                // While compensation data is read, the detector reports busy and not initialised,
                // and it reports initialised again once busy clears.
                Assert.True(b.DetectorBusy());
                Assert.False(b.Initialised());
                OpenCard.WaitFor(() => !b.DetectorBusy());
                Assert.True(b.Initialised());

                b.RunWriteScdCompData();
                Assert.True(b.DetectorBusy());
                OpenCard.WaitFor(() => !b.DetectorBusy());

                // a reset leaves the detector uninitialised until it is done
                b.RunScdReset();
                // A reset differs: the detector is neither initialised nor busy until
                // initialisation returns.
                Assert.False(b.Initialised());
                Assert.False(b.DetectorBusy());
                OpenCard.WaitFor(() => b.Initialised());

                b.RunScdAutoCompensation();
                b.ProxyControlDataThreadReadFromTargetDevice((int)EnMicroRegs.Control0, out uint control);
                // Auto-compensation is requested through a bit in Control0; the bit clears in the
                // frames once the run ends.
                Assert.True(new StMicroControlReg(control).ScdRunAutocompensation);
                OpenCard.WaitFor(() => !card.NextRawFrame().MicroControlReg.ScdRunAutocompensation);

                b.Shutdown(out string _);
                // After Shutdown, DetectorBusy fails with ErrUnitDisconnected rather than
                // returning false.
                Assert.Equal(EnErrorCodes.ErrUnitDisconnected.ToString(), OpenCard.ErrorOf(() => b.DetectorBusy()));
            }
        }

        [Fact]
        public void TheWatchdogResetsTheCardUnlessItIsPinged()
        {
            // A UBolometer that is only constructed, not opened, cannot enable the watchdog and
            // gets ErrHwErr.
            Assert.Equal(EnErrorCodes.ErrHwErr, new UBolometer(OpenCard.Serial).WatchdogEnable(true));
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                // The reset counter is recorded before enabling, so later frames can be compared
                // against it.
                ushort resets = card.NextRawFrame().WatchdogCounter;
                Assert.Equal(EnErrorCodes.ErrNone, b.WatchdogEnable(true));
                Assert.True(b.WatchdogEnabledState);
                b.ReadPropertiesWithoutGainOffset(out CardProperties cp);
                Assert.True(cp.WatchdogEnabled);

                // Six pings 500 ms apart keep the card alive for 3 s without a reset.
                for (int i = 0; i < 6; i++)
                {
                    Thread.Sleep(500);
                    b.WatchdogPing();
                }
                FrameData pinged = card.NextRawFrame();
                Assert.Equal(resets, pinged.WatchdogCounter);
                Assert.True(pinged.WatchdogEnabled);

                // Once pinging stops, the counter must rise by one within 4000 ms.
                OpenCard.WaitFor(() => card.NextRawFrame().WatchdogCounter == resets + 1, 4000);
                Assert.Equal(EnErrorCodes.ErrNone, b.WatchdogEnable(false));
                Assert.False(b.WatchdogEnabledState);
            }
        }

        [Fact]
        public void RawAccessMovesBytesAndPllShiftWritesThePll()
        {
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                var rx = new byte[0];
                byte[] address = BitConverter.GetBytes((int)EnMicroRegs.DetectorTempSetpoint);
                // A write payload is the register address followed by the value's bytes; the read
                // request that follows is the address followed by a ushort byte count of 4.
                Assert.Equal(EnErrorCodes.ErrNone, b.RawWrite(address.Concat(BitConverter.GetBytes(27.75f)).ToArray(), ref rx, 1000));
                Assert.Equal(EnErrorCodes.ErrNone, b.RawRead(address.Concat(BitConverter.GetBytes((ushort)4)).ToArray(), ref rx, 1000));
                Assert.Equal(27.75f, BitConverter.ToSingle(rx, 0));
                // A read at address 60000 fails with ErrComms.
                Assert.Equal(EnErrorCodes.ErrComms, b.RawRead(BitConverter.GetBytes(60000).Concat(BitConverter.GetBytes((ushort)4)).ToArray(), ref rx, 1000));

                // The I2C error counters have a non-zero sum at this point, and ResetI2CErrors
                // brings the sum to zero.
                Assert.NotEqual(0, card.NextRawFrame().I2CStatus.Errors.aU16.Sum(e => e));
                b.ResetI2CErrors();
                Assert.Equal(0, card.NextRawFrame().I2CStatus.Errors.aU16.Sum(e => e));

                b.PllShift(4, -100);
                b.ProxyControlDataThreadReadFromTargetDevice((int)EnFpgaRegs.SysPllDw, out uint shift);
                // The first argument sits at bit 16 and the magnitude in the low bits: 4 << 16 =
                // 0x40000, plus 100 = 0x64, gives 0x40064.
                Assert.Equal(0x40064u, shift);
                b.PllShift(35, 250);
                b.ProxyControlDataThreadReadFromTargetDevice((int)EnFpgaRegs.SysPllDw, out shift);
                b.ProxyControlDataThreadReadFromTargetDevice((int)EnFpgaRegs.SysPllAdd, out byte command);
                b.ProxyControlDataThreadReadFromTargetDevice((int)EnFpgaRegs.SysPllControl, out byte latch);
                // 35 = 32 + 3, and 35 << 16 is the same as (1 << 21) | (3 << 16), so this expected
                // value follows the same layout as the first shift.
                Assert.Equal((3u << 16) | (1u << 21) | 250, shift);
                Assert.Equal(new byte[] { 2, 0 }, new[] { command, latch });
            }
        }

        [Fact]
        public void ProxyMethodsReachTheCard()
        {
            using (var card = new OpenCard())
            {
                UBolometer b = card.Bolometer;
                // This address, 8 bytes past DipProbeEsn, is used as a scratch location for the
                // typed write and read pairs below.
                const int address = (int)EnMicroRegs.DipProbeEsn + 8;
                b.ProxyControlDataWriteTargetDevice(address, (uint)0xA1B2C3D4);
                b.ProxyControlDataThreadReadFromTargetDevice(address, out byte[] bytes);
                Assert.Equal(new byte[] { 0xD4, 0xC3, 0, 0 }, bytes.Take(4));
                b.ProxyControlDataWriteTargetDevice(address, (ushort)0xBEEF);
                b.ProxyControlDataThreadReadFromTargetDevice(address, out ushort u16);
                b.ProxyControlDataWriteTargetDevice(address + 2, (short)-2);
                b.ProxyControlDataThreadReadFromTargetDevice(address + 2, out short s16);
                b.ProxyControlDataWriteTargetDevice(address + 4, 2.5f);
                b.ProxyControlDataThreadReadFromTargetDevice(address + 4, out float f32);
                b.ProxyControlDataWriteTargetDevice(address + 8, (byte)9);
                b.ProxyControlDataThreadReadFromTargetDevice(address + 8, out byte u8);
                Assert.Equal(0, b.ProxyControlDataThreadWriteToCard(address + 9));
                b.ProxyControlDataThreadReadFromTargetDevice(address + 8, out uint u32);
                Assert.Equal(new object[] { (ushort)0xBEEF, (short)-2, 2.5f, (byte)9, 0xFF09u }, new object[] { u16, s16, f32, u8, u32 & 0xFFFF });

                // A return of 0 means success, and FwWord matches the FPGA version given by the
                // card properties.
                Assert.Equal(0, b.ProxyControlDataThreadGetFPGAVersionInfo(out VersionInfo fpga));
                Assert.Equal(0x0710, fpga.FwWord);
                b.ProxyControlDataThreadGetDeviceType(out byte major, out byte minor);
                b.ProxyControlDataThreadReadHwRev(out byte hwRev);
                b.ProxyControlDataThreadReadDetectorSerNum(out string serial);
                b.ProxyControlDataThreadReadBoardTemp(2, out float temperature);
                b.ProxyControlDataThreadReadLiveModulationValues(out float _, out float _, out float resistance, out float _);
                Assert.Equal(new object[] { (byte)1, (byte)2, (byte)2, "UL05251-0417", 0.1f * 298, 12.5f }, new object[] { major, minor, hwRev, serial, temperature, resistance });
                Assert.Equal("1.02.03", b.ProxyControlDataThreadFTDIVersion());
                Assert.Equal("1.00.00", b.ProxyControlDataThreadFTDILibraryVersion());

                Assert.Equal(0, b.ProxyControlDataThreadReadFrameHeader(out byte[] header));
                // The frame header read through the proxy begins with a fixed 4-byte marker.
                Assert.Equal(new byte[] { 0xDE, 0xED, 0xF1, 0xF0 }, header.Take(4));
                var rx = new byte[0];
                // The hardware revision command answers with a single byte.
                Assert.Equal(0, b.ProxyControlDataThreadDoCommand(EnCommands.MtypeHwRev, null, ref rx, out int rxLen, 1000));
                Assert.Equal(1, rxLen);

                // Bytes written to the scratch pad are read back unchanged.
                b.ProxyControlDataWriteScratchPadDevice(new byte[] { 5, 6, 7 }, out string _);
                b.ProxyControlDataReadScratchPadDevice(out byte[] scratch, out string _);
                Assert.Equal(new byte[] { 5, 6, 7 }, scratch);

                Assert.True(b.ProxycbDataThreadPortInfo(OpenCard.Serial));
                FrameData frame = card.NextRawFrame();
                // The data thread's current frame has the same number as the frame just taken from
                // NextRawFrame.
                Assert.Equal(frame.FrameNumber, b.ProxycbDataThreadFrameData().FrameNumber);
            }
        }
    }
}
