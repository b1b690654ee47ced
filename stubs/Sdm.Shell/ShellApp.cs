// Stand-in for the SDM host program: the shortest WPF start that does the host's part for the update
// module. It fills the container with the stand-in host services, loads the module, runs its runtime
// participants, and shows the setting pages allowed in Engineering mode with a line for the latest toast.
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Update;
using Prism.Dialogs;
using Prism.Events;
using Prism.Ioc;
using SDM.Core.Events;
using SDM.Equipment.Operation;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;

namespace Sdm.Shell;

public sealed class ShellApp : Application
{
    private const OperationMode ShellMode = OperationMode.Engineering;
    private readonly ServiceContainer _container = new();
    private ISdmRuntimeParticipant[] _participants = [];

    [STAThread]
    public static void Main() => new ShellApp().Run();

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var storageRoot = Path.Combine(AppContext.BaseDirectory, "Storage");
        _container.Populate(new ServiceCollection().AddHostServices(storageRoot, new MessageBoxDialogService()));
        var module = new UpdateModule();
        module.RegisterTypes(_container);
        module.OnInitialized(_container);

        _participants = [.. _container.Resolve<IEnumerable<ISdmRuntimeParticipant>>()];
        foreach (var participant in _participants)
            await participant.InitializeAsync(CancellationToken.None);
        foreach (var participant in _participants)
            await participant.StartAsync(CancellationToken.None);

        var toast = new TextBlock { Margin = new Thickness(12, 6, 12, 6), TextWrapping = TextWrapping.Wrap };
        _container.Resolve<IEventAggregator>().GetEvent<ToastEvent>().Subscribe(message =>
            Dispatcher.BeginInvoke(() => toast.Text = $"[{message.Level}] {message.Text}"));
        var pages = new TabControl();
        var provider = _container.Resolve<IServiceProvider>();
        foreach (var page in _container.Resolve<IEnumerable<SettingViewRegistration>>()
                     .Where(page => page.Definition.MinOperationMode <= ShellMode)
                     .OrderBy(page => page.Definition.Order))
            pages.Items.Add(new TabItem { Header = page.Definition.SettingName, Content = page.Factory(provider) });
        var layout = new DockPanel();
        DockPanel.SetDock(toast, Dock.Bottom);
        layout.Children.Add(toast);
        layout.Children.Add(pages);
        MainWindow = new Window { Title = "SDM", Width = 720, Height = 520, Content = layout };
        MainWindow.Show();

        foreach (var participant in _participants)
            await participant.OnApplicationReadyAsync(CancellationToken.None);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The participants' stop continues off the UI thread, so waiting here does not block it.
        foreach (var participant in _participants)
            participant.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        _container.Dispose();
        base.OnExit(e);
    }

    /// <summary>The host's dialogs as message boxes: message, warning, and OK/Cancel confirm.</summary>
    private sealed class MessageBoxDialogService : IDialogService
    {
        public Task<DialogResult> ShowAsync(DialogKind kind, string message, string title)
        {
            var (buttons, image) = kind switch
            {
                DialogKind.Confirm => (MessageBoxButton.OKCancel, MessageBoxImage.Question),
                DialogKind.Warning => (MessageBoxButton.OK, MessageBoxImage.Warning),
                _ => (MessageBoxButton.OK, MessageBoxImage.Information)
            };
            var answer = MessageBox.Show(message, title, buttons, image);
            return Task.FromResult(new DialogResult(answer == MessageBoxResult.OK ? ButtonResult.OK : ButtonResult.Cancel));
        }
    }
}
