/*
 * Tests the TCP driver against a BenchGenerator stub that records every command it receives. Each
 * test connects to the loopback host and lets Initialize read the four limits and reset the
 * device. It then checks either the driver's reported values or the exact command strings the stub
 * saw. WaitCommands blocks until a given count of commands has arrived and returns them, so the
 * tests count commands rather than sleep.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SignalGeneratorDrivers;
using Stubs;
using Xunit;

namespace Tests.SignalGeneratorDrivers
{
    [Collection("Generators")]
    public class KeysightDriverTests
    {
        private const string Host = "127.0.0.1";

        // Commands Initialize sends: four limit queries, then Reset.
        private const int InitCommands = 7;

        /// <summary>
        /// The tests expect the driver to report the frequency limits as 250 and 6e6, a factor of
        /// 1000 below these arguments, while the level limits -130 and 20 come back unchanged.
        /// </summary>
        private static BenchGenerator StartDevice() => new BenchGenerator(250000, 6e9, -130, 20);

        [Fact]
        public void DrivesBenchGeneratorOverTcp()
        {
            using var device = StartDevice();
            using var driver = new KeysightDriver();

            Assert.True(driver.Initialize(Host));
            Assert.Equal((250f, 6e6f, -130f, 20f), (driver.MinFrequency, driver.MaxFrequency, driver.MinLevel, driver.MaxLevel));
            // Waiting for all seven commands avoids reading device state before Reset has landed;
            // afterwards the device sits at the minimum frequency and level with output off.
            device.WaitCommands(InitCommands);
            Assert.Equal((250, -130f, false), (device.FrequencyKhz, device.LevelDbm, device.Output));

            Assert.True(driver.SetFrequency(100000));
            Assert.True(driver.SetLevel(-10.5f));
            driver.EmitionEnabled = true;
            // Three more commands: one per setter plus one for enabling output.
            device.WaitCommands(InitCommands + 3);
            Assert.Equal((100000, -10.5f, true), (device.FrequencyKhz, device.LevelDbm, device.Output));
        }

        [Fact]
        public async Task InitializeAsync_ReadsLimitsAndResets()
        {
            using var device = StartDevice();
            using var driver = new KeysightDriver();

            Assert.True(await driver.InitializeAsync(Host).WaitAsync(TimeSpan.FromSeconds(10)));

            Assert.Equal((250f, 6e6f, -130f, 20f), (driver.MinFrequency, driver.MaxFrequency, driver.MinLevel, driver.MaxLevel));
            // Reset's three commands follow the queries: output off first, then frequency and
            // level at the limits just read.
            Assert.Equal(new[] { "FREQ? MIN", "FREQ? MAX", "POW? MIN", "POW? MAX", "OUTP 0", "FREQ 250KHZ", "POW -130.00DBM" },
                device.WaitCommands(InitCommands));
        }

        [Fact]
        public void CachedValuesSendNothingUnlessForced()
        {
            using var device = StartDevice();
            using var driver = new KeysightDriver();
            Assert.True(driver.Initialize(Host));

            // Reset after Initialize finds every value cached; under 1 kHz counts as unchanged.
            driver.Reset();
            // Returns true even though nothing is sent.
            Assert.True(driver.SetFrequency(250.5f));
            Assert.True(driver.SetFrequency(250, true));
            Assert.True(driver.SetLevel(-130, true));
            driver.SetEmitionEnabled(false, true);

            Assert.Equal(new[] { "FREQ 250KHZ", "POW -130.00DBM", "OUTP 0" }, device.WaitCommands(InitCommands + 3).Skip(InitCommands));
        }

        [Fact]
        public async Task WithNothingListening_InitializeFailsAndSettersReportFalse()
        {
            using var driver = new KeysightDriver();

            Assert.False(driver.Initialize(Host));
            Assert.False(await driver.InitializeAsync(Host));
            Assert.False(driver.IsInitialized);
            Assert.False(driver.SetFrequency(1000, true));
            // The failed forced set leaves the cached frequency at its initial 0.
            Assert.Equal(0f, driver.Frequency);
        }

        [Fact]
        public void CloseAndDispose_EndTheConnection()
        {
            using var device = StartDevice();
            var driver = new KeysightDriver();
            Assert.True(driver.Initialize(Host));

            driver.Close();
            Assert.False(driver.IsInitialized);
            // After Close a forced set fails and the level stays at -130 from the reset.
            Assert.False(driver.SetLevel(-20, true));
            Assert.Equal(-130f, driver.Level);

            Assert.True(driver.Initialize(Host));
            driver.Dispose();
            Assert.False(driver.IsInitialized);
        }
    }
}
