/*
 * Starts the installer by passing the command-line arguments, this assembly and a factory for the
 * WPF App to SetupLauncher.Run, whose result becomes the exit code.
 */
using System;
using System.Reflection;
using System.Windows;
using TORLARIA.Setup.UI.Services;

namespace TORLARIA.Installer;

public partial class App : Application;

static class Program
{
    /// <summary>
    /// WPF requires its UI thread to run in a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
        => SetupLauncher.Run(args, false,
            Assembly.GetExecutingAssembly(), () => new App());
}
