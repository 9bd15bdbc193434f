/*
 * Run type for all ion fragmentation; its only parameter is a multiplicity choice built from the
 * label modifications table.
 */
using System;

using BaseLibS.Mol;
using BaseLibS.Param;

namespace MaxQuantPLibS.Data.RunTypes
{
    [Serializable]
    public class AllIonFragmentation : LcmsRunType
    {
        public override string Name { get { return "All ion fragmentation"; } }

        public override Parameters GetParameters()
        {
            return CreateMultiplicityParam(Tables.GetLabelModifications());
        }
    }
}
