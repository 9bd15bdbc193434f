/*
 * Accumulates mass errors in both ppm and mDa, then turns the running sums into averages. Call
 * AddMassError once per error, then Finish once. Finish leaves each absolute deviation as the mean
 * of the absolute errors, and each standard deviation as the square root of the mean squared
 * error, taken around zero rather than around the mean.
 */
using MaxQuantPLibS.Data;
using System;
using MaxQuantLibS.Base;
using BaseLibS.Table;


namespace MaxQuantPLibS.Table
{
    public class EvidenceTableDerivedInfo
    {

        /// <summary>
        /// Number of errors added so far, shared by all four sums as their divisor.
        /// </summary>
        private long count = 0;

        public double AbsoluteMassDeviationPpm
        {
            get;
            private set;
        }

        public double MassStandardDeviationPpm 
        {
            get;
            private set;
        }

        public double AbsoluteMassDeviationMda
        {
            get;
            private set;
        }

        public double MassStandardDeviationMda
        {
            get;
            private set;
        }

       
        /// <summary>
        /// Only adds to the sums; until Finish runs, the properties hold raw totals.
        /// </summary>
        public void AddMassError(double errPpm, double errMda) {
            AbsoluteMassDeviationPpm += Math.Abs(errPpm);
            MassStandardDeviationPpm += errPpm * errPpm;
            AbsoluteMassDeviationMda += Math.Abs(errMda);
            MassStandardDeviationMda += errMda * errMda;
            count++;
        }

        public void Finish()
        {
            // With no errors added, all four values stay 0 instead of becoming NaN; a second call
            // would divide again. Example: ppm errors 2 and -4 give absolute 3 and standard
            // sqrt((4+16)/2)≈3.16.
            if (count > 0)
            {
                AbsoluteMassDeviationPpm /= count;
                MassStandardDeviationPpm /= count;
                MassStandardDeviationPpm = Math.Sqrt(MassStandardDeviationPpm);
                AbsoluteMassDeviationMda /= count;
                MassStandardDeviationMda /= count;
                MassStandardDeviationMda = Math.Sqrt(MassStandardDeviationMda);
            }
        }

    }
}
