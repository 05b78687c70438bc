using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TORLARIA.Setup.UI.ViewModels;

/// <summary>Base of the view models: raises PropertyChanged for the bound properties.</summary>
public abstract class Bindable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores the value and raises PropertyChanged when it differs.</summary>
    /// <returns>True when the value changed.</returns>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Uses the type's default equality. An equal value is not stored and raises no event.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        // CallerMemberName fills name when Set is called from a property setter. Other callers
        // must pass it themselves.
        Changed(name!);
        return true;
    }

    protected void Changed(string name)
    {
        // Does nothing when no control is bound.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
