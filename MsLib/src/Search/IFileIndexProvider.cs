/*
 * Maps the string passed as exp to a set of distinct integer file indices.
 */
using System.Collections.Generic;

namespace MsLib.Search
{
    public interface IFileIndexProvider
    {       
        HashSet<int> GetFileIndices(string exp);
       
    }
}
