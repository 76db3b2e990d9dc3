using System.Windows;

namespace ValtaBex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// log4net is configured from the log4net section of App.config before MainWindow opens,
        /// so the first log lines of the window and its services are written too.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            log4net.Config.XmlConfigurator.Configure();
            base.OnStartup(e);
        }
    }
}
