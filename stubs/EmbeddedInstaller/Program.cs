// Stand-in for the product's installer, which can't be had. ForceUpgrade embeds this program,
// extracts it and runs it with "-install -q -norestart"; it also serves as a cached bundle run
// with "/uninstall /quiet /log FILE". It prints the arguments it got and exits 0.
using System;

namespace EmbeddedInstaller
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("EmbeddedInstaller stand-in ran with: " + string.Join(" ", args));
            return 0;
        }
    }
}
