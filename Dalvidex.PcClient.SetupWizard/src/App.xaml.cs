using System.Windows;

namespace Dalvidex.PcClient.SetupWizard;

/// <summary>
/// Entry point of the setup wizard: it is one window, and the app ends when that window closes.
/// </summary>
public partial class App : Application
{
    private void OnStartup(object sender, StartupEventArgs e) => new SetupWindow().Show();
}
