// Stand-in for the menu program that a package carries (SoldenorDijitalMenu.exe); build it with
// `mcs stubs/SoldenorDijitalMenu.cs`. It records each start with its arguments in
// baslatmalar.log beside itself and ends.
using System;
using System.IO;
using System.Reflection;

static class SoldenorDijitalMenu
{
    static void Main(string[] args)
    {
        var klasor = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        File.AppendAllText(Path.Combine(klasor, "baslatmalar.log"), "[" + string.Join(" ", args) + "]\n");
    }
}
