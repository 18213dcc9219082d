using System;
using System.Collections.Generic;

namespace DspDataModel.Storages
{
    /// <summary>
    /// The radio sources heard so far; handed in by the caller.
    /// </summary>
    public interface IRadioSourceStorage
    {
        IEnumerable<IRadioSource> GetRadioSources();
    }

    public interface IRadioSource
    {
        float FrequencyKhz { get; }

        float CentralFrequencyKhz { get; }

        float Amplitude { get; }

        float Direction { get; }

        /// <summary>
        /// How long the source has been broadcasting.
        /// </summary>
        TimeSpan BroadcastTimeSpan { get; }

        DateTime LastActiveTime();

        float GetIntersectionBandwidth();
    }
}
