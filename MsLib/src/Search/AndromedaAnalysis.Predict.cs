using System.IO;
using System.Linq;
using MsLib.Predict;

namespace MsLib.Search
{
    public static partial class AndromedaAnalysis
    {
        /// <summary>
        /// The fragment intensity predictions of the given files (see TableIntensityPredictionModel)
        /// and the fragment charges they cover. Without (existing) files: the empty model and null.
        /// </summary>
        public static (IntensityPredictionModel model, int[] productCharges) IntensityPredictionModel(string[] files, bool normalize)
        {
            string[] existing = (files ?? new string[0]).Where(f => !string.IsNullOrEmpty(f) && File.Exists(f)).ToArray();
            if (existing.Length == 0)
            {
                return (new EmptyIntensityPredictionModel(), null);
            }
            TableIntensityPredictionModel model = new TableIntensityPredictionModel(existing, normalize);
            return (model, model.ProductCharges);
        }
    }
}
