// Stand-in for simplDeploy.Mayor.exe, the product's installer, which this code base does not hold:
// it installs nothing, it prints the product, version and root URL of the manifest it is given.
using System;
using System.Xml.Linq;

namespace SimplDeploy.Mayor
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: simplDeploy.Mayor.exe <simplDeploy-manifest.xml>");
                return 2;
            }

            var manifest = XDocument.Load(args[0]).Root;
            Console.WriteLine($"simplDeploy.Mayor (stand-in): product '{manifest?.Element("product")?.Value}', " +
                              $"version '{manifest?.Element("version")?.Value}', root URL '{manifest?.Element("rootUrl")?.Value}'");
            return 0;
        }
    }
}
