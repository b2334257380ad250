using System.Windows;

namespace KuaipopupSetup;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
