// Stand-in for VagabondK.App (not served on NuGet): the view-model base with Get/Set properties and cached commands.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VagabondK.App;

public abstract class NotifyPropertyChangeObject : INotifyPropertyChanged
{
    readonly Dictionary<string, object?> _Values = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    protected T Get<T>([CallerMemberName] string propertyName = "") => Get(default(T)!, propertyName);

    protected T Get<T>(T defaultValue, [CallerMemberName] string propertyName = "")
        => _Values.TryGetValue(propertyName, out var value) ? (T)value! : defaultValue;

    protected T Get<T>(Func<T> factory, [CallerMemberName] string propertyName = "")
    {
        if (!_Values.TryGetValue(propertyName, out var value))
            _Values[propertyName] = value = factory();
        return (T)value!;
    }

    protected bool Set<T>(T value, [CallerMemberName] string propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(Get<T>(propertyName), value))
            return false;
        _Values[propertyName] = value;
        OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        return true;
    }

    protected virtual void OnPropertyChanged(PropertyChangedEventArgs e) => PropertyChanged?.Invoke(this, e);

    protected InstantCommand GetCommand(Action execute, Func<bool>? canExecute = null, [CallerMemberName] string propertyName = "")
        => Get(() => new InstantCommand(execute, canExecute), propertyName);

    protected InstantCommand<T> GetCommand<T>(Action<T> execute, Func<T, bool>? canExecute = null, [CallerMemberName] string propertyName = "")
        => Get(() => new InstantCommand<T>(execute, canExecute), propertyName);
}
