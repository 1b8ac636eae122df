/*
 * Startup shows the license window and hooks an app-wide handler for unhandled exceptions. The
 * handler reports the first exception that is not a thread abort once, then asks the main window,
 * if one exists, to stop with the stack trace.
 */
using System;
using System.Windows;
using System.Threading;

namespace DiscoveryUtilityUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        EULAWindow eula = new EULAWindow();
		/// <summary>
		/// This property tells unhandled exception is thrown or not.
		/// </summary>
		public Boolean isExceptionThrown { get; set; }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
			isExceptionThrown = false;
            eula.Show();            
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {            
            // After the first report the flag silences every later exception, and thread aborts
            // are never reported.
            if (!((e.ExceptionObject as Exception) is ThreadAbortException) && !isExceptionThrown)
            {                
                    isExceptionThrown = true;
                    System.Windows.MessageBox.Show("\nUnhandled Error ocuured please send Log file to sales@vendor.example", "Uncaught Exception", MessageBoxButton.OK, MessageBoxImage.Error);
                    // The null-conditional call skips stopping when the license was never
                    // accepted, because no main window exists yet.
                    eula.getMainWindow()?.StopExecution((e.ExceptionObject as Exception)?.StackTrace);   
            }
        }
    }
}
