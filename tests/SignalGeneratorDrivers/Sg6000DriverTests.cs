/*
 * Tests the serial driver against a CompactGenerator stub reached through its Path, checking
 * device state or the exact commands recorded after Initialize's ping, buzzer-off and reset. The
 * cases cover mapping a level to an attenuation, skipping unchanged cached values, resending the
 * reset to a new device after Close, and a port that never answers.
 */
using System.Linq;
using System.Threading.Tasks;
using SignalGeneratorDrivers;
using Stubs;
using Xunit;

namespace Tests.SignalGeneratorDrivers
{
    [Collection("Generators")]
    public class Sg6000DriverTests
    {
        // Commands Initialize sends: ping, buzzer off, then Reset.
        private const int InitCommands = 5;

        [Fact]
        public async Task DrivesCompactGeneratorOverSerial()
        {
            using var device = new CompactGenerator();
            var driver = new Sg6000Driver();

            Assert.True(await driver.InitializeAsync(device.Path));
            device.WaitCommands(InitCommands);
            Assert.Equal((false, 25000, 31, false), (device.BuzzerOn, device.FrequencyKhz, device.Attenuation, device.Output));

            Assert.True(driver.SetFrequency(100000));
            // The test expects -10.7 dBm to become attenuation 10, so the fraction is dropped
            // rather than rounded to 11.
            Assert.True(driver.SetLevel(-10.7f));
            driver.EmitionEnabled = true;
            device.WaitCommands(InitCommands + 3);
            Assert.Equal((100000, 10, true), (device.FrequencyKhz, device.Attenuation, device.Output));

            driver.Dispose();
            Assert.False(driver.IsInitialized);
        }

        [Fact]
        public void CachedValuesSendNothingUnlessForced()
        {
            using var device = new CompactGenerator();
            using var driver = new Sg6000Driver();
            Assert.True(driver.Initialize(device.Path));

            driver.Reset();
            // This is 0.005 dB away from the cached -31, so nothing is sent, yet the call still
            // returns true.
            Assert.True(driver.SetLevel(-31.005f));
            Assert.True(driver.SetFrequency(25000, true));
            Assert.True(driver.SetLevel(-31, true));
            driver.SetEmitionEnabled(false, true);

            Assert.Equal(new[] { "FREQ:CW 25000KHZ", "ATT 31", "OUTP:STAT OFF" }, device.WaitCommands(InitCommands + 3).Skip(InitCommands));
        }

        [Fact]
        public void InitializeAfterClose_ResetsTheNewDeviceDespiteTheCache()
        {
            using var driver = new Sg6000Driver();
            using (var first = new CompactGenerator())
            {
                Assert.True(driver.Initialize(first.Path));
                driver.Close();
            }

            using var device = new CompactGenerator();
            // The cache still holds the first device's reset values, yet the expected list shows
            // the full reset reaching the new device.
            Assert.True(driver.Initialize(device.Path));
            Assert.Equal(new[] { "*PING?", "*BUZZER OFF", "OUTP:STAT OFF", "FREQ:CW 25000KHZ", "ATT 31" },
                device.WaitCommands(InitCommands));
        }

        [Fact]
        public void SilentPort_InitializeFailsAndLeavesPortClosed()
        {
            // A silent stub never answers the ping, so Initialize fails, and later forced sets
            // return false with Frequency left at 0.
            using var device = new CompactGenerator(silent: true);
            using var driver = new Sg6000Driver();

            Assert.False(driver.Initialize(device.Path));
            Assert.False(driver.IsInitialized);
            Assert.False(driver.SetFrequency(100000, true));
            Assert.Equal(0f, driver.Frequency);
        }
    }
}
