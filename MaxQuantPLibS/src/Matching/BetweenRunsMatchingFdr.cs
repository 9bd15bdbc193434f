/*
 * Scores each between-run match into one run with an error rate and writes the rates next to the
 * run's data. Two temporary mass-list files are read: identified and unidentified matches. Each
 * match into this run gives three features: how far its calibrated retention time lies from the
 * mass list's average, its log summed intensity, and its calibrated retention time. Log10Pep turns
 * the standardized features into local density scores, and a one-neighbour KNN regression learns
 * those scores. Calculate then predicts a score for every identified match, converts the
 * predictions into error rates and cumulative averages, and writes them ordered by multiplet
 * index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Api;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MsLib.Util;
using NumPluginBase.Regression;
using NumPluginSvm;
using Vector = BaseLibS.Num.Vector;

namespace MaxQuantPLibS.Matching
{
	public static class BetweenRunsMatchingFdr
	{
		public static void Calculate(string combinedFolder, string mqparFile, int fileIndex)
		{
			MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
			GroupParams groupPars = mqpar.GetGroupParamsForFile(fileIndex);
			MatchType mt = mqpar.GetGroupParamsForFile(fileIndex).GetMatchType();
			// Returns without writing anything when the group does no matching or matches by
			// features only.
			if (mt == MatchType.Not || mt == MatchType.UseFeatures)
			{
				return;
			}
			Run run = new Run(mqpar.FilePaths[fileIndex]);
			RunLayer rl = run.GetPosLayer();
			// The stored positions are byte offsets into the mass-list file; each one is sought
			// and a single MassList is read from there.
			BinaryReader br = FileUtils.GetBinaryReader(Path.Combine(combinedFolder, Suffix.matchesFilePos));
			long[] matchPoss = FileUtils.ReadInt64Array(br);
			br.Close();
			BinaryReader brMl = FileUtils.GetBinaryReader(Path.Combine(combinedFolder, Suffix.tmpMassLists));
			List<double> lnInis = new List<double>();
			List<double> tAlList = new List<double>();
			List<double> tAcList = new List<double>();
			foreach (long ml in matchPoss)
			{
				brMl.BaseStream.Seek(ml, SeekOrigin.Begin);
				MassList mlist = new MassList(brMl);
				if (!mlist.ContainsFileIndexFdr(fileIndex))
				{
					continue;
				}
				int tarMultInd = mlist.GetMultipletIndexFromFileIndexFdr(fileIndex);
				Multiplet tarMult = rl.PeakListLayer.GetMultiplet(tarMultInd);
				double tAlTar = rl.PeakListLayer.GetCalibratedRtFromRt(tarMult.RetentionTime);
				double intensity = ArrayUtils.Sum(tarMult.Intensities);
				double lnIni = Math.Log(intensity);
				double tAcTar = tAlTar - mlist.AvCalibTime;
				// Only matches at least 1e-9 above the mass list's average calibrated time enter
				// training; a skipped match is left out of all three lists, so their indices stay
				// aligned.
				if (tAcTar < 1e-9) continue;
				lnInis.Add(lnIni);
				tAcList.Add(tAcTar);
				tAlList.Add(tAlTar);
			}
			// Unidentified mass lists feed the same three feature lists, so the model trains on
			// both kinds, while the scoring pass below covers identified matches only.
			br = FileUtils.GetBinaryReader(combinedFolder + Path.DirectorySeparatorChar + "matchesFilePosU");
			long[] matchUnidentifiedPoss = FileUtils.ReadInt64Array(br);
			br.Close();
			br = FileUtils.GetBinaryReader(Path.Combine(combinedFolder, Suffix.tmpMassLists + "_unidentified"));
			foreach (long ml in matchUnidentifiedPoss)
			{
				br.BaseStream.Seek(ml, SeekOrigin.Begin);
				MassList mlist = new MassList(br);
				if (!mlist.ContainsFileIndexFdr(fileIndex))
				{
					continue;
				}
				int tarMultInd = mlist.GetMultipletIndexFromFileIndexFdr(fileIndex);
				Multiplet tarMult = rl.PeakListLayer.GetMultiplet(tarMultInd);
				double tAlTar = rl.PeakListLayer.GetCalibratedRtFromRt(tarMult.RetentionTime);
				double intensity = ArrayUtils.Sum(tarMult.Intensities);
				double lnIni = Math.Log(intensity);
				double tAcTar = tAlTar - mlist.AvCalibTime;
				if (tAcTar < 1e-9) continue;
				lnInis.Add(lnIni);
				tAcList.Add(tAcTar);
				tAlList.Add(tAlTar);
			}
			// These means and deviations are kept so that the scoring pass standardizes with the
			// same training statistics.
			double meanGroupRelativeRTCombinedPeakList = ArrayUtils.MeanAndStddev(tAlList, out var stddevGroupRelativeRTCombinedPeakList);
			double meanRelativeRTMassList = ArrayUtils.MeanAndStddev(tAcList, out double stddevRelativeRTMassList);
			double meanIntensity = ArrayUtils.MeanAndStddev(lnInis, out double stddevIntensity);
			for (int i = 0; i < tAcList.Count; i++)
			{
				tAcList[i] = (tAcList[i] - meanRelativeRTMassList) / stddevRelativeRTMassList;
				lnInis[i] = (lnInis[i] - meanIntensity) / stddevIntensity;
				tAlList[i] = (tAlList[i] - meanGroupRelativeRTCombinedPeakList) / stddevGroupRelativeRTCombinedPeakList;
			}
			int numMatches = tAcList.Count;
			// The bin size given to Log10Pep is 1500, or the number of training points when there
			// are fewer.
			int nHighDens = 1500;
			if (nHighDens > numMatches)
			{
				nHighDens = numMatches;
			}
			// The time distance becomes Log10Pep's density axis, and log intensity and calibrated
			// time become its two window axes; 8 is the half-width of the neighbour window used
			// for gaps.
			double[] targetDensities = Log10Pep(tAcList, lnInis, tAlList, 8, nHighDens);
			int nTarg = targetDensities.Length;
			Vector.BaseVector[] trainDat = new Vector.BaseVector[nTarg];
			for (int i = 0; i < trainDat.Length; i++)
			{
				trainDat[i] = new Vector.DoubleArrayVector(new[] { tAcList[i],
					lnInis[i], tAlList[i] });
			}
			RegressionMethod squaredNnd = GetKnnRegressionModel(out Parameters kp);
			// The training set is capped at 100000 points by a fixed-seed permutation, so repeated
			// runs pick the same subset; features and targets share one index array and stay
			// paired.
			if (trainDat.Length > 100000)
			{
				Random2 rand = new Random2(7);
				int[] inds = ArrayUtils.SubArray(rand.NextPermutation(trainDat.Length), 100000);
				trainDat = ArrayUtils.SubArray(trainDat, inds);
				targetDensities = ArrayUtils.SubArray(targetDensities, inds);
			}
			RegressionModel knnModel = squaredNnd.Train(trainDat, targetDensities, kp, 1);
			List<int> multInds = new List<int>();
			List<double> fdrs = new List<double>();
			// In this scoring pass every identified mass list holding this file is scored, with no
			// time-difference filter, and standardized by the training statistics.
			foreach (long dt in matchPoss)
			{
				brMl.BaseStream.Seek(dt, SeekOrigin.Begin);
				MassList mlist = new MassList(brMl);
				if (!mlist.ContainsFileIndex(fileIndex))
				{
					continue;
				}
				int tarMultInd = mlist.GetMultipletIndex(mlist.GetIndexFromFileIndex(fileIndex));
				Multiplet tarMult = rl.PeakListLayer.GetMultiplet(tarMultInd);
				double tAlTar = rl.PeakListLayer.GetCalibratedRtFromRt(tarMult.RetentionTime);
				double intensity = ArrayUtils.Sum(tarMult.Intensities);
				double lnIni = Math.Log(intensity);
				double tAcTar = tAlTar - mlist.AvCalibTime;
				double tAlTar2 = tAlTar;
				tAcTar = (tAcTar - meanRelativeRTMassList) / stddevRelativeRTMassList;
				lnIni = (lnIni - meanIntensity) / stddevIntensity;
				tAlTar2 = (tAlTar2 - meanGroupRelativeRTCombinedPeakList) / stddevGroupRelativeRTCombinedPeakList;
				Vector.BaseVector testData = new Vector.DoubleArrayVector(new[] { tAcTar, lnIni, tAlTar2 });
				double priorErrProb = knnModel.Predict(testData);
				// The log10 score is turned back into a rate: a prediction of 2 gives 0.01.
				double fdr = Math.Pow(10, -priorErrProb);
				multInds.Add(tarMultInd);
				fdrs.Add(fdr);
			}
			int[] order = multInds.ToArray();
			double[] targetfdrs = fdrs.ToArray();
			// This is a running mean over the rates taken in ascending order, so rates 0.01, 0.03,
			// 0.05 get cumulative values 0.01, 0.02, 0.03, each stored at its original position.
			int[] orofdrs = ArrayUtils.Order(targetfdrs);
			double[] clfdrs = new double[targetfdrs.Length];
			double s = 0;
			double j = 0;
			foreach (int ind in orofdrs)
			{
				++j;
				s += targetfdrs[ind];
				clfdrs[ind] = s / j;
			}
			// All three arrays are reordered by ascending multiplet index, and the file holds
			// indices, rates and cumulative rates in that order.
			orofdrs = ArrayUtils.Order(order);
			order = ArrayUtils.SubArray(order, orofdrs);
			targetfdrs = ArrayUtils.SubArray(targetfdrs, orofdrs);
			clfdrs = ArrayUtils.SubArray(clfdrs, orofdrs);
			BinaryWriter bw = FileUtils.GetBinaryWriter(rl.BasePath + Suffix.mbrFdr);
			FileUtils.Write(order, bw);
			FileUtils.Write(targetfdrs, bw);
			FileUtils.Write(clfdrs, bw);
			bw.Close();
		}

		private static RegressionMethod GetKnnRegressionModel(out Parameters p)
		{
			RegressionMethod squaredNnd = new KnnRegression();
			p = squaredNnd.Parameters;
			p.GetParam<int>("Number of neighbours").Value = 1;
			return squaredNnd;
		}

		private static RegressionMethod GetSvmRegressionModel(out Parameters p)
		{
			RegressionMethod squaredNnd = new SvmRegression();
			p = squaredNnd.Parameters;
			p.GetParam<double>("C").Value = 10;
			ParameterWithSubParams<int> kernelPars = p.GetParamWithSubParams<int>("Kernel");
			kernelPars.Value = 2;
			kernelPars.GetSubParameters().GetParam<double>("Gamma").Value = 0.1;
			return squaredNnd;
		}
		/// <summary>
		/// Gives each point a log10 density score for its dts value among points that share a
		/// window in ts and in lnis. Each window spans nGroup consecutive sorted points and slides
		/// by a tenth of nGroup; with n = 10000 and binSize = 1500 that is nGroup = 3872 and nStep
		/// = 387. A point's result is the median of its scores over every window that kept it.
		/// </summary>
		private static double[] Log10Pep(IList<double> dts, IList<double> lnis, IList<double> ts, int bin,
			int binSize)
		{
			int n = dts.Count;
			int[] tInds = ArrayUtils.Order(ts);
			int[] lnInds = ArrayUtils.Order(lnis);
			List<double>[] allLogPeps = new List<double>[n];
			for (int i = 0; i < n; i++)
			{
				allLogPeps[i] = new List<double>();
			}
			int nGroup = Math.Max((int)Math.Sqrt(n * binSize), 1);
			int nStep = Math.Max(nGroup / 10, 1);
			// The step is clamped at n - nGroup so that the last window ends at the final sorted
			// point, and the break at that value is what ends each loop.
			for (int i = 0; i < n; i = (int)Math.Min(i + nStep, n - nGroup))
			{
				double tLo = ts[tInds[i]];
				double tHi = ts[tInds[i + nGroup - 1]];
				// isD is true when the ts window's middle lies in the lower half of the sorted
				// points, and it picks which end of the dts distribution serves as reference.
				bool isD = i + nGroup / 2 < tInds.Length / 2;
				for (int j = 0; j < n; j = (int)Math.Min(j + nStep, n - nGroup))
				{
					double lnIni = lnis[lnInds[j]];
					double lnIhi = lnis[lnInds[j + nGroup - 1]];
					List<int> sel = new List<int>();
					for (int k = 0; k < n; k++)
					{
						double t = ts[k];
						double lnI = lnis[k];
						if (t >= tLo && t <= tHi && lnI >= lnIni && lnI <= lnIhi)
						{
							sel.Add(k);
						}
					}
					// Windows holding fewer than binSize / 2.5 points (600 for 1500) add no
					// scores.
					if (sel.Count < binSize / 2.5)
					{
						if (j == n - nGroup) break;
						continue;
					}
					double[] dtls = ArrayUtils.SubArray(dts, sel);
					int[] order = ArrayUtils.Order(dtls);
					dtls = ArrayUtils.SubArray(dtls, order);
					double[] pep = new double[dtls.Length];
					double f;
					// f is the inverse of the average gap over the 2*bin+1 largest dts values when
					// isD is true, and over the smallest ones otherwise.
					if (isD)
					{
						int l = Math.Max(0, pep.Length - 1 - 2*bin);
						int h = pep.Length - 1;
						f = (h - l) / (dtls[h] - dtls[l]);
					}
					else
					{
						int h = Math.Min(pep.Length - 1, 2*bin);
						f = h / (dtls[h] - dtls[0]);
					}
					for (int k = 0; k < pep.Length; k++)
					{
						int l = Math.Max(0, k - bin);
						int h = Math.Min(pep.Length - 1, k + bin);
						// The score is log10 of the reference gap over the local gap across up to
						// 2*bin+1 neighbours, so points packed tighter than the reference score
						// positive; a local gap half the reference gives about 0.30.
						pep[k] = -Math.Log10(f / (h - l) * (dtls[h] - dtls[l]));
					}
					double[] tLogPep = new double[dtls.Length];
					for (int k = 0; k < dtls.Length; k++)
					{
						// This maps scores from dts-sorted order back to the order of sel, so each
						// score lands on its own point.
						tLogPep[order[k]] = pep[k];
					}
					for (int k = 0; k < tLogPep.Length; k++)
					{
						allLogPeps[sel[k]].Add(tLogPep[k]);
					}
					if (j == n - nGroup) break;
				}
				if (i == n - nGroup) break;
			}
			double[] tDentargs = new double[n];
			for (int i = 0; i < n; i++)
			{
				// Math.Max passes NaN through, so the check below still catches a NaN median and
				// replaces it with 1, as it does an infinite one.
				tDentargs[i] = Math.Max(ArrayUtils.Median(allLogPeps[i]), 0);
				if (double.IsNaN(tDentargs[i]) || double.IsInfinity(tDentargs[i]))
				{
					tDentargs[i] = 1;
				}
			}
			return tDentargs;
		}
	}
}
