/*
 * Bundles the residue mass and letter tables and the per-step score constants used when scoring de
 * novo paths. Single residues, pairs (dimass, dilett, diind) and the N- and C-terminal variants
 * each have a mass table and a letter table.
 */
using BaseLibS.Mol;

namespace MaxQuantPLibS.Denovo {
    public class DenovoScore {
        internal readonly double[][] aamass;
        internal readonly string[][] aalett;

        internal readonly double[][] dimass;
        internal readonly string[][] dilett;
        internal readonly int[][][] diind;

        internal readonly double[][] aamassNterm;
        internal readonly string[][] aalettNterm;

        internal readonly double[][] aamassCterm;
        internal readonly string[][] aalettCterm;

        internal readonly double oneStepScore;
        internal readonly double oneStepScoreNterm;
        internal readonly double oneStepScoreCterm;

        internal readonly double twoStepScore;

        /// <summary>
        /// This is the only field not marked readonly, so it can change after construction.
        /// </summary>
        internal double termScore;

        internal DenovoScore(double[][] aamass, string[][] aalett, double[][] aamassNterm, string[][] aalettNterm,
            double[][] aamassCterm, string[][] aalettCterm, double[][] dimass, string[][] dilett, int[][][] diind,
            double oneStepScore, double oneStepScoreNterm, double oneStepScoreCterm, double twoStepScore,
            double termScore) {
            // The arrays are kept by reference rather than copied, so later changes to the
            // caller's arrays show through here.
            this.aamass = aamass;
            this.aalett = aalett;
            this.aamassNterm = aamassNterm;
            this.aalettNterm = aalettNterm;
            this.aamassCterm = aamassCterm;
            this.aalettCterm = aalettCterm;
            this.dimass = dimass;
            this.dilett = dilett;
            this.diind = diind;
            this.oneStepScore = oneStepScore;
            this.oneStepScoreNterm = oneStepScoreNterm;
            this.oneStepScoreCterm = oneStepScoreCterm;
            this.twoStepScore = twoStepScore;
            this.termScore = termScore;
        }
    }
}
