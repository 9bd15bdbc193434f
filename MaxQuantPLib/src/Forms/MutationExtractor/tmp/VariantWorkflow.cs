/*
 * Builds and starts a fixed three-stage variant pipeline: extraction over the input files, then
 * merging, then annotation. Run takes the calculation type from the build settings, fixes
 * dotNetCore to false, and starts each job in list order.
 */
using System.Collections.Generic;
using BaseLibS.Util;
using MaxQuantPLibS.WorkNgs;

namespace MaxQuantPLib.Forms.MutationExtractor.tmp
{
    public static class VariantWorkflow
    {
        public static void Run(int nThreads, string paramFile, string infoFolder, string[] filenames)
        {
            // The calculation type comes from the build-wide setting, not from a caller argument.
            var calculationType = Utils.BuildType.calculationType;
            var jobs = GetAllJobs(nThreads, paramFile, infoFolder, filenames, calculationType, false);
            foreach (WorkDispatcher job in jobs)
            {
                // Jobs start in list order: extraction, merge, annotation.
                job.Start();
            }
        }

        /// <summary>
        /// Returns a new list on each call. Only the extraction stage gets the thread count and
        /// file names; merge and annotation get only the parameter file, info folder and settings.
        /// </summary>
        public static List<WorkDispatcher> GetAllJobs(int nThreads, string paramFile, string infoFolder, string[] filenames, CalculationType calculationType, bool dotNetCore)
        {
            var result = new List<WorkDispatcher>();
            result.Add(new VariantExtraction(paramFile, nThreads, filenames, infoFolder, calculationType, dotNetCore));
            result.Add(new VariantMerge(paramFile, infoFolder, calculationType, dotNetCore));
            result.Add(new VariantAnnotation(paramFile, infoFolder, calculationType, dotNetCore));
            return result;
        }
   
    }
}
