/*
 * Base for bindable objects. Set compares old and new values with the default equality comparer
 * and, only on change, stores the value and raises PropertyChanged under the calling property's
 * name. Raise notifies manually.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JallaLin.Core;

public abstract class Notify : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
