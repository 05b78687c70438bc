using System.Windows.Input;

namespace TORLARIA.Setup.UI.ViewModels;

/// <summary>A command that runs an action, enabled while its optional condition holds.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action execute;
    private readonly Func<bool>? canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        // With no condition the command is always enabled.
        return canExecute?.Invoke() ?? true;
    }

    public void Execute(object? parameter)
    {
        // The command parameter is ignored.
        execute();
    }

    /// <summary>Asks the bound controls to query CanExecute again.</summary>
    public void Refresh()
    {
        // The command does not track its condition by itself. Owners must call Refresh whenever
        // state read by the condition changes.
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
