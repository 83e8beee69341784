using System.Windows;

namespace ObroTia.Loader;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The API server's address is the first argument; by default the stand-in on this machine.
        var api = new HttpClient { BaseAddress = new Uri(e.Args.FirstOrDefault() ?? "http://127.0.0.1:5080/") };
        new MainWindow(api).Show();
    }
}
