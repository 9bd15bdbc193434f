/*
 * Builds ETD-type fragment masses with an annotation for each entry, choosing the ion series by
 * EtdSeriesType. The PlusY types add y ions. The Restricted and Complete types, with or without
 * PlusY, add c, z-dot and z-prime ions. The Complete types also add cm and cp series. Each series
 * is appended as its own block to growing lists, and neighbor links chain entries within a block,
 * with -1 at the block ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MsLib.Annot;
using MsLib.Search;
using BaseLibS.Mol;
using BaseLibS.Graph;
using BaseLibS.Param;

namespace MsLib.Fragment {
	public static class FragmentSeriesEtd {
		/// <summary>
		/// Generates ETD query masses with their annotations.
		/// </summary>
		internal static double[] GetEtdQueryMasses(string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass
			, PeptideModificationInfo fixedMods, PeptideModificationState varMods, int charge, out PeakAnnotation[] description
			, bool calcNeighbors, out short[] left, out short[] right, bool includeNeutralLoss, bool higherCharges
			, double[] fixedMasses, char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod
            , EtdSeriesType type, Dictionary<ushort, Modification2> specialMods) {
			FragmentSeries.CreateAnnot();
			double[] yMasses = FragmentSeries.GetCtermMasses(sequence, ctermInds, ctermMass, out int y2Ind
				, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);
			double[] bMasses = FragmentSeries.GetNtermMasses(sequence, ntermInds, ntermMass, out int b2Ind, out int diInd
				, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);
			// The lists grow as blocks are added, so no capacity estimate is needed, and the
			// returned arrays hold exactly the entries written.
			List<double> queryMasses = new List<double>();
			List<PeakAnnotation> annot = new List<PeakAnnotation>();
			List<short> lefts = null, rights = null;
			if (calcNeighbors) {
				lefts = new List<short>();
				rights = new List<short>();
			}
			if (type == EtdSeriesType.RestrictedPlusY || type == EtdSeriesType.CompletePlusY) {
                double[] ySeries = FragmentSeries.GetYSeries(yMasses);
                for (int i = 0; i < ySeries.Length; i++) {
					queryMasses.Add(ySeries[i]);
					annot.Add((i >= 200) ? null : FragmentSeries.ySeriesAnnot[(ctermInds == null) ? i : ctermInds[i]]);
                    if (calcNeighbors) {
                        // lefts.Count before the Add equals the index of the new entry, and after
                        // the Add it equals index + 1, which rights uses, so lefts must be added
                        // first. Example: an entry at index 6 gets left 5 and right 7.
                        lefts.Add((short)((i == 0) ? -1 : lefts.Count - 1));
                        rights.Add((short)((i == ySeries.Length - 1) ? -1 : lefts.Count));
                    }
                }
            }
			// A type that matches none of the tests leaves all lists empty, which gives empty
			// arrays.
			if (type == EtdSeriesType.Restricted || type == EtdSeriesType.RestrictedPlusY || type == EtdSeriesType.Complete || type == EtdSeriesType.CompletePlusY) {
				/// determine the n- and c- terminal masses of the fragment ions
				double[] cSeries = FragmentSeries.GetCSeries(bMasses);
				for (int i = 0; i < cSeries.Length; i++) {
					queryMasses.Add(cSeries[i]);
					// c masses come from bMasses, so their labels are indexed through ntermInds
					// like the b series in the CID path.
					annot.Add((i >= 200) ? null : FragmentSeries.cSeriesAnnot[(ntermInds == null) ? i : ntermInds[i]]);
					if (calcNeighbors) {
						lefts.Add((short)((i == 0) ? -1 : lefts.Count - 1));
						rights.Add((short)((i == cSeries.Length - 1) ? -1 : lefts.Count));
					}
				}
                // The z series are computed from the sequence rather than from ctermInds, so they
                // take their annotations from the returned arrays.
                double[] zDotSeries = FragmentSeries.GetZDotSeries(sequence, fixedMods, varMods, out PeakAnnotation[] zDotAnnote, specialMods);
                for (int i = 0; i < zDotSeries.Length; i++) {
					queryMasses.Add(zDotSeries[i]);
					annot.Add((i >= 200) ? null : zDotAnnote[i]);
					if (calcNeighbors) {
						lefts.Add((short)((i == 0) ? -1 : lefts.Count - 1));
						rights.Add((short)((i == zDotSeries.Length - 1) ? -1 : lefts.Count));
					}
				}
                double[] zPrimeSeries = FragmentSeries.GetZPrimeSeries(sequence, fixedMods, varMods, out PeakAnnotation[] zPrimeAnnote, specialMods);
                for (int i = 0; i < zPrimeSeries.Length; i++) {
					queryMasses.Add(zPrimeSeries[i]);
					annot.Add((i >= 200) ? null : zPrimeAnnote[i]);
					if (calcNeighbors) {
						lefts.Add((short)((i == 0) ? -1 : lefts.Count - 1));
						rights.Add((short)((i == zPrimeSeries.Length - 1) ? -1 : lefts.Count));
					}
				}
			}
			if (type == EtdSeriesType.CompletePlusY || type == EtdSeriesType.Complete) {
				double[] cmSeries = FragmentSeries.GetCmSeries(bMasses);
				for (int i = 0; i < cmSeries.Length; i++) {
					queryMasses.Add(cmSeries[i]);
					annot.Add((i >= 200) ? null : FragmentSeries.cmSeriesAnnot[(ntermInds == null) ? i : ntermInds[i]]);
					if (calcNeighbors) {
						lefts.Add((short)((i == 0) ? -1 : lefts.Count - 1));
						rights.Add((short)((i == cmSeries.Length - 1) ? -1 : lefts.Count));
					}
				}
                // Like the z series, cp masses and labels are derived from the sequence and come
                // back together.
                double[] cpSeries = FragmentSeries.GetCpSeries(sequence, fixedMods, varMods, out PeakAnnotation[] cpAnnote, specialMods);
                for (int i = 0; i < cpSeries.Length; i++) {
					queryMasses.Add(cpSeries[i]);
					annot.Add((i >= 200) ? null : cpAnnote[i]);
					if (calcNeighbors) {
						lefts.Add((short)((i == 0) ? -1 : lefts.Count - 1));
						rights.Add((short)((i == cpSeries.Length - 1) ? -1 : lefts.Count));
					}
				}
			}
			// The annotation and neighbor arrays stay parallel to the mass array because each
			// block adds to all lists in step.
			description = annot.ToArray();
			left = calcNeighbors ? lefts.ToArray() : null;
			right = calcNeighbors ? rights.ToArray() : null;
			return queryMasses.ToArray();
		}
	}
}
