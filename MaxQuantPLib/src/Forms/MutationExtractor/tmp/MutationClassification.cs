/*
 * Declares an empty class with only a parameterless constructor and no state.
 */
namespace MaxQuantPLib.Forms.MutationExtractor.tmp
{
    class MutationClassification
    {
        public MutationClassification()
        {
        }
    }
}
