using System;
using ValsaTia.Components;

// Prints one entry of a .chm: Example <file.chm> <entry path>
class Program
{
    static void Main(string[] args)
    {
        using (ComStream stream = CHH.Find(args[0], args[1]))
        {
            stream.CopyTo(Console.OpenStandardOutput());
        }
    }
}
