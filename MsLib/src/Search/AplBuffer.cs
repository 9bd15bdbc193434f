/*
 * Holds text lines in memory in the order they were appended, until Flush writes them all to a
 * stream writer and empties the buffer.
 */
using System.Collections.Generic;
using System.IO;

namespace MsLib.Search; 

public class AplBuffer 
{
    private readonly List<string> lines = new();

    public void AppendLine(string s)
    {
        lines.Add(s);
    }

    public void Flush(StreamWriter writer)
    {
        foreach(var s in lines) {
            writer.WriteLine(s);
        }                          
        lines.Clear();
    }
}
