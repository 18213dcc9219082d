namespace DataProcessor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Correlator;
    using SignalModulation = DllDefineModulation.DefineModulationType.ModulationType;
    using DspDataModel;
    using DspDataModel.Correlator;
    using DspDataModel.Data;
    using DspDataModel.DataProcessor;
    using Settings;
    using SharpExtensions;

    /// <inheritdoc />
    public class DataProcessor : IDataProcessor
    {
        /// <summary>
        /// Коррелятор
        /// </summary>
        private readonly PhaseCorrelator _correlator;

        /// <summary>
        /// Инициализация
        /// </summary>
        public DataProcessor()
            : this(Config.Instance.CalibrationSettings.RadioPathTableFilename)
        {
        }

        /// <summary>
        /// Инициализация
        /// </summary>
        /// <param name="radioPathTableFilename">Имя файла таблицы радиотрасс</param>
        public DataProcessor(string radioPathTableFilename)
        {
            _correlator = new PhaseCorrelator(radioPathTableFilename, null);
        }

        /// <inheritdoc />
        public void ReloadRadioPathTable(string radioPathTableFilename)
        {
            _correlator.ReloadRadioPathTable(radioPathTableFilename);
        }

        /// <inheritdoc />
        public void SetCorrelationType(int type)
        {
            _correlator.CorrelationProviderType = (PhaseCorrelator.CorrelationType)type;
        }

        /// <inheritdoc />
        public IPhaseCorrelator PhaseCorrelator => _correlator;

        /// <inheritdoc />
        public IScanReadTimer ScanReadTimer { get; set; }

        /// <inheritdoc />
        public ProcessResult GetSignals(IDataScan dataScan, ScanProcessConfig config)
        {
            // Direction finding is the only path that fills angle, correlation and phases; the
            // plain path leaves them zero or null and returns no sub-scan signals.
            return config.UseDirectionFinding ? GetSignalsWithDirectionFinding(dataScan, config)
                                              : GetSignals(dataScan, config.Threshold, config.FrequencyRanges);
        }

        /// <summary>
        /// Определение сигналов в скане
        /// </summary>
        /// <param name="dataScan">Скан</param>
        /// <param name="threshold">Порог обнаружения</param>
        /// <param name="frequencyRanges">Диапазоны обнаружения сигналов</param>
        /// <returns>Найденные сигналы</returns>
        private ProcessResult GetSignals(IDataScan dataScan, float threshold, IReadOnlyList<FrequencyRange> frequencyRanges)
        {
            /*
             * Цикл по диапазонам обнаружения сигналов (возможно, достаточно одного)
             */
            var ranges = GetSignalRanges(dataScan, threshold, frequencyRanges);
            var signals = new List<ISignal>();
            foreach (var range in ranges)
            {
                float amplitude, frequency;
                GetAmplitudeAndFrequency(dataScan, range, out amplitude, out frequency);

                var frequencyKhz = Utilities.GetFrequencyKhz(dataScan.BandNumber, range.CentralPointNumber);
                var signalModulation = GetSignalModulation(dataScan, threshold, range);

                var (duration, presence) = GetSignalEmitDuration(dataScan, range, threshold);

                var s = new Signal(
                    frequency,
                    frequencyKhz,
                    0,
                    0,
                    CalculateBandwidth(dataScan, threshold, range),
                    amplitude,
                    0,
                    0,
                    0,
                    presence,
                    null,
                    signalModulation,
                    duration);

                signals.Add(s);
            }

            return new ProcessResult(signals, null);
        }

        /// <summary>
        /// Рассчитать ширину сигнала
        /// </summary>
        /// <param name="dataBand">Скан, содержащий сигнал</param>
        /// <param name="threshold">Порог обнаружения</param>
        /// <param name="range">Диапазон сигнала</param>
        /// <returns>Ширина сигнала</returns>
        private static float CalculateBandwidth(IAmplitudeBand dataBand, float threshold, Range range)
        {
            float backwardPart = 0f; // значение в диапазоне [0, 1]
            float forwardPart = 0f; // значение в диапазоне [0, 1]

            var amp = dataBand.Amplitudes;

            // At the scan edge there is no outer neighbour, so no fractional part is added on that
            // side.
            if (range.From != 0)
            {
                // Near-equal neighbours would make the interpolation divide by almost zero, so
                // half a bin is assumed instead.
                if (Math.Abs(amp[range.From] - amp[range.From - 1]) < 0.001f)
                {
                    backwardPart = 0.5f;
                }
                else
                {
                    // Linear interpolation of where the rising edge crosses the threshold between
                    // From-1 and From, giving the fraction of the outer bin that is above it.
                    // Example: amp[From-1]=10, amp[From]=20, threshold=12 gives 1-(2/10)=0.8.
                    backwardPart = 1f - (threshold - amp[range.From - 1]) / (amp[range.From] - amp[range.From - 1]);
                }
            }

            if (range.To != dataBand.Count - 1)
            {
                if (Math.Abs(amp[range.To + 1] - amp[range.To]) < 0.001f)
                {
                    forwardPart = 0.5f;
                }
                else
                {
                    // Same interpolation on the falling edge, measured outward from To toward
                    // To+1.
                    forwardPart = (threshold - amp[range.To]) / (amp[range.To + 1] - amp[range.To]);
                }
            }

            // Bin count plus the two fractional edges, scaled by the bin width (3.051944 kHz).
            // Example: From=100, To=104, parts 0.8 and 0.5 give 5.3*3.051944 ≈ 16.18.
            var bandwidth = (range.To - range.From + backwardPart + forwardPart) * Utilities.SampleWidthKhz;
            // A near-zero width is replaced by 1 so the assertion below and later consumers never
            // see zero or negative widths.
            if (bandwidth < 0.001f)
            {
                bandwidth = 1;
            }

            Contract.Assert(bandwidth > 0 && !float.IsNaN(bandwidth));

            return bandwidth;
        }

        /// <summary>
        /// Определение сигналов в скане
        /// </summary>
        /// <param name="dataScan">Скан</param>
        /// <param name="config">Конфиг обработки скана</param>
        /// <returns>Найденные сигналы</returns>
        private ProcessResult GetSignalsWithDirectionFinding(IDataScan dataScan, ScanProcessConfig config)
        {
            float threshold = config.Threshold; //порог обнаружения
            var ma = config.DirectionAveragingCount; //количество участков для рассчета пеленгов
            var mu = config.ScanAveragingCount; //количество усредняемых участков в каждом из них
            bool calculateHighQualityPhases = config.CalculateHighQualityPhases; //вычислить сверхкачественные фазы

            // The scan is cut into ma consecutive blocks of mu receiver scans each; block j starts
            // at mu*j, so the source must hold at least ma*mu scans.
            var subScans = new IDataScan[ma];

            var subScanSignals = new List<ISignal>();

            for (var j = 0; j < ma; j++)
            {
                subScans[j] = dataScan.SubScan(mu * j, mu);
            }

            foreach (var s in subScans)
            {
                subScanSignals.AddRange(GetSignalsFromSubScan(s, threshold, config.FrequencyRanges));
            }

            // Merging expects sub-scan signals in ascending central frequency, because signals
            // from different blocks are matched by frequency.
            subScanSignals.Sort((s1, s2) => s1.CentralFrequencyKhz.CompareTo(s2.CentralFrequencyKhz));

            var signals = Signal.MergeSubScanSignals(subScanSignals, threshold, config.DirectionAveragingCount, calculateHighQualityPhases);

            return new ProcessResult(signals, subScanSignals);
        }

        private List<ISignal> GetRawSignals(IReadOnlyList<ISignal> signals, IDataScan dataScan)
        {
            return null;
        }

        /// <summary>
        /// Получить список сигналов в скане
        /// </summary>
        /// <param name="scan">Скан</param>
        /// <param name="threshold">Порог обнаружения</param>
        /// <param name="frequencyRanges">Ограничения поиска по частоте</param>
        /// <returns>Сигналы скана</returns>
        private IReadOnlyList<ISignal> GetSignalsFromSubScan(IDataScan scan, float threshold, IReadOnlyList<FrequencyRange> frequencyRanges)
        {
            var ranges = GetSignalRanges(scan, threshold, frequencyRanges);
            var signals = new List<ISignal>();
            foreach (var range in ranges)
            {
                float amplitude, frequency;
                GetAmplitudeAndFrequency(scan, range, out amplitude, out frequency);

                var d = _correlator.CalculateDirection(threshold, scan, range.From, range.To);
                var frequencyKhz = Utilities.GetFrequencyKhz(scan.BandNumber, range.CentralPointNumber);
                var signalModulation = GetSignalModulation(scan, threshold, range);

                var correlation = d.Correlation;
                // Correlation below 0.5 is zeroed so weak bearings are reported as having no
                // correlation at all.
                if (correlation < 0.5f)
                    correlation = 0;

                var (duration, presence) = GetSignalEmitDuration(scan, range, threshold);

                var s = new Signal(
                    frequency,
                    frequencyKhz,
                    d.Angle,
                    correlation,
                    CalculateBandwidth(scan, threshold, range),
                    amplitude,
                    d.StandardDeviation,
                    d.DiscardedPhasesPart,
                    d.PhasesDeviation,
                    presence,
                    d.Phases,
                    signalModulation,
                    duration);

                signals.Add(s);
            }

            return signals;
        }

        /// <summary>
        /// Рассчитать длительность излучения сигнала и присутствие
        /// </summary>
        /// <param name="scan">Скан</param>
        /// <param name="range">Диапазон сигнала</param>
        /// <param name="threshold">Порог обнаружения</param>
        /// <returns>Длительность излучения и присутствие \in [0, 1]</returns>
        private (TimeSpan duration, float presence) GetSignalEmitDuration(IDataScan scan, Range range, float threshold)
        {
            var aboveThreshold = 0;
            // Presence counts receiver scans, not frequency bins, so the first receiver scan's
            // length sets the number of time samples; the scan must hold at least one receiver
            // scan.
            var sampleCount = scan.ReceiverScans[0].Count;

            for (var signalSampleIndex = 0; signalSampleIndex < sampleCount; signalSampleIndex++)
            {
                if (scan.IsAnySampleAboveThreshold(signalSampleIndex, range.From, range.To, threshold))
                {
                    aboveThreshold++;
                }
            }

            // Share of time samples where any bin in the range exceeded the threshold, in [0, 1].
            // Example: 3 of 10 gives 0.3.
            var presence = 1f * aboveThreshold / sampleCount;
            // Without a timer the duration is zero while presence is still computed.
            var scanReadTimeMs = ScanReadTimer?.ScanReadTimeMs ?? 0f;
            var duration = TimeSpan.FromMilliseconds(aboveThreshold * scanReadTimeMs);

            return (duration, presence);
        }

        /// <summary>
        /// Получить тип модуляции сигнала в скане
        /// </summary>
        /// <param name="dataScan">Скан</param>
        /// <param name="threshold">Порог обнаружения</param>
        /// <param name="range">Диапазон сигнала</param>
        /// <returns>Тип модуляции</returns>
        private SignalModulation GetSignalModulation(IDataScan dataScan, float threshold, Range range)
        {
            // A failure in modulation detection must not stop signal detection, so it is logged
            // and the signal is returned with modulation Unknown.
            try
            {
                var bands = dataScan.GetAmplitudeBands(range.From, range.To);
                return DllDefineModulation.DefineModulationType.DefineType(bands, threshold);
            }
            catch (Exception e)
            {
                MessageLogger.Error(e, "Modulation definition exception");
                return SignalModulation.Unknown;
            }
        }

        /// <summary>
        /// Получить тип модуляции сигнала в скане
        /// </summary>
        /// <param name="dataScan">Скан</param>
        /// <param name="threshold">Порог обнаружения</param>
        /// <param name="range">Диапазон сигнала</param>
        /// <returns>Тип модуляции</returns>
        private SignalModulation GetSignalModulation(IAmplitudeScan dataScan, float threshold, Range range)
        {
            return SignalModulation.Unknown;
        }

        /// <summary>
        /// Получить все диапазоны сигналов в скане
        /// </summary>
        /// <param name="dataScan">Данные скана</param>
        /// <param name="threshold">Порог обнаружения</param>
        /// <param name="frequencyRanges">Диапазоны обнаружения сигналов</param>
        /// <returns>Диапазоны сигналов в скане</returns>
        private static IEnumerable<Range> GetSignalRanges(
            IDataScan dataScan,
            float threshold,
            IReadOnlyList<FrequencyRange> frequencyRanges)
        {
            // Walks [startIndex, endIndex) and yields sub-ranges for every run above the
            // threshold; a run may extend past endIndex because its end is searched to the end of
            // the scan.
            IEnumerable<Range> GetSignalRanges(int startIndex, int endIndex)
            {
                var current = startIndex;
                while (current < endIndex)
                {
                    if (dataScan.Amplitudes[current] <= threshold)
                    {
                        current++;
                        continue;
                    }

                    var end = GetSignalEndPointIndex(dataScan, threshold, current, out var maxAmplitude);

                    // Run width in kHz, compared with the narrow-signal limit from settings.
                    var signalWidthKhz = (end - current + 1) * Utilities.SampleWidthKhz;
                    if (signalWidthKhz < Config.Instance.DirectionFindingSettings.StraightSignalWidthKhz)
                    {
                        // A narrow run whose first point exceeds the threshold by less than the
                        // configured margin is skipped one bin at a time, not as a whole run.
                        if (dataScan.Amplitudes[current] - threshold < Config.Instance.DirectionFindingSettings.LowStraightSignalThreshold)
                        {
                            current++;
                            continue;
                        }
                    }

                    // The inner threshold lies 30% of the way from the detection threshold to the
                    // run's peak, so adjacent peaks within one run are split into separate
                    // signals. Example: threshold -80, peak -40 gives -68.
                    var innerThreshold = maxAmplitude * 0.3f + threshold * 0.7f;

                    foreach (var range in GetSignalRangesFromSignalScan(innerThreshold, current, end))
                    {
                        yield return range;
                    }

                    // Continue after the whole run so its bins are not scanned again.
                    current = end + 1;
                }
            }

            IEnumerable<Range> GetSignalRangesFromSignalScan(float innerThreshold, int from, int to)
            {
                var from1 = from;
                while (from1 <= to)
                {
                    if (dataScan.Amplitudes[from1] <= innerThreshold)
                    {
                        from1++;
                        continue;
                    }

                    var to1 = GetSignalEndPointIndex(dataScan, innerThreshold, from1, out _);
                    // The returned end index is the range's last point above the inner threshold.
                    yield return new Range(from1, to1);

                    from1 = to1 + 1;
                }
            }

            if (frequencyRanges == null)
            {
                // With no frequency limits the whole band, indices 0 to 9830, is searched.
                foreach (var range in GetSignalRanges(0, 9830))
                {
                    yield return range;
                }

                yield break;
            }

            foreach (var range in frequencyRanges)
            {
                // Frequency limits are clamped to 0..9830 so out-of-band ranges cannot index past
                // the scan.
                var startSignalIndex = Utilities.GetSampleNumber(range.StartFrequencyKhz, dataScan.BandNumber).ToBounds(0, 9830);
                var endSignalIndex = Utilities.GetSampleNumber(range.EndFrequencyKhz, dataScan.BandNumber).ToBounds(0, 9830);

                foreach (var sig in GetSignalRanges(startSignalIndex, endSignalIndex))
                {
                    yield return sig;
                }
            }
        }
        
        /// <summary>
        /// Определить амплитуду и частоту
        /// </summary>
        /// <param name="scan">Спектр сигнала</param>
        /// <param name="range">Диапазон сигнала</param>
        /// <param name="amplitude">Амплитуда сигнала</param>
        /// <param name="frequency">Частота сигнала</param>
        private static void GetAmplitudeAndFrequency(IAmplitudeScan scan, Range range, out float amplitude, out float frequency)
        {
            var maxPointIndex = range.From;
            // Starting at float.MinValue makes the first point always win through the greater-than
            // branch.
            var maxAmplitude = float.MinValue;
            var minFromCenterIndexDeviation = int.MaxValue;
            var centralPointNumber = range.CentralPointNumber;

            for (var pointIndex = range.From; pointIndex <= range.To; pointIndex++)
            {
                var newPointAmplitude = scan.Amplitudes[pointIndex];

                // относительная амплитудная близость к сигналу с максимальной амплитудой
                if (Math.Abs(newPointAmplitude - maxAmplitude) < 0.1f)
                {
                    // точка, находящаяся ближе к центру сигнала по номеру
                    var indexDeviation = Math.Abs(pointIndex - centralPointNumber);
                    if (indexDeviation < minFromCenterIndexDeviation)
                    {
                        minFromCenterIndexDeviation = indexDeviation;
                        maxPointIndex = pointIndex;
                        maxAmplitude = newPointAmplitude;
                    }
                }
                else if (newPointAmplitude > maxAmplitude)
                {
                    minFromCenterIndexDeviation = Math.Abs(pointIndex - centralPointNumber);
                    maxPointIndex = pointIndex;
                    maxAmplitude = newPointAmplitude;
                }
            }

            amplitude = maxAmplitude;
            frequency = ClarifyFrequency(scan, maxPointIndex);
        }

        /// <summary>
        /// Рассчитать скорректированную частоту
        /// в зависимости от амплитуд соседних точек
        /// </summary>
        /// <param name="scan">Скан</param>
        /// <param name="index">Индекс точки</param>
        /// <returns>Скорригированная частота точки</returns>
        private static float ClarifyFrequency(IAmplitudeScan scan, int index)
        {
            // The first and last bins have no neighbour on one side, so their frequency is not
            // refined.
            if (index == 0 || index == scan.Count - 1)
            {
                return Utilities.GetFrequencyKhz(scan.BandNumber, index);
            }

            var prev = scan.Amplitudes[index - 1];
            var next = scan.Amplitudes[index + 1];
            var min = Math.Min(prev, next);
            var cur = scan.Amplitudes[index];

            // минимальная разность, например, для измененных ослаблений
            if (Math.Abs(min - cur) < 0.001)
            {
                return Utilities.GetFrequencyKhz(scan.BandNumber, index);
            }

            // Shifts the peak frequency toward the stronger neighbour by up to half a bin,
            // 1.525972 being half of the 3.051944 bin width. Example: prev=-60, cur=-50, next=-55
            // gives 1.525972*5/10 ≈ 0.76 kHz upward.
            var dif = 1.525972f * (next - prev) / (cur - min);
            return Utilities.GetFrequencyKhz(scan.BandNumber, index) + dif;
        }


        /// <summary>
        /// Получить индекс последней точки сигнала
        /// </summary>
        /// <param name="dataScan">Скан</param>
        /// <param name="threshold">Порог обнаружения</param>
        /// <param name="signalStartPointIndex">Индекс первой точки, выше порога</param>
        /// <param name="maxAmplitude">Максимальная амплитуда</param>
        /// <returns>Индекс последней точки сигнала</returns>
        private static int GetSignalEndPointIndex(IAmplitudeBand dataScan, float threshold, int signalStartPointIndex, out float maxAmplitude)
        {
            // A single point above the threshold is its own end point.
            var signalEndPointIndex = signalStartPointIndex;
            maxAmplitude = dataScan.Amplitudes[signalStartPointIndex];
            for (int i = signalStartPointIndex + 1; i < dataScan.Count; i++)
            {
                var newIndexAmplitude = dataScan.Amplitudes[i];

                // обновление максимальной амплитуды
                if (newIndexAmplitude > maxAmplitude)
                {
                    maxAmplitude = newIndexAmplitude;
                }

                // определение правой границы сигнала
                if (newIndexAmplitude > threshold)
                {
                    signalEndPointIndex = i;
                    continue;
                }

                var lastPointBelowThreshold = true;
                // Up to SignalsGapPointCount-1 points below the threshold are bridged, so short
                // dips do not split a signal.
                for (var j = 1; j < Config.Instance.DirectionFindingSettings.SignalsGapPointCount; j++)
                {
                    // The gap look-ahead reached the end of the scan, so the signal ends at the
                    // last bin if that bin is above the threshold.
                    if (j + i == dataScan.Count)
                    {
                        return dataScan.Amplitudes[dataScan.Count - 1] > threshold ? dataScan.Count - 1 : signalEndPointIndex;
                    }

                    // The look-ahead is measured from the last above-threshold point, not from i.
                    if (dataScan.Amplitudes[j + signalEndPointIndex] > threshold)
                    {
                        signalEndPointIndex += j;
                        // Skip the bridged gap so the outer loop resumes after the point that
                        // re-crossed the threshold.
                        i += j;
                        lastPointBelowThreshold = false;
                        break;
                    }
                }

                if (lastPointBelowThreshold)
                    return signalEndPointIndex;
            }

            return signalEndPointIndex;
        }
    }

    /// <summary>
    /// Диапазон точек
    /// </summary>
    internal struct Range
    {
        /// <summary>
        /// Индекс точки, с которой начинается диапазон
        /// </summary>
        public readonly int From;

        /// <summary>
        /// Индекс точки, на которой диапазон заканчивается
        /// </summary>
        public readonly int To;

        /// <summary>
        /// Номер центральной точки
        /// </summary>
        public int CentralPointNumber => (To + From) / 2;

        /// <summary>
        /// Инициализация
        /// </summary>
        /// <param name="from">Индекс точки, имеющей наименьший номер</param>
        /// <param name="to">Индекс точки, имеющей наибольший номер</param>
        public Range(int from, int to)
            : this()
        {
            From = from;
            To = to;
        }
    }
}
