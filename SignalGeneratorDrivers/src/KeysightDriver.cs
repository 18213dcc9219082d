using System;
using System.Globalization;
using System.Threading.Tasks;

namespace SignalGeneratorDrivers
{
    /// <summary>
    /// Drives the generator over a TelnetClient connection. Frequency, level and output state are
    /// cached, and writes that would not change them are skipped.
    /// </summary>
    public class KeysightDriver : ISignalGeneratorDriver, IDisposable
    {
        /// <summary>
        /// Internal telnet client.
        /// </summary>
        private readonly TelnetClient _client;

        /// <summary>
        /// Internal cache for the frequency value.
        /// </summary>
        private float? _frequency;

        /// <summary>
        /// Internal cache for the level value.
        /// </summary>
        private float? _level;

        /// <summary>
        /// Internal cache for the emition enabled state.
        /// </summary>
        private bool? _emitionEnabled;

        /// <summary>
        /// Gets a value indicating whether the device is initialized.
        /// </summary>
        public bool IsInitialized => _client.IsOpen;

        /// <summary>
        /// Gets the current frequency in KHz.
        /// </summary>
        public float Frequency => _frequency ?? 0f;

        /// <summary>
        /// Gets the current power level in dBm.
        /// </summary>
        public float Level => _level ?? 0f;

        /// <summary>
        /// Gets the minimum frequency in KHz.
        /// </summary>
        public float MinFrequency { get; private set; }
        
        /// <summary>
        /// Gets the maximum frequency in KHz.
        /// </summary>
        public float MaxFrequency { get; private set; }
        
        /// <summary>
        /// Gets the minimum power level in dBm.
        /// </summary>
        public float MinLevel { get; private set; }
        
        /// <summary>
        /// Gets the maximum power level in dBm.
        /// </summary>
        public float MaxLevel { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the device is emiting.
        /// </summary>
        public bool EmitionEnabled
        {
            // Before any command has been sent the state is unknown, and it reads as off.
            get => _emitionEnabled ?? false;
            set => SetEmitionEnabled(value, false);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public KeysightDriver()
        {
            _client = new TelnetClient();
        }

        /// <summary>
        /// Initializes the device connection.
        /// </summary>
        public bool Initialize(string address)
        {
            try
            {
                // If the connection fails, IsOpen stays false, so the first Read throws and
                // Initialize returns false.
                _client.Open(address);
                // Divided by 1000 so the limits are in the kHz unit SetFrequency sends. A reply of
                // 250000 gives 250.
                MinFrequency = Read("FREQ? MIN")/1000;
                MaxFrequency = Read("FREQ? MAX")/1000;
                MinLevel = Read("POW? MIN");
                MaxLevel = Read("POW? MAX");
                // Reset comes after the limits are read because it sets frequency and level to
                // MinFrequency and MinLevel. The device state is unknown on a new connection, so
                // the cache is cleared and Reset writes every value.
                _frequency = _level = null;
                _emitionEnabled = null;
                Reset();

                return true;
            }
            catch (Exception)
            {
                // Any failure, including an unparsable reply, closes the connection and reports
                // false.
                Close();
                return false;
            }
        }

        /// <summary>
        /// Initializes the device connection.
        /// </summary>
        public async Task<bool> InitializeAsync(string address)
        {
            try
            {
                await _client.OpenAsync(address).ConfigureAwait(false);
                MinFrequency = await ReadAsync("FREQ? MIN").ConfigureAwait(false) / 1000;
                MaxFrequency = await ReadAsync("FREQ? MAX").ConfigureAwait(false) / 1000;
                MinLevel = await ReadAsync("POW? MIN").ConfigureAwait(false);
                MaxLevel = await ReadAsync("POW? MAX").ConfigureAwait(false);
                // Reset sends its commands synchronously even in the async path.
                _frequency = _level = null;
                _emitionEnabled = null;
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
        /// Resets the device.
        /// </summary>
        public void Reset()
        {
            // Output goes off before frequency and level change. The setters are not forced, so
            // values already cached send nothing.
            EmitionEnabled = false;
            this.SetFrequency(MinFrequency);
            this.SetLevel(MinLevel);
        }

        /// <summary>
        /// Sends the read request to the device and gets the float result.
        /// </summary>
        private float Read(string request)
        {
            _client.WriteLine(request);
            var response = _client.Read();
            // The reply is parsed with the invariant culture because the instrument always answers
            // with a '.' decimal separator; a local culture using ',' would misread it.
            return float.Parse(response, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets a value indicating whether the device is emiting.
        /// </summary>
        public void SetEmitionEnabled(bool isEnabled, bool forceUpdate)
        {
            // Rejects non-necessary commands.
            // _emitionEnabled is null until the first write, so the first call always sends, even
            // without forceUpdate.
            if (!forceUpdate && isEnabled == _emitionEnabled)
            {
                return;
            }
            
            // Executes the command.
            _client.WriteLine($"OUTP {(isEnabled ? 1 : 0)}");
            // Updates the cached state.
            _emitionEnabled = isEnabled;
        }

        /// <summary>
        /// Sends the read request to the device and gets the float result.
        /// </summary>
        private async Task<float> ReadAsync(string request)
        {
            await _client.WriteLineAsync(request).ConfigureAwait(false);
            var response = await _client.ReadAsync().ConfigureAwait(false);
            // A null reply at end of stream makes float.Parse throw, which the Initialize catch
            // turns into false.
            return float.Parse(response, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets the device frequency in KHz.
        /// </summary>
        public bool SetFrequency(float frequencyKhz, bool forceUpdate)
        {
            // Only send errors are caught; the value is not checked against MinFrequency or
            // MaxFrequency.
            try
            {
                // Rejects non-necessary commands.
                // Frequency reads 0 before any write. With a cached 1000, a request of 1000.6
                // sends nothing and the cache stays 1000.
                if (!forceUpdate && Math.Abs(frequencyKhz - Frequency) < 1)
                {
                    return true;
                }
                
                // Executes the command.
                // The cast truncates: 1000.9 is sent as "FREQ 1000KHZ" while 1000.9 is cached.
                _client.WriteLine($"FREQ {(int)frequencyKhz}KHZ");
                // Updates the cached frequency value.
                // The cache is updated only after the write succeeds. A throw keeps the old value.
                _frequency = frequencyKhz;
                return true;
            }
            catch (Exception)
            {
                // On failure the cache keeps its previous value, so a retry is not skipped.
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
                // The tolerance is 0.01. Level reads 0 before any write, so a first request of 0
                // sends nothing.
                if (!forceUpdate && Math.Abs(Level - level) < 0.01)
                {
                    return true;
                }
                
                // Executes the command.
                // Two decimals with invariant formatting: -10.5 is sent as "POW -10.50DBM".
                _client.WriteLine("POW " + level.ToString("N2", CultureInfo.InvariantCulture) + "DBM");
                // Updates the cached level value.
                _level = level;
                // Levels are sent with two decimals, matching the 0.01 dB threshold used to skip
                // repeats.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the connection to the device.
        /// </summary>
        public void Close()
        {
            if (_client.IsOpen)
            {
                _client.Close();
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Dispose closes the link but does not clear the cached values.
            _client?.Dispose();
        }
    }
}
