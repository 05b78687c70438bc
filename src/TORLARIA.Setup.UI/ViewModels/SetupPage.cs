/*
 * Lists the installer's wizard pages, plus an internal enum of preview states that covers pages
 * and run outcomes.
 */
namespace TORLARIA.Setup.UI.ViewModels;

public enum SetupPage
{
    WelcomeOptions,
    Progress,
    Complete,
    Uninstall,
    Maintenance,
    Repair,
    Modify,
    Welcome
}

enum SetupPreviewState { Options, Progress, Success, Failure, Canceled, Maintenance, Modify, Repair, Remove, Welcome }
