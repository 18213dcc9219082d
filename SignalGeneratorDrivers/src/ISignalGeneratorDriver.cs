using System;
using System.Threading.Tasks;

namespace SignalGeneratorDrivers
{
    /// <summary>
    /// Common contract for both generators: frequencies are in kHz and levels in dBm, and setters
    /// skip values matching the cache unless forceUpdate is set. A set call returns true when the
    /// value was already cached or was written, and false on failure.
    /// </summary>
    public interface ISignalGeneratorDriver : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether the device is initialized.
        /// </summary>
        bool IsInitialized { get; }
        
        /// <summary>
        /// Gets the current frequency in KHz.
        /// </summary>
        float Frequency { get; }
        
        /// <summary>
        /// Gets the current power level in dBm.
        /// </summary>
        float Level { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the device is emiting.
        /// </summary>
        bool EmitionEnabled { get; set; }

        /// <summary>
        /// Gets the minimum frequency in KHz.
        /// </summary>
        float MinFrequency { get; }
        
        /// <summary>
        /// Gets the maximum frequency in KHz.
        /// </summary>
        float MaxFrequency { get; }
        
        /// <summary>
        /// Gets the minimum power level in dBm.
        /// </summary>
        float MinLevel { get; }
        
        /// <summary>
        /// Gets the maximum power level in dBm.
        /// </summary>
        float MaxLevel { get; }

        /// <summary>
        /// Initializes the device connection.
        /// KeysightDriver treats the argument as a host name. Sg6000Driver treats it as a serial
        /// port name.
        /// </summary>
        bool Initialize(string comPortName);

        /// <summary>
        /// Initializes the device connection.
        /// </summary>
        Task<bool> InitializeAsync(string comPortName);

        /// <summary>
        /// Resets the device.
        /// </summary>
        void Reset();

        /// <summary>
        /// Sets the device frequency in KHz.
        /// </summary>
        bool SetFrequency(float frequencyKhz, bool forceUpdate);

        /// <summary>
        /// Sets the device power level in dBm.
        /// </summary>
        bool SetLevel(float level, bool forceUpdate);

        /// <summary>
        /// Closes the connection to the device.
        /// </summary>
        void Close();
        
        /// <summary>
        /// Sets a value indicating whether the device is emiting.
        /// </summary>
        void SetEmitionEnabled(bool isEnabled, bool forceUpdate);
    }
}
