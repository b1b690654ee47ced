// Stand-in for the SDM host's MVVM foundation: commands and the view model base that guards them.
using System.Reflection;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Security;
using SDM.UI.Foundation.Dialogs;

namespace SDM.UI.Foundation.Mvvm;

/// <summary>Its CanExecuteChanged follows WPF's CommandManager.RequerySuggested.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
            _execute();
    }
}

/// <summary>Marks a method Task M(CancellationToken) that becomes a command guarded by a permission.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class PermissionCommandAttribute(string permissionId) : Attribute
{
    public string PermissionId { get; } = permissionId;

    /// <summary>The name of a bool method that says when the command may run.</summary>
    public string? CanExecute { get; set; }
}

/// <summary>
/// Exposes one command per [PermissionCommand] method in Commands, keyed by the method name less
/// "Async" plus "Command". Where a security service is given, it must grant the permission.
/// </summary>
public abstract class SecuredObservableObject : ObservableObject
{
    private const BindingFlags InstanceMethods = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private readonly ISecurityService? _securityService;
    private readonly ISecurityAuditService? _auditService;
    private readonly IDialogService _dialogService;

    protected SecuredObservableObject(
        ISecurityService? securityService,
        IEventAggregator eventAggregator,
        ISecurityAuditService? auditService,
        IDialogService dialogService)
    {
        _securityService = securityService;
        _auditService = auditService;
        _dialogService = dialogService;
        var commands = new Dictionary<string, ICommand>();
        foreach (var method in GetType().GetMethods(InstanceMethods))
        {
            if (method.GetCustomAttribute<PermissionCommandAttribute>() is not { } permission)
                continue;
            var run = method.CreateDelegate<Func<CancellationToken, Task>>(this);
            var canExecute = permission.CanExecute is null
                ? null
                : GetType().GetMethod(permission.CanExecute, InstanceMethods)!.CreateDelegate<Func<bool>>(this);
            var name = method.Name.EndsWith("Async", StringComparison.Ordinal) ? method.Name[..^5] : method.Name;
            commands[name + "Command"] = new RelayCommand(
                async () => await RunPermittedAsync(permission.PermissionId, name, run),
                canExecute);
        }

        Commands = commands;
    }

    public IReadOnlyDictionary<string, ICommand> Commands { get; }

    protected void RefreshAllCommands() => CommandManager.InvalidateRequerySuggested();

    private async Task RunPermittedAsync(string permissionId, string action, Func<CancellationToken, Task> run)
    {
        if (_securityService is not null && !_securityService.HasPermission(permissionId))
        {
            _auditService?.RecordDenied(permissionId, action);
            await _dialogService.ShowWarningAsync($"没有执行该操作的权限：{permissionId}", "权限不足");
            return;
        }

        await run(CancellationToken.None);
    }
}
