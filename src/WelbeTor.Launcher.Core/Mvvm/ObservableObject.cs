using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelbeTor.Launcher.Core.Mvvm;

/// <summary>
/// Provides UI-thread-independent property change notification for MVVM bindings.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Sets a property value and raises <see cref="PropertyChanged"/> when the value changes.</summary>
    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values do nothing and return false, so callers can skip dependent work and
        // listeners get no redundant events.
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        // The name defaults to the calling property through CallerMemberName. A null name is
        // passed through unchanged.
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>Raises <see cref="PropertyChanged"/> for the supplied property.</summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
