// Stand-in for VagabondK.App (not served on NuGet): what a view model asks of its host (shell, views, dialogs).
namespace VagabondK.App;

[AttributeUsage(AttributeTargets.Class)]
public class ViewModelAttribute : Attribute { }

public interface INotifyLoaded
{
    void OnLoaded();
}

public interface IPopupDialogViewModel
{
    bool? DialogResult { get; }
}

public enum MessageBoxResult { Yes, No }

public interface IMessageBox
{
    Task Show(string message);
    Task<MessageBoxResult> Question(string message);
}

public interface IDialog { }

public interface IFocusHandler
{
    void Focus(string name);
}

public interface IViewValidator
{
    bool DoValidate();
}
