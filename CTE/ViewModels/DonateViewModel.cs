using System;
using System.Diagnostics;
using System.Windows.Input;
using Peldenor.Core.ViewModels;
using Peldenor.Core.ViewModels.Wpf.Input;

namespace CTE.ViewModels
{
    /// <summary>
    /// Asks for a donation; Donate opens the PayPal donation page and closes the dialog.
    /// </summary>
    public class DonateViewModel : ViewModelBase<DonateViewModel>
    {
        public string Message
        {
            get { return App.ReplaceTokens("%AppLongName% is free. If it is useful to you, please consider a donation to support its development."); }
        }

        public ICommand DonateCommand
        {
            get;
            private set;
        }

        public DonateViewModel()
        {
            Caption = "Donate";
            DonateCommand = new RelayCommand(DonateCommand_Executed);
        }

        private void DonateCommand_Executed(object parameter)
        {
            try
            {
                // Opens the page in the default browser; Process.Start returns null when no new
                // process was started.
                using (var p = Process.Start(App.PayPalDonateUrl))
                {
                    if (p != null) p.Close();
                }
                Close(true);
            }
            catch (Exception ex)
            {
                if (!HandleException(ex))
                    throw;
            }
        }
    }
}
