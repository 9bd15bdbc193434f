/*
 * Defines the BoxCar run type, whose only settings are the MS1 multiplicity and label choices
 * built from label modifications.
 */
using BaseLibS.Param;
using BaseLibS.Mol;
using System;

namespace MaxQuantPLibS.Data.RunTypes
{
    [Serializable]
    public class BoxCar : LcmsRunType
    {
        public override string Name => "BoxCar";

        public override Parameters GetParameters()
        {
            return CreateMultiplicityParam(Tables.GetLabelModifications());
        }
    }
}
