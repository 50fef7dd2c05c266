// Example: does the updater's part for the update plug-in: runs it on a folder and exits with
// its result (0 downloaded, 1 nothing to do, -1 failed).
using System;
using JNUpdater;
using ToolJNLocator;

namespace Updater
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono Updater.exe FOLDER");
                return 2;
            }
            IUpdate update = new Update();
            return update.Start(args[0]).Result;
        }
    }
}
