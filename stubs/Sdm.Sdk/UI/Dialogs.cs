// Stand-in for the SDM host's UI foundation: the dialog calls, each shown by the host's dialog service.
using Prism.Dialogs;

namespace SDM.UI.Foundation.Dialogs;

public static class DialogServiceExtensions
{
    public static Task ShowMessageAsync(this IDialogService dialogs, string message, string title) =>
        dialogs.ShowAsync(DialogKind.Message, message, title);

    public static Task ShowWarningAsync(this IDialogService dialogs, string message, string title) =>
        dialogs.ShowAsync(DialogKind.Warning, message, title);

    public static Task<DialogResult> ShowConfirmAsync(this IDialogService dialogs, string message, string title) =>
        dialogs.ShowAsync(DialogKind.Confirm, message, title);
}
