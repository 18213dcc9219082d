namespace DataProcessor
{
    using System.Collections.Generic;
    using DspDataModel;
    using DspDataModel.Data;
    using Settings;

    /// <summary>
    /// Агрегатор сканов
    /// </summary>
    public class ReceiverScanAggregator : IReceiverScanAggregator
    {
        /// <summary>
        /// Кол-во значений в диапазоне
        /// </summary>
        private int _bandLength;

        /// <summary>
        /// Список сканов
        /// </summary>
        private readonly List<IReceiverScan> _scans;

        /// <summary>
        /// Флаг, указывающий, нужно ли сбрасывать список сканов при смене диапазона
        /// </summary>
        private readonly bool _flushOnBandNumberChanged;

        /// <summary>
        /// Сканы для обработки
        /// </summary>
        public IReadOnlyList<IReceiverScan> Scans => _scans;

        /// <summary>
        /// Инициализация
        /// </summary>
        /// <param name="flushOnBandNumberChanged">Флаг, указывающий, нужно ли сбрасывать список сканов при смене диапазона</param>
        public ReceiverScanAggregator(bool flushOnBandNumberChanged)
        {
            _scans = new List<IReceiverScan>();
            _flushOnBandNumberChanged = flushOnBandNumberChanged;
        }

        /// <summary>
        /// Добавить скан
        /// </summary>
        /// <param name="scan">Скан для обработки</param>
        public void AddScan(IReceiverScan scan)
        {
            // With flushing on, a scan from another band discards all held scans so the list
            // always holds one band only.
            if (_flushOnBandNumberChanged)
            {
                if (_scans.Count > 0 && scan.BandNumber != _scans[0].BandNumber)
                {
                    _scans.Clear();
                }
            }

            _scans.Add(scan);
            // The first held scan sets the band length, and every later scan must match it in
            // length and band.
            _bandLength = _scans[0].Count;
            Contract.Assert(scan.Count == _bandLength);
            Contract.Assert(scan.BandNumber == _scans[0].BandNumber);
        }

        /// <inheritdoc cref="IReceiverScanAggregator"/>
        public void Clear()
        {
            _scans.Clear();
        }

        /// <inheritdoc />
        public IAmplitudeScan GetSpectrum()
        {
            // The merged spectrum is built from all scans held since the last flush or Clear.
            return Scans.MergeSpectrum();
        }
    }
}
