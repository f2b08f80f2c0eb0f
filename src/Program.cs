/*
 * Starts the package check: Main takes the package's path and the offered version and passes them
 * to Verify.Obdabex. It prints one line and exits 0 when the package holds; a failed check's German
 * message goes to standard error with exit code 1.
 */
using System;
using System.IO;

namespace Obdabex.Gate.Setup
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try {
                Verify.Obdabex(args[0], args[1]);
            } catch (InvalidDataException exception) {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }

            Console.WriteLine("Die geladene Datei ist geprüft und darf installiert werden.");
            return 0;
        }
    }
}
