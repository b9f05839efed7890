// Stand-in for Windows PowerShell (powershell.exe): runs the real PowerShell engine from NuGet with the arguments it
// was given, dropping -STA, which only Windows takes. The System.Speech and System.Windows.Forms stand-ins that it
// references are what the scripts' Add-Type loads.
using System;
using System.Linq;
using Microsoft.PowerShell;

internal static class Program
{
    private static int Main(string[] args) =>
        ConsoleShell.Start(null, null, args.Where(argument => !argument.Equals("-STA", StringComparison.OrdinalIgnoreCase)).ToArray());
}
