using System.Windows;

namespace BKScope
{
    /// <summary>
    /// App.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class App : Application
    {
        void Application_Startup(object sender, StartupEventArgs e)
        {
            // App.xaml sets no StartupUri, so the main window opens here.
            MainWindow mw = new MainWindow();
            mw.Show();
        }
    }
}
