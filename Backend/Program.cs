using System;
using Quanedex.Common;

namespace Backend;

/// <summary>
/// The start of the back end: reads its command with DCmdLine (/name:value) and runs that job.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var cmd = new DCmdLine(args);
        if (cmd.ParamExists("help") || args.Length == 0)
        {
            PrintUsage();
            return 0;
        }

        Console.Error.WriteLine("Unknown command. Use /help.");
        return 1;
    }

    private static void PrintUsage()
    {
        Console.WriteLine("Usage: Backend.exe /command[:value] ...");
        Console.WriteLine("  /help                     this text");
    }
}
