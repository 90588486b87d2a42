// Plain stand-in for the CAD host program, not the host itself: it loads the subassembly by its
// class name and makes the host's four calls in the host's order, with no arguments.
using System;

namespace CadHost
{
    internal static class Program
    {
        private static void Main()
        {
            Type type = Type.GetType("Subassembly.RStO12_Tafel_6_Zeile_1_V2020, RStO12_Tafel_6_Zeile_1_V2020", true);
            object subassembly = Activator.CreateInstance(type);

            foreach (string method in new[] { "GetLogicalNames", "GetOutputParameters", "GetInputParameters", "Draw" })
            {
                type.GetMethod(method).Invoke(subassembly, null);
            }
        }
    }
}
