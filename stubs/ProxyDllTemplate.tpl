// Plain stand-in for the host's proxy template, not the host's own: after the subassembly's three
// replacements it declares the proxy class, whose four methods each print their name and the values.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        private static void Print(string method)
        {
            Console.WriteLine(method + " %SubassemblyClassName_Proxy% %XamlFileName_Proxy% %Version_Proxy%");
        }

        public void GetLogicalNames()
        {
            Print("GetLogicalNames");
        }

        public void GetOutputParameters()
        {
            Print("GetOutputParameters");
        }

        public void GetInputParameters()
        {
            Print("GetInputParameters");
        }

        public void Draw()
        {
            Print("Draw");
        }
    }
}
