using System;
using System.IO.Ports;
using System.Threading.Tasks;

namespace SignalGeneratorDrivers
{
    /// <summary>
    /// Drives the compact generator over a serial port; its limits are fixed rather than queried.
    /// </summary>
    public class Sg6000Driver : ISignalGeneratorDriver, IDisposable
    {
        /// <summary>
        /// Internal cache for the frequency value.
        /// </summary>
        private float? _frequency;

        /// <summary>
        /// Internal cache for the level value.
        /// </summary>
        private float? _level;

        /// <summary>
        /// Internal serial port.
        /// </summary>
        private SerialPort _serialPort;


        /// <summary>
        /// Internal cache for the emition enabled state.
        /// </summary>
        private bool? _emitionEnabled;


        /// <summary>
        /// Gets a value indicating whether the device is initialized.
        /// </summary>
        public bool IsInitialized => _serialPort?.IsOpen ?? false;


        /// <summary>
        /// Gets the current frequency in KHz.
        /// </summary>
        public float Frequency => _frequency ?? 0;


        /// <summary>
        /// Gets the current power level in dBm.
        /// </summary>
        public float Level => _level ?? 0;


        /// <summary>
        /// Gets or sets a value indicating whether the device is emiting.
        /// </summary>
        public bool EmitionEnabled
        {
            get => _emitionEnabled ?? false;
            set => SetEmitionEnabled(value, false);
        }


        /// <summary>
        /// Gets the minimum frequency in KHz.
        /// </summary>
        public float MinFrequency { get; } = 25e3f;

        /// <summary>
        /// Gets the maximum frequency in KHz.
        /// </summary>
        public float MaxFrequency { get; } = 6e6f;

        /// <summary>
        /// Gets the minimum power level in dBm.
        /// </summary>
        public float MinLevel { get; } = -31f;

        /// <summary>
        /// Gets the maximum power level in dBm.
        /// </summary>
        public float MaxLevel { get; } = 0f;


        public Sg6000Driver()
        {
        }


        /// <summary>
        /// Initializes the device connection.
        /// </summary>
        public bool Initialize(string comPortName)
        {
            try
            {
                // A read timeout of 1000 ms bounds the wait for the ping reply, so a silent port
                // fails with a TimeoutException instead of hanging.
                _serialPort = new SerialPort(comPortName, 115200) { ReadTimeout = 1000 };
                _serialPort.Open();

                // Connectivity test.
                _serialPort.WriteLine("*PING?");
                // ReadLine splits on "\n" by default, so the device's "\r" is still part of the
                // reply and the comparison includes it.
                if (_serialPort.ReadLine() != "PONG!\r")
                {
                    // The port is closed on a failed handshake so a later Initialize can open it
                    // again.
                    Close();
                    return false;
                }

                // Turn off buzzer.
                _serialPort.WriteLine("*BUZZER OFF");

                // Reset device.
                Reset();
                return true;
            }
            catch (Exception)
            {
                Close();
                return false;
            }
        }

        /// <summary>
        /// Initializes the device connection.
        /// </summary>
        public async Task<bool> InitializeAsync(string comPortName)
        {
            // Initialize is blocking serial I/O, so it runs on the thread pool.
            return await Task.Run(() => Initialize(comPortName));
        }


        /// <summary>
        /// Resets the device.
        /// </summary>
        public void Reset()
        {
            EmitionEnabled = false;
            this.SetFrequency(MinFrequency);
            // MinLevel of -31 becomes attenuator 31 through SetLevel.
            this.SetLevel(MinLevel);
        }


        /// <summary>
        /// Sets the device frequency in KHz.
        /// </summary>
        public bool SetFrequency(float frequencyKhz, bool forceUpdate)
        {
            try
            {
                // Rejects non-necessary commands.
                if (!forceUpdate && Math.Abs(frequencyKhz - Frequency) < 1)
                    return true;

                // Executes the command.
                _serialPort.WriteLine($"FREQ:CW {(int)frequencyKhz}KHZ");

                // Updates the cached frequency value.
                _frequency = frequencyKhz;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the device power level in dBm.
        /// </summary>
        public bool SetLevel(float level, bool forceUpdate)
        {
            try
            {
                // Rejects non-necessary commands.
                if (!forceUpdate && Math.Abs(Level - level) < 1e-2)
                    return true;

                // ATT cannot be negative.
                // device level = 0;   attenuator = 0  =  0 dB
                // device level = -31; attenuator = 31 = -31 dB
                var attenuator = (int)-level;

                // Executes the command.
                _serialPort.WriteLine($"ATT {attenuator}");

                // Updates the cached level value.
                _level = level;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the serial port.
        /// </summary>
        public void Close()
        {
            // The port may never have been created if Initialize was not called.
            if (_serialPort?.IsOpen ?? false)
                _serialPort.Close();
        }

        /// <summary>
        /// Sets a value indicating whether the device is emiting.
        /// </summary>
        public void SetEmitionEnabled(bool isEnabled, bool forceUpdate)
        {
            // Rejects non-necessary commands.
            if (!forceUpdate && isEnabled == _emitionEnabled)
                return;

            // Executes the command.
            _serialPort.WriteLine($"OUTP:STAT {(isEnabled ? "ON" : "OFF")}");

            // Updates the cached state.
            _emitionEnabled = isEnabled;
        }


        /// <inheritdoc />
        public void Dispose()
        {
            Close();
        }
    }
}
