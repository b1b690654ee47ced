/*
 * Code-behind for the update settings page. The constructor that takes a view model, used by the
 * settings registration, binds it as DataContext.
 */
using System.Windows.Controls;
using Plugin.Platform.Update.ViewModels;
using SDM.UI.Foundation;

namespace Plugin.Platform.Update.Views;

public partial class UpdateView : ThemedUserControl
{
    public UpdateView()
    {
        InitializeComponent();
    }

    public UpdateView(UpdateViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
