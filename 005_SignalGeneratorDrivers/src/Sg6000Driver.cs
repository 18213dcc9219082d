using System;
using System.IO.Ports;
using System.Threading.Tasks;

namespace SignalGeneratorDrivers
{
    /// <summary>
    /// Drives the generator over a serial port. Limits are fixed constants instead of being
    /// queried.
    /// </summary>
    public class Sg6000Driver : ISignalGeneratorDriver
    {
        private float? _frequency;
        private float? _level;
        public bool IsInitialized => _serialPort?.IsOpen ?? false;

        public float Frequency => _frequency ?? 0f;

        public float Level => _level ?? 0f;

        public bool EmitionEnabled
        {
            get => _emitionEnabled ?? false;
            set => SetEmitionEnabled(value, false);
        }

        /// <summary>
        /// The limits are in kHz: 25,000 to 6,000,000. Level runs from -31 to 0.
        /// </summary>
        public float MinFrequency => 25 * 1000;
        
        public float MaxFrequency => 6 * 1000 * 1000;
        
        public float MinLevel => -31;
        
        public float MaxLevel => 0;

        private SerialPort _serialPort;
        private bool? _emitionEnabled;

        public bool Initialize(string comPortName)
        {
            try
            {
                // If no reply comes within 1000 ms, ReadLine throws TimeoutException. The catch
                // below then closes the port and returns false.
                _serialPort = new SerialPort(comPortName, 115200)
                {
                    ReadTimeout = 1000
                };

                _serialPort.Open();
                _serialPort.WriteLine("*PING?");
                // ReadLine strips only the SerialPort NewLine, "\n" by default, so a reply ending
                // "\r\n" keeps its "\r".
                if (_serialPort.ReadLine() != "PONG!\r")
                {
                    // The port is closed on a failed handshake so IsInitialized reports false.
                    Close();
                    return false;
                }

                _serialPort.WriteLine("*BUZZER OFF");
                Reset();

                return true;
            }
            catch (Exception)
            {
                Close();
                return false;
            }
        }

        public async Task<bool> InitializeAsync(string comPortName)
        {
            // Runs the blocking Initialize on the thread pool.
            return await Task.Run(() => Initialize(comPortName));
        }

        public void Reset()
        {
            EmitionEnabled = false;
            this.SetFrequency(MinFrequency);
            this.SetLevel(MinLevel);
        }


        public bool SetFrequency(float frequencyKhz, bool forceUpdate)
        {
            try
            {
                if (!forceUpdate && Math.Abs(frequencyKhz - Frequency) < 1)
                {
                    return true;
                }
                
                // If Initialize never ran, _serialPort is null. The resulting exception is caught
                // and reported as false.
                _serialPort.WriteLine($"FREQ:CW {(int)frequencyKhz}KHZ");
                _frequency = frequencyKhz;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool SetLevel(float level, bool forceUpdate)
        {
            try
            {
                if (!forceUpdate && Math.Abs(Level - level) < 0.01)
                {
                    return true;
                }

                // Level is sent as a whole attenuation value. The cast truncates, so -10.7 sends
                // "ATT 10" while -10.7 is cached.
                var attenuation = (int)(-level);
                _serialPort.WriteLine($"ATT {attenuation}");
                _level = level;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Close()
        {
            if (_serialPort?.IsOpen ?? false)
            {
                _serialPort.Close();
            }
        }

        /// <summary>
        /// Unlike the setters, this has no try, so a write failure reaches the caller.
        /// </summary>
        public void SetEmitionEnabled(bool isEnabled, bool forceUpdate)
        {
            if (!forceUpdate && isEnabled == _emitionEnabled)
            {
                return;
            }
            
            _serialPort.WriteLine("OUTP:STAT " + (isEnabled ? "ON" : "OFF"));
            _emitionEnabled = isEnabled;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
