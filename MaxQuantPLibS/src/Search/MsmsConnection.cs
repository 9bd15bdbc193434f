/*
 * Reads the parameter file, picks the group settings and path for one file index, opens that
 * file's run layer, steps through its MS2 indices, then disposes the layer.
 */
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;

namespace MaxQuantPLibS.Search
{
    public static class MsmsConnection
    {
        public static void ConnectMsms(string mqparFile, int fileIndex)
        {
            MaxQuantParams mqPar = MaxQuantParams.Read(mqparFile);
            GroupParams groupParams = mqPar.GetGroupParamsForFile(fileIndex);
            // fileIndex must be a valid index into FilePaths.
            string fileName = mqPar.FilePaths[fileIndex];
            RunLayer runLayer = new Run(fileName).GetPosLayer();
            var msmsData = runLayer.MsmsData;
            var rawFileLayer = runLayer.RawFileLayer;
            var peakListLayer = runLayer.PeakListLayer;
            for (int i = 0; i < rawFileLayer.Ms2Count; i++)
            {
            }
            // Disposal follows all use of the layer and its sub-layers.
            runLayer.Dispose();
        }

    }
}
