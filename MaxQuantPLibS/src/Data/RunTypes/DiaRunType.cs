/*
 * Declares an abstract DIA run-type base and two concrete DIA run types that differ only by Name,
 * which the base-class equality compares. Both return a new, empty parameter set.
 */
using System;
namespace MaxQuantPLibS.Data.RunTypes
{
    [Serializable]
    public abstract class DiaRunType : LcmsRunType
    {

    }

    [Serializable]
    public class DiaLibrary : DiaRunType
    {
        public override string Name => "DIA-library";

        public override BaseLibS.Param.Parameters GetParameters()
        {
            return new BaseLibS.Param.Parameters();
        }
    }

    [Serializable]
    public class DiaNoLibrary : DiaRunType
    {
        public override string Name => "DIA-no-library";

        public override BaseLibS.Param.Parameters GetParameters()
        {
            return new BaseLibS.Param.Parameters();
        }
    }

}
