/*
 * Constructs the main window only when the startup protocol reports that it may run. In that case
 * it binds a new MainViewModel as the data context and builds the XAML. Otherwise it shows the
 * gathered startup messages, followed by support text, in a message box and closes the window
 * without initializing its components.
 */
using System;
using System.Windows;
using obvaRix;
using E6Validator.Model;

namespace E6Validator
{
    public partial class MainWindow
    {
        public MainWindow()
        {
            StartupResult startupResult = StartupProtocol.RunStartupProtocol();
            if (startupResult.RunEnicqFlag)
            {
                DataContext = new ViewModel.MainViewModel();
                InitializeComponent();
            }
            else
            {
                MessageBox.Show("The Enicq Validator was unable to start for the following reason(s): " + Environment.NewLine + Environment.NewLine +
                                startupResult.StartupResultMessage + "For further information regarding this error, please have your IT team review the eNICQ6 error log. " +
                                "If you still need assistance, please contact Harbor Clinical Alliance at 555-0100 or email support@harborclinical.example", "Validator Error");
                Close();
            }
        }

    }
}
