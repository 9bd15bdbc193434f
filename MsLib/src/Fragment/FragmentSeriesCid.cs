/*
 * Builds the theoretical fragment masses of a peptide for CID-style fragmentation.
 * GetCidQueryMassesNoAnnot and GetCidQueryMassesNoDiagnostic take the same path. Cumulative N- and
 * C-terminal masses from FragmentSeries become y and b series. Water, ammonia and neutral-loss
 * variants, doubly charged ions and an a2 ion are then written in a fixed block order into
 * over-sized arrays, and the filled count is returned. GetCidQueryMasses wraps the annotated path,
 * trims it and appends diagnostic masses. The parallel dependent, left and right arrays hold slot
 * indices into the same mass array, so blocks must keep the order in which they are written.
 */
using System;
using System.Collections.Generic;
using MsLib.Annot;
using MsLib.Search;
using BaseLibS.Mol;

namespace MsLib.Fragment{
	public static class FragmentSeriesCid{

		/// <summary>
		/// Creates CID fragment masses.
		/// a2, b and y are supported.
		/// Neutral losses, doubly charged ions and diagnostic ions are allowed also.
		/// Internal fragments are not created.
		/// </summary>
		internal static double[] GetCidQueryMasses(string sequence, int[] ntermInds, int[] ctermInds,
			double[] ntermMass, double[] ctermMass,
			PeptideModificationInfo fixedMods, PeptideModificationState varMods,
			int charge, out PeakAnnotation[] annotation, out short[] dependent,
			bool calcNeighbors, out short[] left, out short[] right,
			bool includeNeutralLoss, bool secondLoss, bool higherCharges,
			bool includeWater, bool includeAmmonia, bool dependentLosses,
			double[] fixedMasses, char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod
            , Dictionary<ushort, Modification2> specialMods) {
            // Fills over-sized arrays and returns mm, the count of slots actually written. Only
            // the first mm entries of dm, an, de, ler and rir are meaningful.
            int mm = GetCidQueryMassesNoDiagnostic(sequence, ntermInds, ctermInds, ntermMass, ctermMass,
				fixedMods, varMods, charge, out double[] dm, out PeakAnnotation[] an, out short[] de, calcNeighbors,
				out short[] ler, out short[] rir, includeNeutralLoss, secondLoss, higherCharges,
				includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod
                , specialMods);
			PeakAnnotation[] diagAnnotation; double[] diagMasses;
			// Diagnostic masses depend only on the sequence and the variable modifications, so
			// they are computed apart and placed after all fragment entries.
			int n3 = FragmentSeries.GetDiagnosticMasses(sequence, varMods, out diagMasses, out diagAnnotation);
			// Example: mm = 40 fragment entries and n3 = 2 diagnostic masses give arrays of length
			// 42, which drops the spare capacity of the intermediate arrays.
			int len = mm + n3;
			double[] masses = new double[len];
			annotation = new PeakAnnotation[len];
			dependent = new short[len];
			// When calcNeighbors is false, these stay null just like ler and rir, so the copies
			// into them must stay inside the calcNeighbors test.
			left = calcNeighbors ? new short[len] : null;
			right = calcNeighbors ? new short[len] : null;
			// Copying only the first mm slots keeps the dependent and neighbor indices valid,
			// since they point at slots below mm.
			Array.Copy(dm, masses, mm);
			Array.Copy(an, annotation, mm);
			Array.Copy(de, dependent, mm);
			if (calcNeighbors) {
				Array.Copy(ler, left, mm);
				Array.Copy(rir, right, mm);
			}
			Array.Copy(diagMasses, 0, masses, mm, n3);
			Array.Copy(diagAnnotation, 0, annotation, mm, n3);
			// Diagnostic entries belong to no series, so they get no parent ion (dependent -1) and
			// no neighbors.
			for (int n = 0; n < n3; n++) {
				dependent[mm + n] = -1;
				if (calcNeighbors) {
					left[mm + n] = -1;
					right[mm + n] = -1;
				}
			}
			return masses;
		}

		/// <summary>
		/// Creates CID fragment masses without annotations.
		/// </summary>
		internal static int GetCidQueryMassesNoAnnot(string sequence, int[] ntermInds, int[] ctermInds,
			double[] ntermMass, double[] ctermMass,
			PeptideModificationInfo fixedMods, PeptideModificationState varMods,
			int charge, out double[] masses, out short[] dependents,
			bool calcNeighbors, out short[] left, out short[] right,
			bool includeNeutralLoss, bool secondLoss, bool higherCharges,
			bool includeWater, bool includeAmmonia, bool dependentLosses,
			double[] fixedMasses, char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod
            , Dictionary<ushort, Modification2> specialMods) {
			FragmentSeries.CreateAnnot();
			int diInd;
			// y2Ind and b2Ind give the first positions that get doubly charged ions, and a
			// negative value turns that block off. diInd picks the b mass used for the a2 ion and
			// where the b block starts, with -1 meaning no a2 ion.
			double[] yMasses = FragmentSeries.GetCtermMasses(sequence, ctermInds, ctermMass, out int y2Ind,
				fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);
			double[] bMasses = FragmentSeries.GetNtermMasses(sequence, ntermInds, ntermMass, out int b2Ind,
				out diInd, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);

			// ySeries and bSeries are the values written out below, while bMasses is still read
			// directly for the a2 ion.
			double[] ySeries = FragmentSeries.GetYSeries(yMasses);
			double[] bSeries = FragmentSeries.GetBSeries(bMasses);

			int resInd = 0;
			int len = sequence.Length;
			// Capacity estimate: six slots per residue, plus, for each terminus, one per residue
			// for water loss, one for ammonia loss, four for neutral losses and some for higher
			// charges when those are enabled. Example: len 10 with only includeWater set gives 60
			// + 10 + 10 = 80 slots.
			int mmCap = 6 * len +
				(includeWater ? len : 0) + (includeAmmonia ? len : 0) + (includeNeutralLoss ? 4 * len : 0) + (charge > 2 & higherCharges ? 2 * len : 0) +
				(includeWater ? len : 0) + (includeAmmonia ? len : 0) + (includeNeutralLoss ? 4 * len : 0) + (charge >= 2 & higherCharges ? len : 0);
			// The arrays may be longer than the filled part, so callers must take the returned
			// resInd as the length.
			masses = new double[mmCap];
			dependents = new short[mmCap];
			left = calcNeighbors ? new short[mmCap] : null;
			right = calcNeighbors ? new short[mmCap] : null;
			/// y-ion
			for (int i = 0; i < ySeries.Length; i++) {
				masses[resInd] = ySeries[i];
				dependents[resInd] = -1;
				if (calcNeighbors) {
					// Each y entry links to the slot written just before and after it, and the
					// ends of the block get -1, so the y ions form a chain over consecutive slots.
					left[resInd] = (i > 0) ? (short)(resInd - 1) : (short)-1;
					right[resInd] = (i < ySeries.Length - 1) ? (short)(resInd + 1) : (short)-1;
				}
				resInd++;
			}
			/// Remove water
			int yWaterLossInd = -1;
			if (includeWater) {
				// A negative loss index turns off water-loss entries entirely. Otherwise only
				// positions at or beyond it get one.
				yWaterLossInd = FragmentSeries.GetCtermWaterLossInd(sequence);
				for (int i = 0; i < ySeries.Length; i++) {
					// The position is mapped through ctermInds when it is given. Example:
					// yWaterLossInd 3 with ctermInds null skips i = 0..2 and writes losses for i =
					// 3 onward.
					if (yWaterLossInd >= 0 && ((ctermInds == null) ? i : ctermInds[i]) >= yWaterLossInd) {
						masses[resInd] = ySeries[i] - Molecule.massWater;
                        // Because the y block starts at slot 0, i is also the slot of the
                        // unmodified y ion this loss comes from.
                        dependents[resInd] = (short)(dependentLosses ? i : -1);
						if (calcNeighbors) {
							// The links point to the adjacent slot that was written, whatever it
							// holds, not to the ion at position i - 1.
							left[resInd] = (i > 0) ? (short)(resInd - 1) : (short)-1;
							right[resInd] = (i < ySeries.Length - 1) ? (short)(resInd + 1) : (short)-1;
						}
						resInd++;
					}
				}
			}
			/// Remove ammonia
			int yAmmoniaLossInd = -1;
			if (includeAmmonia) {
				// Works like the water block: a negative index writes nothing, and dependents
				// point back to y slot i.
				yAmmoniaLossInd = FragmentSeries.GetCtermNh3LossInd(sequence);
				for (int i = 0; i < ySeries.Length; i++) {
					if (yAmmoniaLossInd >= 0 && ((ctermInds == null) ? i : ctermInds[i]) >= yAmmoniaLossInd) {
						masses[resInd] = ySeries[i] - Molecule.massAmmonia;
                        dependents[resInd] = (short)(dependentLosses ? i : -1);
						if (calcNeighbors) {
							left[resInd] = (i > 0) ? (short)(resInd - 1) : (short)-1;
							right[resInd] = (i < ySeries.Length - 1) ? (short)(resInd + 1) : (short)-1;
						}
						resInd++;
					}
				}
			}
			/// Neutral losses
			if (includeNeutralLoss) {
                // The helper also receives the water and ammonia loss indices found above, which
                // are still -1 when their flag is off.
                FragmentSeries.AddNeutralLossCtermSeriesNoAnnot(ref resInd, ctermInds, masses, dependents
					, calcNeighbors, left, right
					, sequence, varMods, ySeries, secondLoss
					, includeWater, yWaterLossInd, includeAmmonia, yAmmoniaLossInd, dependentLosses);
            }
            /// doubly charged
            if (charge > 2 & higherCharges && y2Ind >= 0) {
				// Only precursors of charge 3 or more with higherCharges set get these ions,
				// starting at y2Ind. The first one gets left -1 because its test uses y2Ind, not
				// 0.
				for (int i = y2Ind; i < ySeries.Length; i++) {
					double m = ySeries[i];
                    // Adds a second proton and halves the sum. Example: m = 1000.0 gives (1000.0 +
                    // 1.00728) / 2 ≈ 500.50.
                    double m2 = (m + Molecule.massProton) / 2;
                    masses[resInd] = m2;
                    dependents[resInd] = -1;
					if (calcNeighbors) {
						left[resInd] = (i > y2Ind) ? (short)(resInd - 1) : (short)-1;
						right[resInd] = (i < ySeries.Length - 1) ? (short)(resInd + 1) : (short)-1;
					}
					resInd++;
				}
			}
			/// a2 ion
			if (bMasses.Length > 1 && diInd != -1) {
				masses[resInd] = bMasses[diInd] + AminoAcids.aIonMassOffset;
                dependents[resInd] = -1;
				if (calcNeighbors) {
					left[resInd] = -1;
					right[resInd] = -1;
				}
				resInd++;
			}
			// startInd records the slot of the first b ion, so that b loss entries can point back
			// to their parent.
			int startInd = resInd;
			// Without diInd the b block starts at position 1, otherwise at diInd.
			int startBInd = (diInd == -1) ? 1 : diInd;
			/// b-ion
			for (int i = startBInd; i < bSeries.Length; i++) {
				masses[resInd] = bSeries[i];
                dependents[resInd] = -1;
				if (calcNeighbors) {
					left[resInd] = (i > startBInd) ? (short)(resInd - 1) : (short)-1;
					right[resInd] = (i < bSeries.Length - 1) ? (short)(resInd + 1) : (short)-1;
				}
				resInd++;
			}
			int bWaterLossInd = -1;
			if (includeWater) {
				bWaterLossInd = FragmentSeries.GetNtermWaterLossInd(sequence);
				for (int i = startBInd; i < bSeries.Length; i++) {
					// With ntermInds given, i is mapped back to the residue position before
					// comparing with the loss index.
					if (bWaterLossInd >= 0 && ((ntermInds == null) ? i : ntermInds[i]) >= bWaterLossInd) {
						masses[resInd] = bSeries[i] - Molecule.massWater;
                        // startInd + i - startBInd is the slot of the b ion at position i.
                        // Example: startInd 10, startBInd 1 and i 3 point to slot 12.
                        dependents[resInd] = (short)(dependentLosses ? startInd + i - startBInd : -1);
						if (calcNeighbors) {
							left[resInd] = (i > startBInd) ? (short)(resInd - 1) : (short)-1;
							right[resInd] = (i < bSeries.Length - 1) ? (short)(resInd + 1) : (short)-1;
						}
						resInd++;
					}
				}
			}
			int bAmmoniaLossInd = -1;
			if (includeAmmonia) {
				// Mirrors the y ammonia block, with the position mapped through ntermInds and the
				// loop starting at startBInd.
				bAmmoniaLossInd = FragmentSeries.GetNtermNh3LossInd(sequence);
				for (int i = startBInd; i < bSeries.Length; i++) {
					if (bAmmoniaLossInd >= 0 && ((ntermInds == null) ? i : ntermInds[i]) >= bAmmoniaLossInd) {
						masses[resInd] = bSeries[i] - Molecule.massAmmonia;
                        dependents[resInd] = (short)(dependentLosses ? startInd + i - startBInd : -1);
						if (calcNeighbors) {
							left[resInd] = (i > startBInd) ? (short)(resInd - 1) : (short)-1;
							right[resInd] = (i < bSeries.Length - 1) ? (short)(resInd + 1) : (short)-1;
						}
						resInd++;
					}
				}
			}
			if (includeNeutralLoss) {
                // Receives the b-side loss indices, which are still -1 when their flag is off.
                FragmentSeries.AddNeutralLossNtermSeriesNoAnnot(ref resInd, ntermInds, masses, dependents
					, calcNeighbors, left, right
					, sequence, varMods, bSeries, secondLoss
					, includeWater, bWaterLossInd, includeAmmonia, bAmmoniaLossInd, dependentLosses);
			}
			// Same rule as the y doubly charged block, starting at b2Ind.
			if (charge > 2 & higherCharges && b2Ind >= 0) {
				for (int i = b2Ind; i < bSeries.Length; i++) {
					double m = bSeries[i];
					double m2 = (m + Molecule.massProton) / 2;
					masses[resInd] = m2;
                    dependents[resInd] = -1;
					if (calcNeighbors) {
						left[resInd] = (i > b2Ind) ? (short)(resInd - 1) : (short)-1;
						right[resInd] = (i < bSeries.Length - 1) ? (short)(resInd + 1) : (short)-1;
					}
					resInd++;
				}
			}
			// Here the diagnostic masses go into the same arrays after all b entries, and resInd
			// counts them too.
			FragmentSeries.AddDiagnosticMassesNoAnnot(ref resInd, masses, dependents, calcNeighbors, left, right, sequence, varMods);
			return resInd;
		}

		/// <summary>
		/// Annotated counterpart of GetCidQueryMassesNoAnnot without diagnostic masses. It writes
		/// the same blocks in the same order, with an annotation for each slot.
		/// </summary>
		private static int GetCidQueryMassesNoDiagnostic(string sequence, int[] ntermInds, int[] ctermInds,
			double[] ntermMass, double[] ctermMass,
			PeptideModificationInfo fixedMods, PeptideModificationState varMods,
			int charge, out double[] masses, out PeakAnnotation[] annotations, out short[] dependents,
			bool calcNeighbors, out short[] left, out short[] right,
			bool includeNeutralLoss, bool secondLoss, bool higherCharges,
			bool includeWater, bool includeAmmonia, bool dependentLosses,
			double[] fixedMasses, char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod
            , Dictionary<ushort, Modification2> specialMods) {
			FragmentSeries.CreateAnnot();

            // maxResidueMass holds sequence.Length - 1 and is used only to gate the a2 ion below.
            int maxResidueMass = sequence.Length - 1;
			double[] yMasses = FragmentSeries.GetCtermMasses(sequence, ctermInds, ctermMass, out int y2Ind,
				fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);
			double[] bMasses = FragmentSeries.GetNtermMasses(sequence, ntermInds, ntermMass, out int b2Ind, out int diInd,
				fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);

			double[] ySeries = FragmentSeries.GetYSeries(yMasses);
			double[] bSeries = FragmentSeries.GetBSeries(bMasses);

			int resInd = 0;
			int len = sequence.Length;
			// Besides the loss slots, this estimate reserves len slots per terminus for higher
			// charges when charge >= 2 and higherCharges is set.
			int mmCap = 6 * len +
				(includeWater ? len : 0) + (includeAmmonia ? len : 0) + (includeNeutralLoss ? 4 * len : 0) + (charge >= 2 & higherCharges ? len : 0) +
				(includeWater ? len : 0) + (includeAmmonia ? len : 0) + (includeNeutralLoss ? 4 * len : 0) + (charge >= 2 & higherCharges ? len : 0);
			masses = new double[mmCap];
            annotations = new PeakAnnotation[mmCap];
			dependents = new short[mmCap];
			left = calcNeighbors ? new short[mmCap] : null;
			right = calcNeighbors ? new short[mmCap] : null;
			/// y-ion
			for (int i = 0; i < ySeries.Length; i++) {
				masses[resInd] = ySeries[i];
				// Annotations come from per-position tables indexed by the mapped position.
				// Positions i from 200 on get null instead of a lookup.
				annotations[resInd] = (i >= 200) ? null : FragmentSeries.ySeriesAnnot[(ctermInds == null) ? i : ctermInds[i]];
				dependents[resInd] = -1;
				if (calcNeighbors) {
					left[resInd] = (i > 0) ? (short)(resInd - 1) : (short)-1;
					right[resInd] = (i < ySeries.Length - 1) ? (short)(resInd + 1) : (short)-1;
				}
				resInd++;
			}
			/// Remove water
			int yWaterLossInd = -1;
			if (includeWater) {
				yWaterLossInd = FragmentSeries.GetCtermWaterLossInd(sequence);
				for (int i = 0; i < ySeries.Length; i++) {
					if (yWaterLossInd >= 0 && ((ctermInds == null) ? i : ctermInds[i]) >= yWaterLossInd) {
						masses[resInd] = ySeries[i] - Molecule.massWater;
                        // The water-loss label is looked up with the same mapped position as the
                        // mass test above.
                        annotations[resInd] = (i >= 200) ? null : FragmentSeries.ySeriesWater[(ctermInds == null) ? i : ctermInds[i]];
	                    dependents[resInd] = (short)(dependentLosses ? i : -1);
						if (calcNeighbors) {
							left[resInd] = (i > 0) ? (short)(resInd - 1) : (short)-1;
							right[resInd] = (i < ySeries.Length - 1) ? (short)(resInd + 1) : (short)-1;
						}
						resInd++;
					}
				}
			}
			/// Remove ammonia
			int yAmmoniaLossInd = -1;
			if (includeAmmonia) {
				yAmmoniaLossInd = FragmentSeries.GetCtermNh3LossInd(sequence);
				for (int i = 0; i < ySeries.Length; i++) {
					if (yAmmoniaLossInd >= 0 && ((ctermInds == null) ? i : ctermInds[i]) >= yAmmoniaLossInd) {
						masses[resInd] = ySeries[i] - Molecule.massAmmonia;
						annotations[resInd] = (i >= 200) ? null : FragmentSeries.ySeriesAmmonia[(ctermInds == null) ? i : ctermInds[i]];
                        dependents[resInd] = (short)(dependentLosses ? i : -1);
						if (calcNeighbors) {
							left[resInd] = (i > 0) ? (short)(resInd - 1) : (short)-1;
							right[resInd] = (i < ySeries.Length - 1) ? (short)(resInd + 1) : (short)-1;
						}
						resInd++;
					}
				}
			}
			/// Neutral losses
			if (includeNeutralLoss) {
				// Passes the y loss, water, ammonia and second-loss tables so that each added
				// entry can be labelled.
				FragmentSeries.AddNeutralLossCtermSeries(ref resInd, ctermInds, masses, annotations, dependents, calcNeighbors
					, left, right, sequence, varMods, ySeries, secondLoss
					, includeWater, yWaterLossInd, includeAmmonia, yAmmoniaLossInd, dependentLosses
					, FragmentSeries.ySeriesLoss, FragmentSeries.ySeriesWater, FragmentSeries.ySeriesAmmonia, FragmentSeries.ySeriesLoss2);
			}
			/// doubly charged
			if (charge > 2 & higherCharges && y2Ind >= 0) {
				for (int i = y2Ind; i < ySeries.Length; i++) {
					double m = ySeries[i];
					double m2 = (m + Molecule.massProton) / 2;
					masses[resInd] = m2;
                    annotations[resInd] = (i >= 200) ? null : FragmentSeries.y2SeriesAnnot[(ctermInds == null) ? i : ctermInds[i]];
                    dependents[resInd] = -1;
					if (calcNeighbors) {
						left[resInd] = (i > y2Ind) ? (short)(resInd - 1) : (short)-1;
						right[resInd] = (i < ySeries.Length - 1) ? (short)(resInd + 1) : (short)-1;
					}
					resInd++;
				}
			}
			/// a2 ion
			if (maxResidueMass > 1 && diInd != -1) {
				masses[resInd] = bMasses[diInd] + AminoAcids.aIonMassOffset;
				annotations[resInd] = FragmentSeries.a2Annot;
                dependents[resInd] = -1;
				if (calcNeighbors) {
					left[resInd] = -1;
					right[resInd] = -1;
				}
				resInd++;
			}
			int startInd = resInd;
			// As in the non-annotated path, the b block and its loss blocks start at startBInd.
			int startBInd = (diInd == -1) ? 1 : diInd;
			/// b-ion
			for (int i = startBInd; i < bSeries.Length; i++) {
				masses[resInd] = bSeries[i];
                annotations[resInd] = (i >= 200) ? null : FragmentSeries.bSeriesAnnot[(ntermInds == null) ? i : ntermInds[i]];
                dependents[resInd] = -1;
				if (calcNeighbors) {
					left[resInd] = (i > startBInd) ? (short)(resInd - 1) : (short)-1;
					right[resInd] = (i < bSeries.Length - 1) ? (short)(resInd + 1) : (short)-1;
				}
				resInd++;
			}
			int bWaterLossInd = -1;
			if (includeWater) {
				bWaterLossInd = FragmentSeries.GetNtermWaterLossInd(sequence);
				for (int i = startBInd; i < bSeries.Length; i++) {
					// As in the non-annotated path, the position is mapped through ntermInds
					// before the loss test.
					if (bWaterLossInd >= 0 && ((ntermInds == null) ? i : ntermInds[i]) >= bWaterLossInd) {
						masses[resInd] = bSeries[i] - Molecule.massWater;
                        annotations[resInd] = (i >= 200) ? null : FragmentSeries.bSeriesWater[(ntermInds == null) ? i : ntermInds[i]];
	                    // Points back to the b ion slot startInd + i - startBInd.
	                    dependents[resInd] = (short)(dependentLosses ? startInd + i - startBInd : -1);
						if (calcNeighbors) {
							left[resInd] = (i > startBInd) ? (short)(resInd - 1) : (short)-1;
							right[resInd] = (i < bSeries.Length - 1) ? (short)(resInd + 1) : (short)-1;
						}
						resInd++;
					}
				}
			}
			int bAmmoniaLossInd = -1;
			if (includeAmmonia) {
				bAmmoniaLossInd = FragmentSeries.GetNtermNh3LossInd(sequence);
				for (int i = startBInd; i < bSeries.Length; i++) {
					if (bAmmoniaLossInd >= 0 && ((ntermInds == null) ? i : ntermInds[i]) >= bAmmoniaLossInd) {
						masses[resInd] = bSeries[i] - Molecule.massAmmonia;
                        annotations[resInd] = (i >= 200) ? null : FragmentSeries.bSeriesAmmonia[(ntermInds == null) ? i : ntermInds[i]];
	                    dependents[resInd] = (short)(dependentLosses ? startInd + i - startBInd : -1);
						if (calcNeighbors) {
							left[resInd] = (i > startBInd) ? (short)(resInd - 1) : (short)-1;
							right[resInd] = (i < bSeries.Length - 1) ? (short)(resInd + 1) : (short)-1;
						}
						resInd++;
					}
				}
			}
			if (includeNeutralLoss) {
				// Passes the b-side loss annotation tables, in the same order as for the y series.
				FragmentSeries.AddNeutralLossNtermSeries(ref resInd, ntermInds, masses, annotations, dependents
					, calcNeighbors, left, right, sequence, varMods, bSeries, secondLoss
					, includeWater, bWaterLossInd, includeAmmonia, bAmmoniaLossInd, dependentLosses
					, FragmentSeries.bSeriesLoss, FragmentSeries.bSeriesWater, FragmentSeries.bSeriesAmmonia, FragmentSeries.bSeriesLoss2);
			}
			if (charge > 2 & higherCharges && b2Ind >= 0) {
				for (int i = b2Ind; i < bSeries.Length; i++) {
					double m = bSeries[i];
					double m2 = (m + Molecule.massProton) / 2;
					masses[resInd] = m2;
                    annotations[resInd] = (i >= 200) ? null : FragmentSeries.b2SeriesAnnot[(ntermInds == null) ? i : ntermInds[i]];
                    dependents[resInd] = -1;
					if (calcNeighbors) {
						left[resInd] = (i > b2Ind) ? (short)(resInd - 1) : (short)-1;
						right[resInd] = (i < bSeries.Length - 1) ? (short)(resInd + 1) : (short)-1;
					}
					resInd++;
				}
			}
			// Returns only the filled count, and GetCidQueryMasses copies that many entries out.
			return resInd;
        }
    }
}
