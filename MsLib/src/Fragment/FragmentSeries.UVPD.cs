/*
 * Builds the theoretical fragment-ion list for UVPD spectra by filling one oversized buffer with
 * six ion series in a fixed order: y, x and z from the C-terminal masses, then b, a and c from the
 * N-terminal masses. For each series the inner routine appends the plain ions, then optional
 * water-loss, ammonia-loss, modification neutral-loss and doubly charged ions, advancing a shared
 * fill counter. Parallel arrays carry each peak's annotation, the slot of the plain ion a loss
 * peak depends on (-1 when independent), and left and right neighbour slots. The public entry
 * point trims the buffer to the filled count and appends diagnostic masses after all series peaks.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Annot;
using MsLib.Search;
using static MsLib.Fragment.FragmentSeries;

namespace MsLib.Fragment
{
	public static class FragmentSeriesUvpd
	{
		/// <summary>
		/// Runs the series builder first and the diagnostic lookup second, then joins their
		/// results. Only the first count entries of the series buffers are copied, because those
		/// buffers are sized by an estimate and their tail is unused. Example: 45 filled series
		/// slots plus 3 diagnostic masses give output arrays of length 48, with the diagnostics at
		/// indices 45 to 47.
		/// </summary>
		internal static Double[] GetUvpdQueryMasses(String sequence, Int32[] ntermInds, Int32[] ctermInds, Double[] ntermMass, Double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, Int32 charge, out PeakAnnotation[] annotation, out Int16[] dependent, Boolean calcNeighbors, out Int16[] left, out Int16[] right, Boolean includeNeutralLoss, Boolean secondLoss, Boolean higherCharges, Boolean includeWater, Boolean includeAmmonia, Boolean dependentLosses, Double[] fixedMasses, Char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<UInt16, Modification2> specialMods)
		{
		    PeakAnnotation[] diagnosticAnnot;
		    Int16[] diagnosticDependent;
		    Double[] diagnosticMasses;
		    // count is the number of slots actually filled, not the length of the returned arrays.
		    Int32 count = GetUvpdQueryMassesNoDiagnostic(sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods, charge, out diagnosticMasses, out diagnosticAnnot, out diagnosticDependent, calcNeighbors, out var diagnosticLeft, out var diagnosticRight, includeNeutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);
		    PeakAnnotation[] extra;
		    Double[] extraMasses;
		    Int32 extraCount = GetDiagnosticMasses(sequence, varMods, out extraMasses, out extra);
		    Int32 totalCount = count + extraCount;
		    Double[] masses = new Double[totalCount];
		    annotation = new PeakAnnotation[totalCount];
		    dependent = new Int16[totalCount];
		    // When calcNeighbors is false, left and right come back null, so callers must not
		    // index them.
		    left = calcNeighbors ? new Int16[totalCount] : null;
		    right = calcNeighbors ? new Int16[totalCount] : null;
		    Array.Copy(diagnosticMasses, masses, count);
		    Array.Copy(diagnosticAnnot, annotation, count);
		    Array.Copy(diagnosticDependent, dependent, count);
		    if (calcNeighbors)
		    {
		        Array.Copy(diagnosticLeft, left, count);
		        Array.Copy(diagnosticRight, right, count);
		    }

		    // Diagnostic peaks go after every series peak, starting at slot count, so the series
		    // slot indices already stored in dependent, left and right stay valid without
		    // shifting.
		    Array.Copy(extraMasses, 0, masses, count, extraCount);
		    Array.Copy(extra, 0, annotation, count, extraCount);
		    // Diagnostic peaks belong to no series run, so they get -1 as dependent and, when
		    // neighbours are tracked, as left and right too.
		    for (Int32 i = 0; i < extraCount; i++)
            {
		        dependent[count + i] = -1;
		        if (!calcNeighbors)
		            continue;
		        left[count + i] = -1;
		        right[count + i] = -1;
            }
            return masses;
		}

		/// <summary>
		/// Returns the number of slots filled in the out arrays; entries past that count keep
		/// default values. Each series keeps its block contiguous, and a start offset (n3, n5,
		/// count, n2, n4) is saved before the plain ions so that loss peaks can point back at their
		/// plain ion.
		/// </summary>
		private static Int32 GetUvpdQueryMassesNoDiagnostic(String sequence, Int32[] ntermInds, Int32[] ctermInds, Double[] ntermMass, Double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, Int32 charge, out Double[] masses, out PeakAnnotation[] annotations, out Int16[] dependents, Boolean calcNeighbors, out Int16[] left, out Int16[] right, Boolean includeNeutralLoss, Boolean secondLoss, Boolean higherCharges, Boolean includeWater, Boolean includeAmmonia, Boolean dependentLosses, Double[] fixedMasses, Char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<UInt16, Modification2> specialMods)
		{
			// Runs before any of the series annotation tables below are indexed.
			CreateAnnot();

			Int32 neutralCterm;
			// neutralCterm is the first C-terminal index used for doubly charged ions; a negative
			// value turns those ions off for y, x and z.
			Double[] cMasses = GetCtermMasses(sequence, ctermInds, ctermMass, out neutralCterm, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);
			Int32 nEtdC, nEtdN;
			// nEtdN plays the same role for doubly charged b, a and c ions, and nEtdC sets where
			// the singly charged N-terminal series begin.
			Double[] nMasses = GetNtermMasses(sequence, ntermInds, ntermMass, out nEtdN, out nEtdC, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);

			Double[] yMasses = GetYSeries(cMasses);
			
			Int32 n0 = 0;
			// Peaks at series position 200 or beyond still get a mass but receive a null
			// annotation.
			const Int32 maxAnnotCount = 200;
			Int32 mods = sequence.Length;
			// Capacity estimate scaled by residue count: 6 slots per residue for the plain series,
			// 6 more each for water and ammonia losses, 12 for neutral losses and 6 for doubly
			// charged ions. Example: a 10-residue peptide with water and ammonia on, neutral loss
			// off, and charge 3 with higherCharges gives 60 + 60 + 60 + 60 = 240 slots.
			Int32 n1 = ((6 * mods) + (includeWater ? 6 * mods : 0) + (includeAmmonia ? 6 * mods : 0) + (includeNeutralLoss ? 12 * mods : 0) + (charge >= 2 && higherCharges ? 6 * mods : 0));

			masses = new Double[n1];
			annotations = new PeakAnnotation[n1];
			dependents = new Int16[n1];
			left = calcNeighbors ? new Int16[n1] : null;
			right = calcNeighbors ? new Int16[n1] : null;
			// Y series
			for (Int32 i = 0; i < yMasses.Length; i++)
			{
				masses[n0] = yMasses[i];
				// ctermInds, when given, maps position i in yMasses to the index used in the
				// annotation tables; otherwise i is used directly.
				annotations[n0] = i < maxAnnotCount ? ySeriesAnnot[ctermInds != null ? ctermInds[i] : i] : null;
				dependents[n0] = -1; // independent
				if (calcNeighbors)
				{
					// Plain ions form a chain: left points to the previous slot and right to the
					// next, with -1 at both ends of the series.
					left[n0] = (Int16)(i > 0 ? n0 - 1 : -1);
					right[n0] = (Int16)(i < yMasses.Length - 1 ? n0 + 1 : -1);
				}
				n0++;
			}
			// Loss thresholds are kept in variables because the neutral-loss call below needs
			// them; -1 means no water loss for this series.
			Int32 waterLossInd = -1;
			if (includeWater)
			{
				waterLossInd = GetCtermWaterLossInd(sequence);
				for (Int32 i = 0; i < yMasses.Length; i++)
				{
					// A water-loss peak is added only for fragments whose residue index reaches
					// the threshold. For example, threshold 4 gives peaks for indices 4, 5, 6 and
					// so on, and a negative threshold gives none.
					if (waterLossInd >= 0 && (ctermInds != null ? ctermInds[i] : i) >= waterLossInd)
					{
						masses[n0] = yMasses[i] - Molecule.massWater;
						annotations[n0] = i < maxAnnotCount ? ySeriesWater[ctermInds != null ? ctermInds[i] : i] : null;
						// The y block starts at slot 0 and skips no position, so i is the slot of
						// the matching plain y ion. With dependentLosses off, the peak is marked
						// independent.
						dependents[n0] = (Int16)(dependentLosses ? i : -1);
						if (calcNeighbors)
						{
							left[n0] = (Int16)(i > 0 ? n0 - 1 : -1);
							right[n0] = (Int16)(i < yMasses.Length - 1 ? n0 + 1 : -1);
						}
						n0++;
					}
				}
			}
			Int32 ammoniaLossInd = -1;
			if (includeAmmonia)
			{
				ammoniaLossInd = GetCtermNh3LossInd(sequence);
				for (Int32 i = 0; i < yMasses.Length; i++)
				{
					// Same threshold rule as for water, using the ammonia-loss index taken from
					// the sequence.
					if (ammoniaLossInd >= 0 && (ctermInds != null ? ctermInds[i] : i) >= ammoniaLossInd)
					{
						masses[n0] = yMasses[i] - Molecule.massAmmonia;
						annotations[n0] = i < maxAnnotCount ? ySeriesAmmonia[ctermInds != null ? ctermInds[i] : i] : null;
						dependents[n0] = (Int16)(dependentLosses ? i : -1);
						if (calcNeighbors)
						{
							left[n0] = (Int16)(i > 0 ? n0 - 1 : -1);
							right[n0] = (Int16)(i < yMasses.Length - 1 ? n0 + 1 : -1);
						}
						n0++;
					}
				}
			}
			if (includeNeutralLoss)
			{
				// Advances n0 by ref and takes the water and ammonia thresholds set above, which
				// stay -1 when those losses are off.
				AddNeutralLossCtermSeries(ref n0, ctermInds, masses, annotations, dependents, calcNeighbors, left, right, sequence, varMods, yMasses, secondLoss, includeWater, waterLossInd, includeAmmonia, ammoniaLossInd, dependentLosses, ySeriesLoss, ySeriesWater, ySeriesAmmonia, ySeriesLoss2);
			}
			// Doubly charged ions need a charge above 2, higherCharges set and a non-negative
			// neutralCterm; they start at neutralCterm rather than at 0.
			if (charge > 2 && higherCharges && neutralCterm >= 0)
			{
				for (Int32 i = neutralCterm; i < yMasses.Length; i++)
				{
					Double mass = yMasses[i];
					// Adds one proton mass and halves the sum, e.g. 1000.0 gives (1000.0 +
					// 1.00728) / 2 ≈ 500.504.
					Double m = (mass + Molecule.massProton) / 2;
					masses[n0] = m;
					annotations[n0] = i < maxAnnotCount ? y2SeriesAnnot[ctermInds != null ? ctermInds[i] : i] : null;
					dependents[n0] = -1; // independent
					if (calcNeighbors)
					{
						// The first doubly charged peak has no left neighbour because the run
						// starts at neutralCterm.
						left[n0] = (Int16)(i > neutralCterm ? n0 - 1 : -1);
						right[n0] = (Int16)(i < yMasses.Length - 1 ? n0 + 1 : -1);
					}
					n0++;
				}
			}

			Double[] xMasses = GetXSeries(cMasses);
			// n3 records the first x slot so that x loss peaks can reference their plain ion as n3
			// + i.
			Int32 n3 = n0;
			// X series
			for (Int32 i = 0; i < xMasses.Length; i++)
			{
				masses[n0] = xMasses[i];
				annotations[n0] = i < maxAnnotCount ? xSeriesAnnot[ctermInds != null ? ctermInds[i] : i] : null;
				dependents[n0] = -1; // independent
				if (calcNeighbors)
				{
					left[n0] = (Int16)(i > 0 ? n0 - 1 : -1);
					right[n0] = (Int16)(i < xMasses.Length - 1 ? n0 + 1 : -1);
				}
				n0++;
			}
			// Reset so that a disabled water option passes -1 to the x neutral-loss call instead
			// of the threshold computed for y.
			waterLossInd = -1;
			if (includeWater)
			{
				waterLossInd = GetCtermWaterLossInd(sequence);
				for (Int32 i = 0; i < xMasses.Length; i++)
				{
					if (waterLossInd >= 0 && (ctermInds != null ? ctermInds[i] : i) >= waterLossInd)
					{
						masses[n0] = xMasses[i] - Molecule.massWater;
						annotations[n0] = i < maxAnnotCount ? xSeriesWater[ctermInds != null ? ctermInds[i] : i] : null;
						// Example: with the x block starting at slot 40, position i = 2 gives
						// dependent 42.
						dependents[n0] = (Int16)(dependentLosses ? n3 + i : -1);
						if (calcNeighbors)
						{
							left[n0] = (Int16)(i > 0 ? n0 - 1 : -1);
							right[n0] = (Int16)(i < xMasses.Length - 1 ? n0 + 1 : -1);
						}
						n0++;
					}
				}
			}
			ammoniaLossInd = -1;
			if (includeAmmonia)
			{
				ammoniaLossInd = GetCtermNh3LossInd(sequence);
				for (Int32 i = 0; i < xMasses.Length; i++)
				{
					if (ammoniaLossInd >= 0 && (ctermInds != null ? ctermInds[i] : i) >= ammoniaLossInd)
					{
						masses[n0] = xMasses[i] - Molecule.massAmmonia;
						annotations[n0] = i < maxAnnotCount ? xSeriesAmmonia[ctermInds != null ? ctermInds[i] : i] : null;
						dependents[n0] = (Int16)(dependentLosses ? n3 + i : -1);
						if (calcNeighbors)
						{
							left[n0] = (Int16)(i > 0 ? n0 - 1 : -1);
							right[n0] = (Int16)(i < xMasses.Length - 1 ? n0 + 1 : -1);
						}
						n0++;
					}
				}
			}
			if (includeNeutralLoss)
			{
				AddNeutralLossCtermSeries(ref n0, ctermInds, masses, annotations, dependents, calcNeighbors, left, right, sequence, varMods, xMasses, secondLoss, includeWater, waterLossInd, includeAmmonia, ammoniaLossInd, dependentLosses, xSeriesLoss, xSeriesWater, xSeriesAmmonia, xSeriesLoss2);
			}
			if (charge > 2 && higherCharges && neutralCterm >= 0)
			{
				for (Int32 i = neutralCterm; i < xMasses.Length; i++)
				{
					Double mass = xMasses[i];
					Double m = (mass + Molecule.massProton) / 2;
					masses[n0] = m;
					annotations[n0] = i < maxAnnotCount ? x2SeriesAnnot[ctermInds != null ? ctermInds[i] : i] : null;
					dependents[n0] = -1; // independent
					if (calcNeighbors)
					{
						left[n0] = (Int16)(i > neutralCterm ? n0 - 1 : -1);
						right[n0] = (Int16)(i < xMasses.Length - 1 ? n0 + 1 : -1);
					}
					n0++;
				}
			}

			Double[] zMasses = GetZSeries(cMasses);
			// n5 is the z-block counterpart of n3.
			Int32 n5 = n0;
			// Z series
			for (Int32 i = 0; i < zMasses.Length; i++)
			{
				masses[n0] = zMasses[i];
				annotations[n0] = i < maxAnnotCount ? zSeriesAnnot[ctermInds != null ? ctermInds[i] : i] : null;
				dependents[n0] = -1; // independent
				if (calcNeighbors)
				{
					left[n0] = (Int16)(i > 0 ? n0 - 1 : -1);
					right[n0] = (Int16)(i < xMasses.Length - 1 ? n0 + 1 : -1);
				}
				n0++;
			}
			waterLossInd = -1;
			if (includeWater)
			{
				waterLossInd = GetCtermWaterLossInd(sequence);
				for (Int32 i = 0; i < zMasses.Length; i++)
				{
					if (waterLossInd >= 0 && (ctermInds != null ? ctermInds[i] : i) >= waterLossInd)
					{
						masses[n0] = zMasses[i] - Molecule.massWater;
						annotations[n0] = i < maxAnnotCount ? zSeriesWater[ctermInds != null ? ctermInds[i] : i] : null;
						dependents[n0] = (Int16)(dependentLosses ? n5 + i : -1);
						if (calcNeighbors)
						{
							left[n0] = (Int16)(i > 0 ? n0 - 1 : -1);
							right[n0] = (Int16)(i < zMasses.Length - 1 ? n0 + 1 : -1);
						}
						n0++;
					}
				}
			}
			ammoniaLossInd = -1;
			if (includeAmmonia)
			{
				ammoniaLossInd = GetCtermNh3LossInd(sequence);
				for (Int32 i = 0; i < zMasses.Length; i++)
				{
					if (ammoniaLossInd >= 0 && (ctermInds != null ? ctermInds[i] : i) >= ammoniaLossInd)
					{
						masses[n0] = zMasses[i] - Molecule.massAmmonia;
						annotations[n0] = i < maxAnnotCount ? zSeriesAmmonia[ctermInds != null ? ctermInds[i] : i] : null;
						dependents[n0] = (Int16)(dependentLosses ? n5 + i : -1);
						if (calcNeighbors)
						{
							left[n0] = (Int16)(i > 0 ? n0 - 1 : -1);
							right[n0] = (Int16)(i < zMasses.Length - 1 ? n0 + 1 : -1);
						}
						n0++;
					}
				}
			}
			if (includeNeutralLoss)
			{
				AddNeutralLossCtermSeries(ref n0, ctermInds, masses, annotations, dependents, calcNeighbors, left, right, sequence, varMods, zMasses, secondLoss, includeWater, waterLossInd, includeAmmonia, ammoniaLossInd, dependentLosses, zSeriesLoss, zSeriesWater, zSeriesAmmonia, zSeriesLoss2);
			}
			if (charge > 2 && higherCharges && neutralCterm >= 0)
			{
				for (Int32 i = neutralCterm; i < zMasses.Length; i++)
				{
					Double mass = zMasses[i];
					Double m = (mass + Molecule.massProton) / 2;
					masses[n0] = m;
					annotations[n0] = i < maxAnnotCount ? z2SeriesAnnot[ctermInds != null ? ctermInds[i] : i] : null;
					dependents[n0] = -1; // independent
					if (calcNeighbors)
					{
						left[n0] = (Int16)(i > neutralCterm ? n0 - 1 : -1);
						right[n0] = (Int16)(i < zMasses.Length - 1 ? n0 + 1 : -1);
					}
					n0++;
				}
			}
			// N-terminal series start at nEtdC when it is set, otherwise at 1, so position 0 of b,
			// a and c is skipped by default.
			Int32 start = nEtdC != -1 ? nEtdC : 1;
			Double[] bMasses = GetBSeries(nMasses);
			// count holds the first b slot. Since the plain b block begins at position start, a
			// loss at position i depends on slot count + i - start. Example: count 90, start 1 and
			// i 3 give 92.
			Int32 count = n0;
			for (Int32 i = start; i < bMasses.Length; i++)
			{
				masses[n0] = bMasses[i];
				annotations[n0] = i < maxAnnotCount ? bSeriesAnnot[ntermInds != null ? ntermInds[i] : i] : null;
				dependents[n0] = -1; // independent
				if (calcNeighbors)
				{
					left[n0] = (Int16)(i > start ? n0 - 1 : -1);
					right[n0] = (Int16)(i < bMasses.Length - 1 ? n0 + 1 : -1);
				}
				n0++;
			}
			Int32 nWaterLossInd = -1;
			if (includeWater)
			{
				// Threshold from the N-terminal side; fragments whose residue index is at least
				// this value get a water-loss peak.
				nWaterLossInd = GetNtermWaterLossInd(sequence);
				for (Int32 i = start; i < bMasses.Length; i++)
				{
					if (nWaterLossInd >= 0 && (ntermInds != null ? ntermInds[i] : i) >= nWaterLossInd)
					{
						masses[n0] = bMasses[i] - Molecule.massWater;
						annotations[n0] = i < maxAnnotCount ? bSeriesWater[ntermInds != null ? ntermInds[i] : i] : null;
						dependents[n0] = (Int16)(dependentLosses ? count + i - start : -1);
						if (calcNeighbors)
						{
							left[n0] = (Int16)(i > start ? n0 - 1 : -1);
							right[n0] = (Int16)(i < bMasses.Length - 1 ? n0 + 1 : -1);
						}
						n0++;
					}
				}
			}
			Int32 nAmmoniaLossInd = -1;
			if (includeAmmonia)
			{
				nAmmoniaLossInd = GetNtermNh3LossInd(sequence);
				for (Int32 i = start; i < bMasses.Length; i++)
				{
					if (nAmmoniaLossInd >= 0 && (ntermInds != null ? ntermInds[i] : i) >= nAmmoniaLossInd)
					{
						masses[n0] = bMasses[i] - Molecule.massAmmonia;
						annotations[n0] = i < maxAnnotCount ? bSeriesAmmonia[ntermInds != null ? ntermInds[i] : i] : null;
						dependents[n0] = (Int16)(dependentLosses ? count + i - start : -1);
						if (calcNeighbors)
						{
							left[n0] = (Int16)(i > start ? n0 - 1 : -1);
							right[n0] = (Int16)(i < bMasses.Length - 1 ? n0 + 1 : -1);
						}
						n0++;
					}
				}
			}
			if (includeNeutralLoss)
			{
				// Uses the N-terminal variant, passing the b thresholds and the b annotation
				// tables.
				AddNeutralLossNtermSeries(ref n0, ntermInds, masses, annotations, dependents, calcNeighbors, left, right, sequence, varMods, bMasses, secondLoss, includeWater, nWaterLossInd, includeAmmonia, nAmmoniaLossInd, dependentLosses, bSeriesLoss, bSeriesWater, bSeriesAmmonia, bSeriesLoss2);
			}
			// Doubly charged N-terminal ions start at nEtdN, independent of start, and are skipped
			// when nEtdN is negative.
			if (charge > 2 && higherCharges && nEtdN >= 0)
			{
				for (Int32 i = nEtdN; i < bMasses.Length; i++)
				{
					Double mass = bMasses[i];
					Double m = (mass + Molecule.massProton) / 2;
					masses[n0] = m;
					annotations[n0] = i < maxAnnotCount ? b2SeriesAnnot[ntermInds != null ? ntermInds[i] : i] : null;
					dependents[n0] = -1; // independent
					if (calcNeighbors)
					{
						left[n0] = (Int16)(i > nEtdN ? n0 - 1 : -1);
						right[n0] = (Int16)(i < bMasses.Length - 1 ? n0 + 1 : -1);
					}
					n0++;
				}
			}
			Double[] aMasses = GetASeries(nMasses);
			// n2 is the first a slot, used with start to compute dependents as n2 + i - start.
			Int32 n2 = n0;
			// A series
			for (Int32 i = start; i < aMasses.Length; i++)
			{
				masses[n0] = aMasses[i];
				annotations[n0] = i < maxAnnotCount ? aSeriesAnnot[ntermInds != null ? ntermInds[i] : i] : null;
				dependents[n0] = -1; // independent
				if (calcNeighbors)
				{
					left[n0] = (Int16)(i > start ? n0 - 1 : -1);
					right[n0] = (Int16)(i < bMasses.Length - 1 ? n0 + 1 : -1);
				}
				n0++;
			}
			// Reset per series, as on the C-terminal side, so each neutral-loss call sees only its
			// own series' thresholds.
			nWaterLossInd = -1;
			if (includeWater)
			{
				nWaterLossInd = GetNtermWaterLossInd(sequence);
				for (Int32 i = start; i < aMasses.Length; i++)
				{
					if (nWaterLossInd >= 0 && (ntermInds != null ? ntermInds[i] : i) >= nWaterLossInd)
					{
						masses[n0] = aMasses[i] - Molecule.massWater;
						annotations[n0] = i < maxAnnotCount ? aSeriesWater[ntermInds != null ? ntermInds[i] : i] : null;
						dependents[n0] = (Int16)(dependentLosses ? n2 + i - start : -1);
						if (calcNeighbors)
						{
							left[n0] = (Int16)(i > start ? n0 - 1 : -1);
							right[n0] = (Int16)(i < aMasses.Length - 1 ? n0 + 1 : -1);
						}
						n0++;
					}
				}
			}
			nAmmoniaLossInd = -1;
			if (includeAmmonia)
			{
				nAmmoniaLossInd = GetNtermNh3LossInd(sequence);
				for (Int32 i = start; i < aMasses.Length; i++)
				{
					if (nAmmoniaLossInd >= 0 && (ntermInds != null ? ntermInds[i] : i) >= nAmmoniaLossInd)
					{
						masses[n0] = aMasses[i] - Molecule.massAmmonia;
						annotations[n0] = i < maxAnnotCount ? aSeriesAmmonia[ntermInds != null ? ntermInds[i] : i] : null;
						dependents[n0] = (Int16)(dependentLosses ? n2 + i - start : -1);
						if (calcNeighbors)
						{
							left[n0] = (Int16)(i > start ? n0 - 1 : -1);
							right[n0] = (Int16)(i < aMasses.Length - 1 ? n0 + 1 : -1);
						}
						n0++;
					}
				}
			}
			if (includeNeutralLoss)
			{
				AddNeutralLossNtermSeries(ref n0, ntermInds, masses, annotations, dependents, calcNeighbors, left, right, sequence, varMods, aMasses, secondLoss, includeWater, nWaterLossInd, includeAmmonia, nAmmoniaLossInd, dependentLosses, aSeriesLoss, aSeriesWater, aSeriesAmmonia, aSeriesLoss2);
			}
			if (charge > 2 && higherCharges && nEtdN >= 0)
			{
				for (Int32 i = nEtdN; i < aMasses.Length; i++)
				{
					Double mass = aMasses[i];
					Double m = (mass + Molecule.massProton) / 2;
					masses[n0] = m;
					annotations[n0] = i < maxAnnotCount ? a2SeriesAnnot[ntermInds != null ? ntermInds[i] : i] : null;
					dependents[n0] = -1; // independent
					if (calcNeighbors)
					{
						left[n0] = (Int16)(i > nEtdN ? n0 - 1 : -1);
						right[n0] = (Int16)(i < aMasses.Length - 1 ? n0 + 1 : -1);
					}
					n0++;
				}
			}
			Double[] cMasses2 = GetCSeries(nMasses);
			// n4 plays the same role for the c block.
			Int32 n4 = n0;
			// C series
			for (Int32 i = start; i < cMasses2.Length; i++)
			{
				masses[n0] = cMasses2[i];
				annotations[n0] = i < maxAnnotCount ? cSeriesAnnot[ntermInds != null ? ntermInds[i] : i] : null;
				dependents[n0] = -1; // independent
				if (calcNeighbors)
				{
					left[n0] = (Int16)(i > start ? n0 - 1 : -1);
					right[n0] = (Int16)(i < cMasses2.Length - 1 ? n0 + 1 : -1);
				}
				n0++;
			}
			nWaterLossInd = -1;
			if (includeWater)
			{
				nWaterLossInd = GetNtermWaterLossInd(sequence);
				for (Int32 i = start; i < cMasses2.Length; i++)
				{
					if (nWaterLossInd >= 0 && (ntermInds != null ? ntermInds[i] : i) >= nWaterLossInd)
					{
						masses[n0] = cMasses2[i] - Molecule.massWater;
						annotations[n0] = i < maxAnnotCount ? cSeriesWater[ntermInds != null ? ntermInds[i] : i] : null;
						dependents[n0] = (Int16)(dependentLosses ? n4 + i - start : -1);
						if (calcNeighbors)
						{
							left[n0] = (Int16)(i > start ? n0 - 1 : -1);
							right[n0] = (Int16)(i < cMasses2.Length - 1 ? n0 + 1 : -1);
						}
						n0++;
					}
				}
			}
			nAmmoniaLossInd = -1;
			if (includeAmmonia)
			{
				nAmmoniaLossInd = GetNtermNh3LossInd(sequence);
				for (Int32 i = start; i < cMasses2.Length; i++)
				{
					if (nAmmoniaLossInd >= 0 && (ntermInds != null ? ntermInds[i] : i) >= nAmmoniaLossInd)
					{
						masses[n0] = cMasses2[i] - Molecule.massAmmonia;
						annotations[n0] = i < maxAnnotCount ? cSeriesAmmonia[ntermInds != null ? ntermInds[i] : i] : null;
						dependents[n0] = (Int16)(dependentLosses ? n4 + i - start : -1);
						if (calcNeighbors)
						{
							left[n0] = (Int16)(i > start ? n0 - 1 : -1);
							right[n0] = (Int16)(i < cMasses2.Length - 1 ? n0 + 1 : -1);
						}
						n0++;
					}
				}
			}
			if (includeNeutralLoss)
			{
				AddNeutralLossNtermSeries(ref n0, ntermInds, masses, annotations, dependents, calcNeighbors, left, right, sequence, varMods, cMasses2, secondLoss, includeWater, nWaterLossInd, includeAmmonia, nAmmoniaLossInd, dependentLosses, cSeriesLoss, cSeriesWater, cSeriesAmmonia, cSeriesLoss2);
			}
			if (charge > 2 && higherCharges && nEtdN >= 0)
			{
				for (Int32 i = nEtdN; i < aMasses.Length; i++)
				{
					Double mass = cMasses2[i];
					Double m = (mass + Molecule.massProton) / 2;
					masses[n0] = m;
					annotations[n0] = i < maxAnnotCount ? c2SeriesAnnot[ntermInds != null ? ntermInds[i] : i] : null;
					dependents[n0] = -1; // independent
					if (calcNeighbors)
					{
						left[n0] = (Int16)(i > nEtdN ? n0 - 1 : -1);
						right[n0] = (Int16)(i < cMasses2.Length - 1 ? n0 + 1 : -1);
					}
					n0++;
				}
			}
			// Callers must use this count, not masses.Length, because the buffer was sized by the
			// estimate above.
			return n0;
		}
	}
}
