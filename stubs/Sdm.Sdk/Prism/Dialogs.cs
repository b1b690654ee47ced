// Stand-in for Prism's dialog service (Prism is not served here); the host shows the dialogs.
namespace Prism.Dialogs;

public enum ButtonResult
{
    OK,
    Cancel
}

public enum DialogKind
{
    Message,
    Warning,
    Confirm
}

public sealed record DialogResult(ButtonResult Result);

public interface IDialogService
{
    Task<DialogResult> ShowAsync(DialogKind kind, string message, string title);
}
