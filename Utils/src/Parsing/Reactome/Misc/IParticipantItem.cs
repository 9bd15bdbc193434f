/*
 * Declares a physical entity string, an int coefficient and a getter-only list of locations.
 */
using System.Collections.Generic;

namespace Utils.Parsing.Reactome.Misc {
    public interface IParticipantItem {
        string PhysicalEntity { get; set; }
        int StoichiometricCoefficient { get; set; }
        List<string> CellularLocation { get; }
    }
}
