using System;
using System.Windows;
using MeltaVex.Helpers;

namespace MeltaVex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// When another instance already runs, it is asked to show its window and this one ends
        /// at once: Shutdown() would still let WPF load StartupUri after OnStartup returns.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            if (!SingleInstance.Start())
            {
                SingleInstance.ShowFirstInstance();
                Environment.Exit(0);
                return;
            }
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            SingleInstance.Stop();
            base.OnExit(e);
        }
    }
}
