using System;
using System.Globalization;
using System.Threading.Tasks;

namespace SignalGeneratorDrivers
{
    /// <summary>
    /// Drives a bench generator over the TCP text-command link; frequency, level and output state
    /// are cached so repeated settings send nothing.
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
        public float Frequency => _frequency ?? 0;


        /// <summary>
        /// Gets the current power level in dBm.
        /// </summary>
        public float Level => _level ?? 0;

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
                // Open returns false instead of throwing on connection failure, so a failed
                // connect surfaces here only when the first Read throws because the link is not
                // open.
                _client.Open(address);
                // The instrument reports frequency in Hz; dividing by 1000 gives the kHz used
                // everywhere else, e.g. 250000 becomes 250.
                MinFrequency = Read("FREQ? MIN") / 1000;
                MaxFrequency = Read("FREQ? MAX") / 1000;
                MinLevel = Read("POW? MIN");
                MaxLevel = Read("POW? MAX");
                // Reset runs after the limits are read because it tunes to MinFrequency and
                // MinLevel; before that both are still 0.
                Reset();
                return true;
            }
            catch (Exception)
            {
                // Any failure, including an unparsable reply, reports false and leaves the client
                // in whatever state it reached.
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
                Reset();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Resets the device.
        /// </summary>
        public void Reset()
        {
            // Output is switched off before retuning so the frequency and level changes are not
            // emitted.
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
            // The reply is parsed with the invariant culture because the instrument always answers
            // with a '.' decimal separator; a local culture using ',' would misread it.
            return float.Parse(_client.Read(), CultureInfo.InvariantCulture);
        }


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
        /// Sets a value indicating whether the device is emiting.
        /// </summary>
        public void SetEmitionEnabled(bool isEnabled, bool forceUpdate)
        {
            // Rejects non-necessary commands.
            if (!forceUpdate && isEnabled == _emitionEnabled)
                return;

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
            // A null reply at end of stream makes float.Parse throw, which the Initialize catch
            // turns into false.
            return float.Parse(await _client.ReadAsync().ConfigureAwait(false), CultureInfo.InvariantCulture);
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
                if (!forceUpdate && Math.Abs(frequencyKhz - Frequency) < 1)
                    return true;

                // Executes the command.
                _client.WriteLine($"FREQ {(int)frequencyKhz}KHZ");

                // Updates the cached frequency value.
                _frequency = frequencyKhz;
                // The comparison treats changes under 1 kHz as no change, and before the first set
                // the cache reads as 0, so a request for 0.5 kHz is skipped.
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
                if (!forceUpdate && Math.Abs(Level - level) < 1e-2)
                    return true;

                // Executes the command.
                _client.WriteLine($"POW {level.ToString("N2", CultureInfo.InvariantCulture)}DBM");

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
                _client.Close();
        }


        /// <inheritdoc />
        public void Dispose()
        {
            // Dispose closes the link but does not clear the cached values.
            _client?.Dispose();
        }
    }
}
