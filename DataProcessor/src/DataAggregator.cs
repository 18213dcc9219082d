/*
 * Collects per-receiver scans from FPGA data frames and turns them into data scans, spectra and
 * phase calibration tables. AddScan routes each frame's receiver scans into one
 * ReceiverScanAggregator per selected receiver index, and every other method reads the scans held
 * there. Calibration builds, for each frequency part, phase differences for all ten pairs among
 * receivers 0–4 and averages them per pair. PostProcessCalibration then runs three fix-up passes
 * in a fixed order: repair high-deviation bands, pull outliers toward each pair's overall center,
 * then remove isolated steps.
 */
namespace DataProcessor
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading.Tasks;

	using global::DataProcessor.AmplitudeCalculators;

	using DspDataModel;
	using DspDataModel.AmplitudeCalulators;
	using DspDataModel.Data;

	using Phases;

	using Settings;

	using SharpExtensions;

	public class DataAggregator : IDataAggregator
	{
		/// <summary>
		/// When true, a scan whose band number differs from the stored ones discards everything
		/// collected so far.
		/// </summary>
		private readonly bool _flushOnBandNumberChanged;

		/// <summary>
		/// Holds one aggregator per entry of _receiversIndexes, in the same order.
		/// </summary>
		private readonly IReceiverScanAggregator[] _receiverScanAggregators;

		/// <summary>
		/// Maps each aggregator slot to a position in IFpgaDataScan.Scans.
		/// </summary>
		private readonly int[] _receiversIndexes;

		private readonly IAmplitudeCalculator _amplitudeCalculator;

		public int DataCount { get; private set; }

		public DataAggregator(int[] receiversIndexes, bool flushOnBandNumberChanged)
		{
			this._receiversIndexes = receiversIndexes;
			this._receiverScanAggregators = new IReceiverScanAggregator[receiversIndexes.Length];
			this._flushOnBandNumberChanged = flushOnBandNumberChanged;
			// A single calculator is created here and shared by every DataScan this instance
			// returns.
			this._amplitudeCalculator = AmplitudeCalculatorFactory.Instance.CreateCalculator();
			for (int i = 0; i < this._receiverScanAggregators.Length; i++)
			{
				this._receiverScanAggregators[i] = new ReceiverScanAggregator(flushOnBandNumberChanged);
			}
		}

		public void AddScan(IFpgaDataScan fpgaDataScan)
		{
			for (int i = 0; i < this._receiversIndexes.Length; i++)
			{
				IReceiverScan receiverScan = fpgaDataScan.Scans[this._receiversIndexes[i]];
				// Only the first stored scan's band number is compared, since a band change clears
				// all slots before anything else is added.
				if (this._flushOnBandNumberChanged
					&& this._receiverScanAggregators[i].Scans.Count > 0
					&& receiverScan.BandNumber != this._receiverScanAggregators[i].Scans[0].BandNumber)
				{
					// Clearing and resetting i to -1 restarts the loop at slot 0, so every
					// receiver holds only scans from the new band. Slots already filled from this
					// frame are dropped and refilled.
					this.Clear();
					i = -1;
					continue;
				}

				this._receiverScanAggregators[i].AddScan(receiverScan);
			}

			// Counted once per frame. After a band-change flush this leaves DataCount at 1.
			this.DataCount++;
		}

		public void Clear()
		{
			foreach (IReceiverScanAggregator receiverScanAggregator in this._receiverScanAggregators)
			{
				receiverScanAggregator.Clear();
			}

			this.DataCount = 0;
		}

		public IDataScan GetDataScan()
		{
			var data = this._receiverScanAggregators.Select(rc => rc.Scans).ToArray();
			return new DataScan(data, this._amplitudeCalculator);
		}

		public IDataScan GetDataScan(int scanIndex)
		{
			// Builds a single-scan view taking the same scan index from every receiver. The index
			// must be valid for each aggregator.
			var data = this._receiverScanAggregators.Select(rc => new[] { rc.Scans[scanIndex] }).ToArray();
			return new DataScan(data, this._amplitudeCalculator);
		}

		/// <summary>
		/// Receivers 0–4 are read directly, and the scan count comes from receiver 0. Result slot k
		/// holds the k-th pair in the order (0,1),(0,2),(0,3),(0,4),(1,2)…(3,4).
		/// </summary>
		private (List<float>[], float[]) CalculateCalibrationData(int startPoint, int endPoint)
		{
			int length = endPoint - startPoint;
			List<float>[] result = new List<float>[10];
			int scanCount = this._receiverScanAggregators[0].Scans.Count;
			for (int i = 0; i < 10; i++)
			{
				result[i] = new List<float>(scanCount * length);
			}
			// The returned noise levels become the per-part "amplitudes" in GetCalibrationData.
			float[] levels = this.GetThresholdLevels(startPoint, endPoint, out float[] noiseLevels);
			for (int j = 0; j < scanCount; j++)
			{
				int index = 0;
				for (int i1 = 0; i1 < 5; i1++)
				{
					for (int i2 = i1 + 1; i2 < 5; i2++)
					{
						var amplitudes1 = this._receiverScanAggregators[i1].Scans[j].Amplitudes;
						var amplitudes2 = this._receiverScanAggregators[i2].Scans[j].Amplitudes;
						var phases1 = this._receiverScanAggregators[i1].Scans[j].Phases;
						var phases2 = this._receiverScanAggregators[i2].Scans[j].Phases;
						for (int i = startPoint; i < endPoint; i++)
						{
							// A sample contributes a phase difference only if both receivers are
							// strictly above their own threshold, so a pair's list can end up
							// empty.
							if (amplitudes1[i] <= levels[i1] || amplitudes2[i] <= levels[i2])
							{
								continue;
							}

							result[index].Add(PhaseMath.NormalizePhase(phases1[i] - phases2[i]));
						}

						index++;
					}
				}
			}

			return (result, noiseLevels);
		}

		/// <summary>
		/// Reads one sample index across scans scanOffset to scanOffset+scanCount-1. It records
		/// every pair's phase difference with no threshold and returns each receiver's mean
		/// amplitude at that sample.
		/// </summary>
		private (List<float>[], float[]) CalculateCalibrationBySignalData(
			int index,
			int scanOffset,
			int scanCount)
		{
			var result = new List<float>[10];
			var amplitudes = new float[5];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = new List<float>();
			}

			for (int i = scanOffset; i < scanOffset + scanCount; i++)
			{
				int offset = 0;
				for (int i1 = 0; i1 < 5; i1++)
				{
					amplitudes[i1] += this._receiverScanAggregators[i1].Scans[i].Amplitudes[index];
					for (int i2 = i1 + 1; i2 < 5; i2++)
					{
						var phases1 = this._receiverScanAggregators[i1].Scans[i].Phases;
						var phases2 = this._receiverScanAggregators[i2].Scans[i].Phases;
						result[offset].Add(PhaseMath.NormalizePhase(phases1[index] - phases2[index]));
						offset++;
					}
				}
			}

			for (int i = 0; i < 5; i++)
			{
				// With scanCount 0 this divides zero by zero.
				amplitudes[i] = amplitudes[i] / scanCount;
			}

			return (result, amplitudes);
		}

		private float[] GetThresholdLevels(int startPoint, int endPoint, out float[] noiseLevels)
		{
			float[] result = new float[5];
			noiseLevels = new float[5];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = this.GetThresholdLevel(i, startPoint, endPoint, out float noiseLevel);
				noiseLevels[i] = noiseLevel;
			}

			return result;
		}

		/// <summary>
		/// Builds a histogram of negated amplitudes cast to byte, so amplitude -80 lands in bin 80;
		/// this mapping holds for amplitudes from -255 to 0. Bins are scanned from 255 down,
		/// accumulating counts of the weakest samples first.
		/// </summary>
		private float GetThresholdLevel(int receiverIndex, int startPoint, int endPoint, out float noiseLevel)
		{
			int[] levels = new int[256];
			int scanCount = this._receiverScanAggregators[0].Scans.Count;
			for (int i = 0; i < scanCount; i++)
			{
				var amps = this._receiverScanAggregators[receiverIndex].Scans[i].Amplitudes;
				for (int j = startPoint; j < endPoint; j++)
				{
					levels[(byte)-amps[j]]++;
				}
			}

			int counter = 0;
			int result = 0;
			// Example: 100 samples × 4 scans gives 300, so the level is the first bin where more
			// than 300 of the 400 samples lie at or below it.
			int maxProvidedNoise = ((endPoint - startPoint) * scanCount * 3) / 4;
			noiseLevel = float.MinValue;
			for (int i = levels.Length - 1; i >= 0; i--)
			{
				counter += levels[i];
				// Both values are taken at the same first bin whose cumulative count passes the
				// limit. If no bin passes, noiseLevel stays float.MinValue and the threshold is 0.
				if (noiseLevel == float.MinValue && counter > maxProvidedNoise)
				{
					noiseLevel = -i;
				}

				if (counter > maxProvidedNoise)
				{
					result = i;
					break;
				}
			}

			return -result;
		}

		/// <summary>
		/// Appends each value with one decimal and a trailing space, e.g. [1.5, -3] gives "1.5 -3.0
		/// ".
		/// </summary>
		internal static string FormatValues(float[] data)
		{
			string result = "";
			for (int i = 0; i < data.Length; i++)
			{
				result += string.Format("{0:F1} ", data[i]);
			}

			return result;
		}

		/// <summary>
		/// Averages each pair's filtered phases. It also raises phaseDeviations[offset] to the
		/// largest deviation seen among the ten pairs.
		/// </summary>
		private static float[] AverageCalibrationData(
			List<float>[] data,
			int offset,
			float[] phaseDeviations,
			int sector = 30)
		{
			float[] result = new float[10];
			for (int j = 0; j < 10; j++)
			{
				var scanPhases = PhaseMath.FilterPhases(data[j], sector, out var filterCounts).ToArray();
				result[j] = PhaseMath.AveragePhase(scanPhases);
				// If the filter's reported value is 0.5 or more, the pair is treated as having the
				// maximum deviation of 180.
				float stdev = filterCounts < 0.5f ? PhaseMath.StandardDeviation(scanPhases) : 180f;
				if (stdev > phaseDeviations[offset])
				{
					phaseDeviations[offset] = stdev;
				}
			}

			return result;
		}

		public BandCalibrationResult GetCalibrationData(float stepKhz)
		{
			// The part count is truncated, so a remainder of the band narrower than stepKhz is not
			// calibrated.
			int count = (int)(Utilities.BandWidthKhz / stepKhz);
			float[] phaseDeviations = new float[count];
			var result = new float[count][];
			var amplitudes = new float[count][];
			// Each iteration writes only slot i of amplitudes, result and phaseDeviations, so the
			// parallel parts do not share writable slots.
			Parallel.For(
				0,
				count,
				i =>
				{
					int startPoint = Utilities.GetSampleNumber(Utilities.FirstBandStartKhz + (stepKhz * i));
					int endPoint = Utilities.GetSampleNumber(Utilities.FirstBandStartKhz + (stepKhz * (i + 1)));
					var (data, amps) = this.CalculateCalibrationData(startPoint, endPoint);
					amplitudes[i] = amps;
					result[i] = AverageCalibrationData(data, i, phaseDeviations);
				});
			var calibrationResult = new BandCalibrationResult(result, amplitudes, phaseDeviations);
			return this.PostProcessCalibration(calibrationResult);
		}

		/// <summary>
		/// Assumes the stored scans come in consecutive blocks of scanCount per part, with part i
		/// using scans i*scanCount onward. Debug text files are written to TestCalibration under
		/// the current directory.
		/// </summary>
		public BandCalibrationResult GetCalibrationDataBySignal(float startFrequencyKhz, float stepKhz, int scanCount)
		{
			int count = (int)(Utilities.BandWidthKhz / stepKhz);
			float[][] result = new float[count][];
			float[][] amplitudes = new float[count][];
			float[] phaseDeviations = new float[count];
			Directory.CreateDirectory("TestCalibration");
			string debugString = "";
			// Looks for the strongest sample near the expected signal, summing amplitude over all
			// five receivers and the part's scans.
			int SampleNumber(int partIndex)
			{
				float signalStartKhz = startFrequencyKhz + (stepKhz * partIndex);
				int signalSampleNumber = Utilities.GetSampleNumber(signalStartKhz);
				// Example: an expected sample 100 gives the window 95–104, since the end bound is
				// exclusive. The window is clamped at 0 and 9831.
				int signalStartSampleNumber = Math.Max(0, signalSampleNumber - 5);
				int signalEndSampleNumber = Math.Min(9831, signalSampleNumber + 5);
				float[] validationAmplitudes = new float[signalEndSampleNumber - signalStartSampleNumber];
				for (int i = signalStartSampleNumber; i < signalEndSampleNumber; i++)
				{
					for (int i1 = 0; i1 < 5; i1++)
					{
						for (int i2 = partIndex * scanCount; i2 < (1 + partIndex) * scanCount; i2++)
						{
							validationAmplitudes[i - signalStartSampleNumber] +=
								this._receiverScanAggregators[i1].Scans[i2].Amplitudes[i];
						}
					}
				}

				int maxIndex = 0;
				for (int i = 1; i < signalEndSampleNumber - signalStartSampleNumber; i++)
				{
					if (validationAmplitudes[i] > validationAmplitudes[maxIndex])
					{
						maxIndex = i;
					}
				}

				return maxIndex + signalStartSampleNumber;
			}

			for (int i = 0; i < count; i++)
			{
				int sampleNumber = SampleNumber(i);
				var (data, amps) = this.CalculateCalibrationBySignalData(
					sampleNumber,
					i * scanCount,
					scanCount);
				amplitudes[i] = amps;
				string debugPartString = "";
				int offset = 0;
				foreach (var values in data)
				{
					offset++;
					debugPartString += $"{offset} : {FormatValues(values.ToArray())}\r\n";
				}

				File.WriteAllText(
					$"{Directory.GetCurrentDirectory()}/TestCalibration/beforeAveragePart{i}.txt",
					$"Amplitudes : {FormatValues(amps)}, Phases : \r\n{debugPartString} ");
				debugString += $"Amplitudes : {FormatValues(amps)}, Phases : \r\n{debugPartString} \r\n";
				// Uses a 10-degree sector instead of the default 30 when filtering.
				result[i] = AverageCalibrationData(data, i, phaseDeviations, 10);
			}

			File.WriteAllText($"{Directory.GetCurrentDirectory()}/TestCalibration/beforeAverageFull.txt", debugString);
			var calibrationResult = new BandCalibrationResult(result, amplitudes, phaseDeviations);
			// Post-processing runs on shallow array copies, and its output is only written to a
			// file. The returned result is the un-post-processed calibrationResult.
			var testCalibrationResult = new BandCalibrationResult(
				result.ToArray(),
				amplitudes.ToArray(),
				phaseDeviations.ToArray());
			File.WriteAllText(
				$"{Directory.GetCurrentDirectory()}/TestCalibration/afterAverage.txt",
				FormatCalibration(calibrationResult));
			var postProcessed = this.PostProcessCalibration(testCalibrationResult);
			File.WriteAllText(
				$"{Directory.GetCurrentDirectory()}/TestCalibration/postProcessed.txt",
				FormatCalibration(postProcessed));

			{
				File.WriteAllText(
					$"{Directory.GetCurrentDirectory()}/TestCalibration/afterAverageTestNoFuckUps.txt",
					FormatCalibration(calibrationResult));
			}

			return calibrationResult;
		}

		/// <summary>
		/// Replaces a band with deviation over 25 using neighbors below 25. End bands copy their
		/// single neighbor. An interior band needs both neighbors below 25; it then averages their
		/// deviation and phases and takes the left neighbor's amplitudes. Bands run in ascending
		/// order, so a repaired band can serve as the left neighbor of the next one.
		/// </summary>
		private static void FixPossiblyHandledBands(ref CalibrationPostProcessHandles calibration)
		{
			for (int i = 0; i < calibration.deviations.Length; i++)
			{
				if (calibration.deviations[i] <= 25f)
				{
					continue;
				}

				if (i == 0)
				{
					if (calibration.deviations[i + 1] < 25f)
					{
						calibration.deviations[0] = calibration.deviations[1];
						calibration.phases[0] = calibration.phases[1];
						calibration.amplitudes[0] = calibration.amplitudes[1];
					}

					continue;
				}

				if (i == calibration.deviations.Length - 1)
				{
					if (calibration.deviations[i - 1] < 25f)
					{
						calibration.deviations[i] = calibration.deviations[i - 1];
						calibration.phases[i] = calibration.phases[i - 1];
						calibration.amplitudes[i] = calibration.amplitudes[i - 1];
					}

					continue;
				}

				if (calibration.deviations[i - 1] >= 25f || calibration.deviations[i + 1] >= 25f)
				{
					continue;
				}

				calibration.deviations[i] = (calibration.deviations[i - 1] + calibration.deviations[i + 1]) / 2;
				calibration.amplitudes[i] = calibration.amplitudes[i - 1];
				for (int j = 0; j < calibration.phases[i].Length; j++)
				{
					calibration.phases[i][j] = PhaseMath.AveragePhase(
						new[] { calibration.phases[i - 1][j], calibration.phases[i + 1][j] });
				}
			}
		}

		/// <summary>
		/// Copies the deviations and each band's phase array, so the passes below edit those copies
		/// in place. The order matters: outlier smoothing uses the repaired bands, and step removal
		/// sees the smoothed phases.
		/// </summary>
		private BandCalibrationResult PostProcessCalibration(BandCalibrationResult calibration)
		{
			var handles = new CalibrationPostProcessHandles
						  {
							  deviations = calibration.PhaseDeviations.ToArray(),
							  phases = calibration.Phases.Select(band => band.ToArray()).ToArray(),
							  amplitudes = calibration.Amplitudes.ToArray()
						  };
			FixPossiblyHandledBands(ref handles);
			SmoothPhases(ref handles);
			RemovePhaseSteps(ref handles);
			return new BandCalibrationResult(handles.phases, handles.amplitudes, handles.deviations);
		}

		/// <summary>
		/// For each pair, if the two neighboring bands agree within 15 degrees, an interior band
		/// more than 15 degrees from their average is replaced by that average. Updates feed into
		/// the next band's check.
		/// </summary>
		private static void RemovePhaseSteps(ref CalibrationPostProcessHandles calibration)
		{
			int handleCount = calibration.phases[0].Length;
			for (int i = 1; i < calibration.phases.Length - 1; i++)
			{
				for (int j = 0; j < handleCount; j++)
				{
					bool canAdjust = PhaseMath.Angle(calibration.phases[i - 1][j], calibration.phases[i + 1][j]) < 15f;
					if (!canAdjust)
					{
						continue;
					}

					float average = PhaseMath.AveragePhase(
						new[] { calibration.phases[i - 1][j], calibration.phases[i + 1][j] });
					if (PhaseMath.Angle(calibration.phases[i][j], average) > 15f)
					{
						calibration.phases[i][j] = average;
					}
				}
			}
		}

		/// <summary>
		/// For each pair, computes a center phase across all bands and replaces any band more than
		/// 35 degrees away from it with the center.
		/// </summary>
		private static void SmoothPhases(ref CalibrationPostProcessHandles calibration)
		{
			int handleCount = calibration.phases[0].Length;
			float[] scans = new float[calibration.phases.Length];
			for (int i = 0; i < handleCount; i++)
			{
				for (int j = 0; j < calibration.phases.Length; j++)
				{
					scans[j] = calibration.phases[j][i];
				}

				float center = PhaseMath.CalculatePhase(scans);
				for (int j = 0; j < scans.Length; j++)
				{
					if (PhaseMath.Angle(center, calibration.phases[j][i]) > 35f)
					{
						calibration.phases[j][i] = center;
					}
				}
			}
		}

		public IAmplitudeScan GetSpectrum()
		{
			// With one receiver its own spectrum is returned. Otherwise the scans of all receivers
			// are merged into a single spectrum.
			if (this._receiverScanAggregators.Length == 1)
			{
				return this._receiverScanAggregators[0].GetSpectrum();
			}

			var scans = this._receiverScanAggregators.SelectMany(aggregator => aggregator.Scans).ToArray();
			return scans.MergeSpectrum();
		}

		public IReadOnlyList<IDataScan> GetSpectrums()
		{
			// Returns one DataScan per receiver, each built from all of that receiver's stored
			// scans.
			return this._receiverScanAggregators.Select(
					aggregator => new DataScan(
						new IReadOnlyList<IReceiverScan>[] { aggregator.Scans },
						this._amplitudeCalculator))
				.ToArray();
		}

		internal static string FormatCalibration(BandCalibrationResult bandCalibrationResult)
		{
			string result = "";
			for (int i = 0; i < bandCalibrationResult.Amplitudes.Count; i++)
			{
				result +=
					$"Amplitudes : {FormatValues(bandCalibrationResult.Amplitudes[i])}, Phases:{FormatValues(bandCalibrationResult.Phases[i])} , PhaseDeviation: {bandCalibrationResult.PhaseDeviations[i]}\r\n";
			}

			return result;
		}

		/// <summary>
		/// Mutable working copies of a BandCalibrationResult, passed by ref through the
		/// post-processing passes.
		/// </summary>
		private struct CalibrationPostProcessHandles
		{
			public float[] deviations;

			public float[][] phases;

			public float[][] amplitudes;
		}
	}
}
