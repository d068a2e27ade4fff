/*
 * Writes one message at each of five levels for two modules, plus one error carrying an exception,
 * into per-module files. It then disposes the logger so that any lines still buffered reach disk.
 */
using System;
using Lib.Log;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var folder = args.Length > 0 ? args[0] : Logger.GetUserPath();
            // Logging stays asynchronous unless the second argument is exactly "buffered".
            var isAsync = !(args.Length > 1 && args[1] == "buffered");
            Logger.Init(folder, isAsync);

            foreach (var module in new[] { "Orders", "Billing" })
            {
                Logger.Fatal(module, "fatal message");
                Logger.Error(module, "error message");
                Logger.Warning(module, "warning message");
                Logger.Info(module, "info message");
                Logger.Debug(module, "debug message");
            }

            Logger.Error("Orders", "order failed", new InvalidOperationException("stock is empty"));

            Logger.Dispose();
            Console.WriteLine("Wrote to " + folder);
        }
    }
}
