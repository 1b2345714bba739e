using System;
using GARRETRA.EC.Directory;

namespace Example
{
    /// <summary>
    /// Does a host's part: creates the directory service and uses it.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            using (DirectoryService directory = new DirectoryService())
            {
                Console.WriteLine("Directory service created; connected: {0}", directory.IsConnected);
            }
            return 0;
        }
    }
}
