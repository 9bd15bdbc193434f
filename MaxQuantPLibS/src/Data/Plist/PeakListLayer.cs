/*
 * Reads, writes and queries the isotope clusters and multiplets of one peak list, for MS1 peaks
 * and, in DIA runs, separately for each MS2 window index. Clusters and multiplets are loaded
 * lazily from binary files: an Int32 count followed by that many records. Peaks are read on demand
 * from one shared data reader, either by seeking to a stored file position or by a sequential pass
 * from the start. Detection and label-partner passes run first on MS1 and then once per DIA
 * window, each window writing to its own output path. Mass estimates combine the calibrated m/z of
 * member peaks, weighted by intensity.
 */
using System;
using BaseLibS.Data;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Mol;
using MsLib.Raw;
using MsLib.Util;
using IntensityDetermination = BaseLibS.Ms.IntensityDetermination;
using System.IO;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantLibS.Data;
using System.Collections.Generic;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data.RunTypes;
using MaxQuantPLibS.Features;

namespace MaxQuantPLibS.Data.Plist {
	public class PeakListLayer : GenericPeakListLayer {

		public PeakListLayer(string basePath) : base(basePath) { }

		public IsotopeCluster[] IsotopeClusters { get; set; }

		/// <summary>
		/// DIA clusters keyed by window index and filled one window at a time on first access.
		/// ClearIsotopeClustersDia sets this to null, so the methods that fill it recreate the
		/// dictionary when needed.
		/// </summary>
		internal Dictionary<int, IsotopeCluster[]> isotopeClustersDia = new Dictionary<int, IsotopeCluster[]>();

		public void FindIsotopeClusters(GroupParams param, bool isNeucode, RawFileLayer rawFile) {
			// The MS1 pass runs first. When the run type is DIA, one more pass runs per window,
			// each writing to a path with ".dia" plus the window index so windows do not overwrite
			// each other. isNeucode is passed only to the MS1 pass; the window passes get false.
			Deisotoping.FindIsotopeClusters(1, (byte)param.maxCharge, param.isotopeTimeCorrelation,
				param.theorIsotopeCorrelation, new PeakListLayerMs1(this),
				dataPath, param.isotopeMatchTol, param.isotopeMatchTolInPpm,
				basePath + Suffix.peaksI, isNeucode, param.isotopeValleyFactor, true, MsDataType.Raw, param.checkMassDeficit);

			// find isotopes in dia scans
			if (param.lcmsRunType is DiaRunType) {
				int[][] msmsIndicesPerIMF = rawFile.GetDiaMs2Indices();

				for (int i = 0; i < msmsIndicesPerIMF.Length; i++) {
					Deisotoping.FindIsotopeClusters(1, (byte)param.maxCharge, param.isotopeTimeCorrelation,
						param.theorIsotopeCorrelation, new PeakListLayerMs2Dia(this, i),
						dataPath + ".dia" + i, param.isotopeMatchTol, param.isotopeMatchTolInPpm,
						basePath + Suffix.peaks + ".dia" + i + "i", false, param.isotopeValleyFactor, false, MsDataType.Raw, param.checkMassDeficit);
				}
			}
			// Closes the readers opened during the passes, so later peak reads reopen them.
			DisposeDataReaders();
		}

		public void FindLabelPartners(LcmsRunType lcmsRunType, BasicParams mqpar, GroupParams param, int maxTolerance, RawFileLayer rawFile,
			string basePath1) {
			// The MS1 results go under basePath1, not this layer's basePath, and each DIA window
			// gets its own "_t2" file using its MS2 scan indices.
			LabelAssembly.FindLabelPartners(mqpar, param, maxTolerance, new RawLayerMs1(rawFile), new PeakListLayerMs1(this),
				basePath1 + Suffix.peaksT2);


			var diaRun = lcmsRunType is DiaRunType;
			if (diaRun) {
				int[][] msmsIndicesPerIMF = rawFile.GetDiaMs2Indices();
				for (int i = 0; i < msmsIndicesPerIMF.Length; i++) {
					LabelAssembly.FindLabelPartners(mqpar, param, maxTolerance, new RawLayerMs2(rawFile, msmsIndicesPerIMF[i]),
						new PeakListLayerMs2Dia(this, i),
						basePath1 + Suffix.peaks + ".dia" + i + "_t2");
				}
			}
		}


		public IsotopeCluster GetIsotopeCluster(int index) {
			if (IsotopeClusters == null) {
				ReadIsotopeClusters();
			}
			// Clusters load from disk on first use. A negative index returns null, so callers can
			// pass -1 for "no cluster".
			return index < 0 ? null : IsotopeClusters[index];
		}

		public IsotopeCluster GetIsotopeClusterDia(int isoIndex, int diaIndex) {
			// Loads the clusters of one DIA window only if that window is not cached yet. The null
			// check covers the state left by ClearIsotopeClustersDia.
			if (isotopeClustersDia == null || !isotopeClustersDia.ContainsKey(diaIndex)) {
				ReadIsotopeClustersDia(diaIndex);
			}
			return isoIndex < 0 ? null : isotopeClustersDia[diaIndex][isoIndex];
		}

		public override IsotopeCluster GetGenericIsotopeCluster(int index) {
			return GetIsotopeCluster(index);
		}

		public override int[] GetIsotopeClusterMembers(int index) {
			return GetIsotopeCluster(index).Members;
		}

		public override double GetIsotopeClusterIntensity(int ind, Func<int, GenericPeak> getPeak) {
			return GetIsotopeClusterIntensity(GetIsotopeCluster(ind), getPeak);
		}

		public override double GetIsotopeClusterIntensityDia(int ind, Func<int, GenericPeak> getPeak, int diaIndex) {
			return GetIsotopeClusterIntensityDia(GetIsotopeClusterDia(ind, diaIndex), getPeak, diaIndex);
		}

		internal double GetIsotopeClusterIntensity(IsotopeCluster ic, Func<int, GenericPeak> getPeak) {
			return LabelAssembly.GetIsotopeClusterIntensity(ic, Intensities, getPeak);
		}

		
		internal double GetIsotopeClusterIntensityDia(IsotopeCluster ic, Func<int, GenericPeak> getPeak, int index) {
			return LabelAssembly.GetIsotopeClusterIntensity(ic, GetIntensitiesDia(index), getPeak);
		}

		public override int GetIsotopeClusterChargeDia(int i, int diaInd) {
			return GetIsotopeClusterDia(i, diaInd).Charge;
		}

		public override int GetIsotopeClusterCharge(int index) {
			return GetIsotopeCluster(index).Charge;
		}

		/// <summary>
		/// Reads the layout written by WriteIsotopeClusters: an Int32 count, then one record per
		/// cluster, read in order. This replaces any clusters already held in memory.
		/// </summary>
		public void ReadIsotopeClusters() {
			var reader = FileUtils.GetBinaryReader(isotopeClusterPath);
			int length = reader.ReadInt32();
			IsotopeClusters = new IsotopeCluster[length];
			for (int j = 0; j < length; j++) {
				IsotopeClusters[j] = new IsotopeCluster(reader);
			}
			reader.Close();
		}

		public void ReadIsotopeClustersDia(int index) {
			var reader = FileUtils.GetBinaryReader(isotopeClusterPath + "Dia" + index);
			int length = reader.ReadInt32();
			IsotopeCluster[] isotopeClusters = new IsotopeCluster[length];
			for (int j = 0; j < length; j++) {
				isotopeClusters[j] = new IsotopeCluster(reader);
			}
			reader.Close();
			// The dictionary may have been nulled by ClearIsotopeClustersDia and is recreated
			// before storing this window.
			if (this.isotopeClustersDia == null) {
				this.isotopeClustersDia = new Dictionary<int, IsotopeCluster[]>();
			}
			this.isotopeClustersDia[index] = isotopeClusters;
		}

		/// <summary>
		/// Writes the window's cached clusters in the layout ReadIsotopeClustersDia expects. The
		/// window must already be in the dictionary.
		/// </summary>
		public void WriteIsotopeClustersDia(int index) {
			var writer = FileUtils.GetBinaryWriter(isotopeClusterPath + "Dia" + index);
			var ic = isotopeClustersDia[index];

			writer.Write(ic.Length);
			foreach (IsotopeCluster iso in ic) {
				iso.Write(writer);
			}
			writer.Close();
		}

		public void WriteIsotopeClusters() {
			var writer = FileUtils.GetBinaryWriter(isotopeClusterPath);
			// A null array is written as a count of zero, so a later ReadIsotopeClusters yields an
			// empty array instead of failing.
			if (IsotopeClusters == null) {
				IsotopeClusters = new IsotopeCluster[0];
			}
			writer.Write(IsotopeClusters.Length);
			foreach (IsotopeCluster iso in IsotopeClusters) {
				iso.Write(writer);
			}
			writer.Close();
		}

		/// <summary>
		/// Returns a position in the cluster's member list, not a peak index. For example, Members
		/// [10, 11, 12] with intensities [5, 9, 4] gives 1.
		/// </summary>
		public int GetMostIntensePeakIndexOfIsotopeCluster(int ind) {
			var ic = GetIsotopeCluster(ind);
			double[] intens = Intensities.SubArray(ic.Members);
			return intens.MaxInd();
		}

		/// <summary>
		/// Counts clusters with at least one MS/MS id. multi counts clusters with more than one id,
		/// and chargeGreaterOne counts identified clusters with charge above 1. For example, id
		/// counts [0, 1, 3] with charges [2, 1, 3] give 2, multi 1 and chargeGreaterOne 1.
		/// </summary>
		public int CountSequencedIsos(out int multi, out int chargeGreaterOne) {
			if (MsmsMatches == null) {
				ReadMsmsMatches();
			}
			// The check is repeated because ReadMsmsMatches may leave MsmsMatches null. In that
			// case all three counts are zero.
			if (MsmsMatches == null) {
				multi = 0;
				chargeGreaterOne = 0;
				return 0;
			}
			var count = 0;
			multi = 0;
			chargeGreaterOne = 0;
			for (int i = 0; i < IsotopeClusterCount; i++) {
				var msmsIds = GetMsmsIdsForIsotopeCluster(i);
				if (msmsIds.Count > 0) {
					count++;
					var cluster = GetIsotopeCluster(i);
					if (cluster.Charge > 1) {
						chargeGreaterOne++;
					}
				}
				if (msmsIds.Count > 1) {
					multi++;
				}
			}
			return count;
		}


		/// <summary>
		/// MsmsMatches is indexed by peak, so the ids of every member peak are concatenated. An id
		/// shared by two members appears twice, which affects the multi count in
		/// CountSequencedIsos.
		/// </summary>
		public IList<int> GetMsmsIdsForIsotopeCluster(int isotopeId) {
			if (MsmsMatches == null) {
				ReadMsmsMatches();
			}
			if (MsmsMatches == null) {
				return new int[0];
			}
			var ret = new List<int>();
			var current = GetIsotopeCluster(isotopeId);
			var ids = current.Members;
			foreach (var id1 in ids) {
				var gm = MsmsMatches[id1];
				if (gm != null)
					foreach (var g in gm) {
						ret.Add(g);
					}
			}
			return ret;
		}


		public override double GetMassEstimate(int isotopeIndex) {
			var isotopeCluster = GetIsotopeCluster(isotopeIndex);
			return GetMassEstimate(new [] {isotopeIndex}, new[] {isotopeCluster.IsotopePatternStart}, new double[1]);
		}

		public double GetMassEstimateDia(int isotopeIndex, int diaInd) {
			var isotopeCluster = GetIsotopeClusterDia(isotopeIndex, diaInd);
			return GetMassEstimateDia(new [] {isotopeIndex}, new[] {isotopeCluster.IsotopePatternStart}, new double[1], diaInd);
		}

		/// <summary>
		/// Each cluster is disposed and released. The next cluster access rereads them from disk
		/// through the lazy loaders.
		/// </summary>
		public override void Dispose() {
			base.Dispose();
			if (IsotopeClusters != null) {
				for (int i = 0; i < IsotopeClusters.Length; i++) {
					if (IsotopeClusters[i] != null) {
						IsotopeClusters[i].Dispose();
						IsotopeClusters[i] = null;
					}
				}
				IsotopeClusters = null;
			}
		}

		public override void EnsureIsotopeClusters() {
			if (IsotopeClusters == null) {
				ReadIsotopeClusters();
			}
		}

		/// <summary>
		/// A missing or unreadable window file is swallowed here, and the window stays absent from
		/// the dictionary.
		/// </summary>
		public override void EnsureIsotopeClustersDia(int index) {
			if (isotopeClustersDia == null) {
				isotopeClustersDia = new Dictionary<int, IsotopeCluster[]>();
			}
			if (!isotopeClustersDia.ContainsKey(index)) {
				try {
					ReadIsotopeClustersDia(index);
				} catch (System.Exception) {
					return;
				}
			}
		}

		public override void ClearIsotopeClustersDia() {
			isotopeClustersDia.Clear();
			isotopeClustersDia = null;
		}

		public override int IsotopeClusterCount {
			get {
				EnsureIsotopeClusters();
                 return IsotopeClusters.Length;
			}
		}

		/// <summary>
		/// Relies on EnsureIsotopeClustersDia having stored the window. If the read failed, the
		/// lookup throws.
		/// </summary>
		public override int GetIsotopeClusterCountDia(int index) {
			EnsureIsotopeClustersDia(index);
			return isotopeClustersDia[index].Length;
		}


		public int IsotopeClusterCountChargeGreaterOne {
			get {
				EnsureIsotopeClusters();
				int n = 0;
				foreach (IsotopeCluster ic in IsotopeClusters) {
					if (ic.Charge > 1) {
						n++;
					}
				}
				return n;
			}
		}

		/// <summary>
		/// Intensity-weighted mean of monoisotopic mass estimates taken from each member. Each
		/// member's m/z becomes a neutral mass, (mz - proton) * charge; for example, m/z 500.5 at
		/// charge 2 gives about 998.99. The average offset of its isotope position is then
		/// subtracted. Members whose position j + isotopePatternStart is negative are skipped.
		/// firstScanInd and lastScanInd span the union of member scan ranges and stay at
		/// int.MaxValue and int.MinValue when no member is used.
		/// </summary>
		public override double GetFullIsotopePatternMassEstimateNoBootstrap(int isotopeClusterIndex, int isotopePatternStart,
			out double intensity, out int npoints, out int firstScanInd, out int lastScanInd, out int niso) {

			var ic = GetIsotopeCluster(isotopeClusterIndex);
			double mass = 0;
			intensity = 0;
			npoints = 0;
			niso = 0;
			int charge = ic.Charge;
			firstScanInd = int.MaxValue;
			lastScanInd = int.MinValue;

			for (int j = 0; j < ic.Count; j++) {
				var pos = j + isotopePatternStart;
				if (pos < 0) continue;
				var memberI = ic.Members[j];
				int np, firstScanInd1, lastScanInd1;
				var mz = GetMz(memberI, out np, out firstScanInd1, out lastScanInd1, ic.Intensity);
				var m = (mz - Molecule.massProton) * charge;
				mass += Intensities[memberI] * (m - MolUtil.GetAverageDifferenceToMonoisotope(m, j + isotopePatternStart));
				intensity += Intensities[memberI];
				firstScanInd = Math.Min(firstScanInd1, firstScanInd);
				lastScanInd = Math.Max(lastScanInd1, lastScanInd);
				npoints += np;
				niso++;
			}

			// When the first pass gathered no intensity, for instance because every member sat at
			// a negative position, this pass uses all members. It applies a linear offset,
			// position times the one-step difference, which can be negative. This pass does not
			// update the scan range, npoints or niso.
			if (intensity == 0) {
				for (int j = 0; j < ic.Count; j++) {
					var memberI = ic.Members[j];
					int np, firstScanInd1, lastScanInd1;
					var mz = GetMz(memberI, out np, out firstScanInd1, out lastScanInd1, ic.Intensity);
					var m = (mz - Molecule.massProton) * charge;
					mass += Intensities[memberI] * (m - (j + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(m, 1));
					intensity += Intensities[memberI];
				}
			}

			mass /= intensity;
			return mass;
		}

		/// <summary>
		/// Same computation as GetFullIsotopePatternMassEstimateNoBootstrap, but member m/z values
		/// come from GetMzUncalibrated, so no calibration or recalibration is applied.
		/// </summary>
		public override double GetFullIsotopePatternMassEstimateNoBootstrapUncalibrated(int isotopeClusterIndex, int isotopePatternStart,
			out double intensity, out int npoints, out int firstScanInd, out int lastScanInd, out int niso) {

			var ic = GetIsotopeCluster(isotopeClusterIndex);
			double mass = 0;
			intensity = 0;
			npoints = 0;
			niso = 0;
			int charge = ic.Charge;
			firstScanInd = int.MaxValue;
			lastScanInd = int.MinValue;

			for (int j = 0; j < ic.Count; j++) {
				var pos = j + isotopePatternStart;
				if (pos < 0) continue;
				var memberI = ic.Members[j];
				int np, firstScanInd1, lastScanInd1;
				var mz = GetMzUncalibrated(memberI, out np, out firstScanInd1, out lastScanInd1, ic.Intensity);
				var m = (mz - Molecule.massProton) * charge;
				mass += Intensities[memberI] * (m - MolUtil.GetAverageDifferenceToMonoisotope(m, j + isotopePatternStart));
				intensity += Intensities[memberI];
				firstScanInd = Math.Min(firstScanInd1, firstScanInd);
				lastScanInd = Math.Max(lastScanInd1, lastScanInd);
				npoints += np;
				niso++;
			}

			if (intensity == 0) {
				for (int j = 0; j < ic.Count; j++) {
					var memberI = ic.Members[j];
					int np, firstScanInd1, lastScanInd1;
					var mz = GetMzUncalibrated(memberI, out np, out firstScanInd1, out lastScanInd1, ic.Intensity);
					var m = (mz - Molecule.massProton) * charge;
					mass += Intensities[memberI] * (m - (j + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(m, 1));
					intensity += Intensities[memberI];
				}
			}

			mass /= intensity;
			return mass;
		}

		/// <summary>
		/// DIA variant of the weighted mass estimate, using the window's clusters, peaks and
		/// intensities. It has no scan-range or isotope-count outputs. Unlike the MS1 versions, the
		/// fallback pass also adds to npoints.
		/// </summary>
		public override double GetFullIsotopePatternMassEstimateNoBootstrapDia(int isotopeClusterIndex, int isotopePatternStart,
	out double intensity, out int npoints, int diaInd) {

			var ic = GetIsotopeClusterDia(isotopeClusterIndex, diaInd);
			double mass = 0;
			intensity = 0;
			npoints = 0;
			int charge = ic.Charge;

			for (int j = 0; j < ic.Count; j++) {
				var pos = j + isotopePatternStart;
				if (pos < 0) continue;
				var memberI = ic.Members[j];
				int np, firstScanInd1, lastScanInd1;
				var mz = GetMzDia(memberI, out np, out firstScanInd1, out lastScanInd1, ic.Intensity, diaInd);
				var m = (mz - Molecule.massProton) * charge;
				mass += GetIntensitiesDia(diaInd)[memberI] * (m - MolUtil.GetAverageDifferenceToMonoisotope(m, j + isotopePatternStart));
				intensity += GetIntensitiesDia(diaInd)[memberI];
				npoints += np;
			}

			if (intensity == 0) {
				for (int j = 0; j < ic.Count; j++) {
					var memberI = ic.Members[j];
					int np, firstScanInd1, lastScanInd1;
					var mz = GetMzDia(memberI, out np, out firstScanInd1, out lastScanInd1, ic.Intensity, diaInd);
					var m = (mz - Molecule.massProton) * charge;
					mass += GetIntensitiesDia(diaInd)[memberI] * (m - (j + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(m, 1));
					intensity += GetIntensitiesDia(diaInd)[memberI];
					npoints += np;
				}
			}

			mass /= intensity;
			return mass;
		}

		/// <summary>
		/// Seeks to the stored file position before each read, so results do not depend on where
		/// earlier reads left the shared reader.
		/// </summary>
		public Peak GetPeak(int index) {
			if (dataReader == null) {
				InitReader();
			}
			dataReader.BaseStream.Seek(FilePos[index], SeekOrigin.Begin);
			return new Peak(dataReader);
		}

		public Peak GetPeakDia(int diaIndex, int peakIndex) {
			if (!dataReaderDia.ContainsKey(diaIndex)) {
				InitReaderDia(diaIndex);
			}
			dataReaderDia[diaIndex].BaseStream.Seek(GetFilePosDia(diaIndex)[peakIndex], SeekOrigin.Begin);
			return new Peak(dataReaderDia[diaIndex]);
		}

		/// <summary>
		/// Reads every record sequentially from the start, because records are read one after
		/// another rather than by seeking. Only the requested indices are kept, and FilePos.Length
		/// gives the record count.
		/// </summary>
		public Dictionary<int, GenericPeak> GetPeaks(HashSet<int> indices) {
			if (dataReader == null) {
				InitReader();
			}
			dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
			var ret = new Dictionary<int, GenericPeak>();
			for (int i = 0; i < FilePos.Length; i++) {
				var p = new Peak(dataReader);
				if (indices.Contains(i)) {
					ret.Add(i, p);
				}
			}
			return ret;
		}

		public Peak GetPeakNeucode(int index) {
			if (dataReaderNeucode == null) {
				InitReaderNeucode();
			}
			dataReaderNeucode.BaseStream.Seek(FilePosNeucode[index], SeekOrigin.Begin);
			return new Peak(dataReaderNeucode);
		}

		/// <summary>
		/// Builds two channels for RatioCalculation.Vectorize. The first channel comes from the
		/// cluster's standard members and holds neutral masses, charge * (mz - proton), despite the
		/// array's name, together with each peak's original intensity profile and scan indices. The
		/// second channel is taken as given. Calibration is loaded first because the m/z lookup
		/// uses it.
		/// </summary>
		public Dictionary<Tuple<int, int>, double>[] Vectorize(IsotopeCluster ic1, double[][] diffDistr1, double[] masses2,
	double[][] intens2, int[][] scanIndices2, double[][] diffDistr2, double approxMass) {
			if (MzDependentCalibration == null) {
				ReadCalibration();
			}
			double[][] intens = new double[2][];
			double[][][] profile = new double[2][][];
			int[][][] scanIndXics = new int[2][][];
			var charge = ic1.Charge;

			// first channel
			// get members by mass
			var peakInds = ic1.GetStandardMembers(approxMass);
			intens[0] = new double[peakInds.Length];
			profile[0] = new double[peakInds.Length][];
			scanIndXics[0] = new int[peakInds.Length][];
			for (int k = 0; k < peakInds.Length; k++) {
				intens[0][k] = charge * (GetMz(peakInds[k], ic1.Intensity) - Molecule.massProton);
				var p = GetPeak(peakInds[k]);
				profile[0][k] = p.OrigIntensityProfile;
				scanIndXics[0][k] = p.ScanIndices;
			}

			// second channel
			intens[1] = masses2;
			profile[1] = intens2;
			scanIndXics[1] = scanIndices2;

			return RatioCalculation.Vectorize(intens, profile, scanIndXics, charge, new[] { diffDistr1, diffDistr2 }, new[] { 0, 0 });
		}


		/// <summary>
		/// Does not dispose p, unlike GetMz, so the caller keeps ownership of the peak.
		/// </summary>
		public override double GetMzNodispose(GenericPeak p, out int npoints, out double fwhm, out int firstScanInd,
			out int lastScanInd, double intensity) {
			fwhm = p.Fwhm;
			npoints = p.Count;
			firstScanInd = p.FirstScanIndex;
			lastScanInd = p.LastScanIndex;
			return p.CalcAverageMz(MzDependentCalibration, intensDependentCalibration, null, MassRecalibrationInPpm, intensity);
		}


		/// <summary>
		/// Reads the peak, computes the calibrated, intensity-dependent average m/z and disposes
		/// the peak. The peak must not be kept after this call.
		/// </summary>
		public override double GetMz(int peakIndex, out int npoints, out double fwhm, out int firstScanInd,
			out int lastScanInd, double intensity) {
			var p = GetPeak(peakIndex);
			fwhm = p.Fwhm;
			npoints = p.Count;
			firstScanInd = p.FirstScanIndex;
			lastScanInd = p.LastScanIndex;
			var ret = p.CalcAverageMz(MzDependentCalibration, intensDependentCalibration, null, MassRecalibrationInPpm, intensity);
			p.Dispose();
			return ret;
		}

		public override double GetMzUncalibrated(int peakIndex, out int npoints, out double fwhm, out int firstScanInd,
			out int lastScanInd, double intensity) {
			var p = GetPeak(peakIndex);
			fwhm = p.Fwhm;
			npoints = p.Count;
			firstScanInd = p.FirstScanIndex;
			lastScanInd = p.LastScanIndex;
			var ret = p.CalcAverageMzUncalibrated();
			p.Dispose();
			return ret;
		}

		public override double GetMzDia(int peakIndex, out int npoints, out double fwhm, out int firstScanInd, out int lastScanInd,
			double intensity, int diaInd) {
			var p = GetPeakDia(diaInd, peakIndex);
			fwhm = p.Fwhm;
			npoints = p.Count;
			firstScanInd = p.FirstScanIndex;
			lastScanInd = p.LastScanIndex;
			var ret = p.CalcAverageMz(MzDependentCalibration, intensDependentCalibration, null, MassRecalibrationInPpm, intensity);
			p.Dispose();
			return ret;
		}

		/// <summary>
		/// Reopens or rewinds the reader, feeds every peak into the shared a, b and valid
		/// accumulators, then closes the reader and sets it to null. The next peak access therefore
		/// reopens it.
		/// </summary>
		public void CalcCalibrationMatrix(double[,] a, double[] b, bool[] valid) {
			if (dataReader == null) {
				InitReader();
			} else {
				dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
			}
			// Records are read sequentially from the start of the file, PeakCount times.
			for (int i = 0; i < PeakCount; i++) {
				var p = new Peak(dataReader);
				p.CalcCalibrationMatrix(a, b, valid);
			}
			if (dataReader != null) {
				dataReader.Close();
				dataReader = null;
			}
		}

		/// <summary>
		/// Writes every corrected peak to a temporary file. It closes the reader before deleting
		/// the data file and moving the temporary file into its place, because the open reader
		/// holds the file being replaced.
		/// </summary>
		public override void CorrectMasses(double[] scanDependentCali, bool isPpm, IntensityDetermination intensityDetermination) {
			var tmpName = dataPath + Suffix.tmp1;
			var writer = FileUtils.GetBinaryWriter(tmpName);
			if (dataReader == null) {
				InitReader();
			} else {
				dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
			}
			for (int i = 0; i < PeakCount; i++) {
				var p = new Peak(dataReader);
				p.CorrectMasses(scanDependentCali, isPpm, intensityDetermination);
				p.Write(writer);
			}
			writer.Close();
			if (dataReader != null) {
				dataReader.Close();
				dataReader = null;
			}
			File.Delete(dataPath);
			File.Move(tmpName, dataPath);
		}

		/// <summary>
		/// peakInds must be sorted ascending for Array.BinarySearch. Each record index is visited
		/// once, so no key is added twice. The reader is left open and positioned at the end.
		/// </summary>
		public void ReadPeaks(Dictionary<int, Peak> cache, int[] peakInds) {
			if (dataReader == null) {
				InitReader();
			} else {
				dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
			}
			for (int i = 0; i < PeakCount; i++) {
				var p1 = new Peak(dataReader);
				if (Array.BinarySearch(peakInds, i) >= 0) {
					cache.Add(i, p1);
				}
			}
		}

		public override void ReadPeaks(Cache<int, GenericPeak> cache, int[] peakInds) {
			if (dataReader == null) {
				InitReader();
			} else {
				dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
			}
			for (int i = 0; i < PeakCount; i++) {
				var p1 = new Peak(dataReader);
				if (Array.BinarySearch(peakInds, i) >= 0) {
					cache.Add(i, p1);
				}
			}
		}

		/// <summary>
		/// DIA multiplets keyed by window index. SetMultipletsDia changes only this in-memory copy.
		/// </summary>
		private readonly Dictionary<int, Multiplet[]> multipletsDia = new Dictionary<int, Multiplet[]>();

		public void SetMultipletsDia(int index, Multiplet[] value) {
			multipletsDia[index] = value;
		}

		internal Dictionary<int, Tuple<double, double>> diaMassRanges = new Dictionary<int, Tuple<double, double>>();

		/// <summary>
		/// A missing window file is cached as an empty array, so later calls return 0 without
		/// trying the file again.
		/// </summary>
		internal int GetMultipletCountDia(int index) {
			if (!multipletsDia.ContainsKey(index)) {
				try {
					ReadMultipletsDia(index);
				} catch (FileNotFoundException) {
					multipletsDia[index] = new Multiplet[0];
					return 0;
				}
			}
			return multipletsDia[index].Length;
		}

		private void ReadMultipletsDia(int index) {
			var reader = FileUtils.GetBinaryReader(GetMultipletPathDia(index));
			int length = reader.ReadInt32();
			multipletsDia[index] = new Multiplet[length];
			for (int j = 0; j < length; j++) {
				multipletsDia[index][j] = new Multiplet(reader);
			}
			reader.Close();
		}

		/// <summary>
		/// A negative multiplet index returns null, matching the cluster getters. The window is
		/// read from disk on first access.
		/// </summary>
		public Multiplet GetMultipletDia(int index, int diaIndex) {
			if (!multipletsDia.ContainsKey(diaIndex)) {
				ReadMultipletsDia(diaIndex);
			}
			return index < 0 ? null : multipletsDia[diaIndex][index];
		}

		/// <summary>
		/// Calibration is loaded before the mass is computed from the multiplet.
		/// </summary>
		public double GetCalibratedMultipletMassDia(int multipletInd, int diaInd) {
			if (MzDependentCalibration == null) {
				ReadCalibration();
			}
			var multiplet = GetMultipletDia(multipletInd, diaInd);
			return GetCalibratedMultipletMassDia(multiplet, diaInd);
		}

		public int GetMultipletChargeDia(int i, int diaInd) {
			return GetMultipletChargeDia(GetMultipletDia(i, diaInd), diaInd);
		}

		/// <summary>
		/// Sums the intensities of the multiplet's isotope clusters in that window and skips
		/// entries of -1. For example, indices [4, -1, 7] with intensities 100 and 50 give 150.
		/// </summary>
		public double GetMultipletClusterIntensityDia(int ind, IPeakListLayer layer, int diaInd) {
			var m = GetMultipletDia(ind, diaInd);
			int[] iso = m.IsotopeClusterIndices;
			double sum = 0;
			foreach (var j in iso) {
				if (j == -1) {
					continue;
				}
				var intens = GetIsotopeClusterIntensityDia(j, layer.GetPeak, diaInd);
				sum += intens;
			}
			return sum;
		}


		/// <summary>
		/// A multiplet linked to the scan is checked first and yields its summed intensities.
		/// Otherwise the linked isotope cluster is used. With neither, charge is -1 and the other
		/// results are NaN. ionMobilityInd is NaN in every branch.
		/// </summary>
		public override double GetRt(int scanNumber, out int charge, out double intens, out double ionMobilityInd) {
			var multipletInfo = GetMultipletInfoForMsmsScanNumber(scanNumber);
			if (multipletInfo != null) {
				int multipletInd = multipletInfo[0];
				var multiplet = GetMultiplet(multipletInd);
				charge = GetMultipletCharge(multipletInd);
				intens = multiplet.Intensities.Sum();
				ionMobilityInd = Double.NaN;
				return multiplet.RetentionTime;
			}

			int isoInd = GetIsotopeIndexForMsmsScanNumber(scanNumber);
			if (isoInd != -1) {
				var ic = GetIsotopeCluster(isoInd);
				charge = ic.Charge;
				intens = ic.Intensity;
				ionMobilityInd = Double.NaN;
				return ic.RetentionTime;
			}

			charge = -1;
			intens = Double.NaN;
			ionMobilityInd = Double.NaN;
			return Double.NaN;
		}

		public void PrecalcIntensities() {
			// Passes this layer's lazy cluster getter and batch peak reader to the shared
			// precalculation.
			Deisotoping.PrecalcIntensities(IsotopeClusterCount, GetIsotopeCluster, Intensities, GetPeaks);
		}

		public void CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges) {
			// Replaces any loaded clusters. WriteIsotopeClusters must be called to persist them.
			this.IsotopeClusters = FeatureDetectionUtil.CreateIsotopeClusters(clusterInd, clusterCharges, CenterMz);
		}

		public override void FindChargePairs(BasicGroupParams par) {
			FindChargePairs(par, GetIsotopeCluster, GetPeak);
		}

		public override void CalcIntensityCorrection(BasicGroupParams par, RawFileLayer rawFile) {
			CalcIntensityCorrection(par, rawFile, GetIsotopeCluster);
		}

	}
}
