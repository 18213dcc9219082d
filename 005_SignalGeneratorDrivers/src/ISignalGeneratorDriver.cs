using System;
using System.Threading.Tasks;

namespace SignalGeneratorDrivers
{
    /// <summary>
    /// Frequencies are in kHz. A set call returns true when the value was already cached or was
    /// written, and false on failure.
    /// </summary>
    public interface ISignalGeneratorDriver : IDisposable
    {
        bool IsInitialized { get; }
        
        float Frequency { get; }
        
        float Level { get; }

        bool EmitionEnabled { get; set; }

        float MinFrequency { get; }
        
        float MaxFrequency { get; }
        
        float MinLevel { get; }
        
        float MaxLevel { get; }

        /// <summary>
        /// KeysightDriver treats the argument as a host name. Sg6000Driver treats it as a serial
        /// port name.
        /// </summary>
        bool Initialize(string comPortName);

        Task<bool> InitializeAsync(string comPortName);

        void Reset();

        bool SetFrequency(float frequencyKhz, bool forceUpdate);

        bool SetLevel(float level, bool forceUpdate);

        void Close();
        
        void SetEmitionEnabled(bool isEnabled, bool forceUpdate);
    }
}
