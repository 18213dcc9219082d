using System;
using System.Globalization;
using System.Threading.Tasks;

namespace SignalGeneratorDrivers
{
    /// <summary>
    /// Drives the generator over a TelnetClient connection. Frequency, level and output state are
    /// cached, and writes that would not change them are skipped.
    /// </summary>
    public class KeysightDriver : ISignalGeneratorDriver
    {
        private readonly TelnetClient _client;
        private float? _frequency;
        private float? _level;
        private bool? _emitionEnabled;

        public bool IsInitialized => _client.IsOpen;

        public float Frequency => _frequency ?? 0f;

        public float Level => _level ?? 0f;

        public float MinFrequency { get; private set; }
        
        public float MaxFrequency { get; private set; }
        
        public float MinLevel { get; private set; }
        
        public float MaxLevel { get; private set; }

        public bool EmitionEnabled
        {
            get => _emitionEnabled ?? false;
            set => SetEmitionEnabled(value, false);
        }

        public KeysightDriver()
        {
            _client = new TelnetClient();
        }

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
                // MinFrequency and MinLevel.
                Reset();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> InitializeAsync(string address)
        {
            try
            {
                await _client.OpenAsync(address).ConfigureAwait(false);
                MinFrequency = await ReadAsync("FREQ? MIN").ConfigureAwait(false) / 1000;
                MaxFrequency = await ReadAsync("FREQ? MAX").ConfigureAwait(false) / 1000;
                MinLevel = await ReadAsync("POW? MIN").ConfigureAwait(false);
                MaxLevel = await ReadAsync("POW? MAX").ConfigureAwait(false);
                Reset();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Reset()
        {
            // Output goes off before frequency and level change. The setters are not forced, so
            // values already cached send nothing.
            EmitionEnabled = false;
            this.SetFrequency(MinFrequency);
            this.SetLevel(MinLevel);
        }

        private float Read(string request)
        {
            _client.WriteLine(request);
            var response = _client.Read();
            return float.Parse(response, CultureInfo.InvariantCulture);
        }

        public void SetEmitionEnabled(bool isEnabled, bool forceUpdate)
        {
            // _emitionEnabled is null until the first write, so the first call always sends, even
            // without forceUpdate.
            if (!forceUpdate && isEnabled == _emitionEnabled)
            {
                return;
            }
            
            _client.WriteLine($"OUTP {(isEnabled ? 1 : 0)}");
            _emitionEnabled = isEnabled;
        }

        private async Task<float> ReadAsync(string request)
        {
            await _client.WriteLineAsync(request).ConfigureAwait(false);
            var response = await _client.ReadAsync().ConfigureAwait(false);
            return float.Parse(response, CultureInfo.InvariantCulture);
        }

        public bool SetFrequency(float frequencyKhz, bool forceUpdate)
        {
            try
            {
                // Frequency reads 0 before any write. With a cached 1000, a request of 1000.6
                // sends nothing and the cache stays 1000.
                if (!forceUpdate && Math.Abs(frequencyKhz - Frequency) < 1)
                {
                    return true;
                }
                
                // The cast truncates: 1000.9 is sent as "FREQ 1000KHZ" while 1000.9 is cached.
                _client.WriteLine($"FREQ {(int)frequencyKhz}KHZ");
                // The cache is updated only after the write succeeds. A throw keeps the old value.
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
                // The tolerance is 0.01. Level reads 0 before any write, so a first request of 0
                // sends nothing.
                if (!forceUpdate && Math.Abs(Level - level) < 0.01)
                {
                    return true;
                }
                
                // Two decimals with invariant formatting: -10.5 is sent as "POW -10.50DBM".
                _client.WriteLine("POW " + level.ToString("N2", CultureInfo.InvariantCulture) + "DBM");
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
            if (_client.IsOpen)
            {
                _client.Close();
            }
        }

        public void Dispose()
        {
            _client?.Dispose();
        }
    }
}
