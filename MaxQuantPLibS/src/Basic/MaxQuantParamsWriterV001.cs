/*
 * Writes like its base class but sets verboseFasta to true when constructed.
 */
namespace MaxQuantPLibS.Basic{
    public class MaxQuantParamsWriterV001 : MaxQuantParamsWriterV000{

        public MaxQuantParamsWriterV001(MaxQuantParams mqpar) : base(mqpar){
            verboseFasta = true;
        }
    }
}
