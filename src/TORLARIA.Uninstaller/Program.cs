/*
 * Runs SetupLauncher with the arguments, true, this assembly and a new-Application factory,
 * returning its code.
 */
using System.Reflection;
using System.Windows;
using TORLARIA.Setup.UI.Services;

namespace TORLARIA.Uninstaller;

static class Program
{
    [STAThread]
    public static int Main(string[] args)
        => SetupLauncher.Run(args, true,
            Assembly.GetExecutingAssembly(), () => new Application());
}
