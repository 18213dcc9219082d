using System;
using System.IO.Ports;
using System.Threading.Tasks;

namespace SignalGeneratorDrivers
{
    /// <summary>
    /// Drives the generator over a serial port. Limits are fixed constants instead of being
    /// queried.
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
        /// Gets a value indicating whether the device is initialized.
        /// </summary>
        public bool IsInitialized => _serialPort?.IsOpen ?? false;

        /// <summary>
        /// Gets the current frequency in KHz.
        /// </summary>
        public float Frequency => _frequency ?? 0f;

        /// <summary>
        /// Gets the current power level in dBm.
        /// </summary>
        public float Level => _level ?? 0f;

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
        /// The limits are in kHz: 25,000 to 6,000,000. Level runs from -31 to 0.
        /// </summary>
        public float MinFrequency => 25 * 1000;
        
        /// <summary>
        /// Gets the maximum frequency in KHz.
        /// </summary>
        public float MaxFrequency => 6 * 1000 * 1000;
        
        /// <summary>
        /// Gets the minimum power level in dBm.
        /// </summary>
        public float MinLevel => -31;
        
        /// <summary>
        /// Gets the maximum power level in dBm.
        /// </summary>
        public float MaxLevel => 0;

        /// <summary>
        /// Internal serial port.
        /// </summary>
        private SerialPort _serialPort;

        /// <summary>
        /// Internal cache for the emition enabled state.
        /// </summary>
        private bool? _emitionEnabled;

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
                // If no reply comes within 1000 ms, ReadLine throws TimeoutException. The catch
                // below then closes the port and returns false.
                // A port still open from an earlier Initialize is closed first, freeing it.
                Close();
                _serialPort = new SerialPort(comPortName, 115200)
                {
                    ReadTimeout = 1000
                };

                _serialPort.Open();
                // Connectivity test.
                _serialPort.WriteLine("*PING?");
                // ReadLine strips only the SerialPort NewLine, "\n" by default, so a reply ending
                // "\r\n" keeps its "\r".
                if (_serialPort.ReadLine() != "PONG!\r")
                {
                    // The port is closed on a failed handshake so IsInitialized reports false.
                    Close();
                    return false;
                }

                // Turn off buzzer.
                _serialPort.WriteLine("*BUZZER OFF");
                // The device state is unknown on a new connection, so the cache is cleared and
                // Reset writes every value.
                _frequency = _level = null;
                _emitionEnabled = null;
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
            // Runs the blocking Initialize on the thread pool.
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
                {
                    return true;
                }
                
                // Executes the command.
                // If Initialize never ran, _serialPort is null. The resulting exception is caught
                // and reported as false.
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
                if (!forceUpdate && Math.Abs(Level - level) < 0.01)
                {
                    return true;
                }

                // ATT cannot be negative.
                // device level = 0;   attenuator = 0  =  0 dB
                // device level = -31; attenuator = 31 = -31 dB
                // Level is sent as a whole attenuation value. The cast truncates, so -10.7 sends
                // "ATT 10" while -10.7 is cached.
                var attenuation = (int)(-level);
                // Executes the command.
                _serialPort.WriteLine($"ATT {attenuation}");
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
            {
                _serialPort.Close();
            }
        }

        /// <summary>
        /// Sets a value indicating whether the device is emiting.
        /// Unlike the setters, this has no try, so a write failure reaches the caller.
        /// </summary>
        public void SetEmitionEnabled(bool isEnabled, bool forceUpdate)
        {
            // Rejects non-necessary commands.
            if (!forceUpdate && isEnabled == _emitionEnabled)
            {
                return;
            }
            
            // Executes the command.
            _serialPort.WriteLine("OUTP:STAT " + (isEnabled ? "ON" : "OFF"));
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
