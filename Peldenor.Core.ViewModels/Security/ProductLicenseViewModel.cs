/*
 * Backs a license entry view: it shows product and license details read directly from a
 * ProductLicenseManagerBase, re-raises the manager's property changes whose names match its own
 * properties, and validates the typed license key through IDataErrorInfo. The Accept command
 * pushes pending control values, forces validation of the key, and raises Closed only when the key
 * is non-empty and the latest validation left no error. A second command opens a support email.
 * Both are routed commands, so a view must add CommandBindings to an element on the route for them
 * to run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Peldenor.Core.Diagnostics;
using Peldenor.Core.Security;
using Peldenor.Core.ViewModels.Wpf.Input;

namespace Peldenor.Core.ViewModels.Security
{
    public class ProductLicenseViewModel : INotifyPropertyChanged, IDataErrorInfo
    {
        public ProductLicenseManagerBase LicenseManager { get; protected set; }
        public bool IsExpired { get; protected set; }

        private string _licenseKey;
        public string LicenseKey
        {
            get { return _licenseKey; }
            set
            {
                if (_licenseKey != value)
                {
                    _licenseKey = value;
                    OnPropertyChanged("LicenseKey");
                }
            }
        }

        private BitmapSource _securityImageSource;
        public virtual BitmapSource SecurityImageSource
        {
            get
            {
                if (_securityImageSource == null)
                {
                    //
                    // Image can be set by inherited view models.
                    //
                    var assemblyName = System.Reflection.Assembly.GetExecutingAssembly().FullName;
                    // The image is the Keys.png resource of the executing assembly, addressed by a
                    // pack URI and cached after the first read.
                    _securityImageSource = BitmapFrame.Create(
                        new Uri(string.Format(
                            "pack://application:,,,/{0};component/Images/Keys.png",
                            assemblyName)));
                }
                return _securityImageSource;
            }
        }
        public virtual string Message
        {
            get
            {
                // An expired license gets the expiry text; otherwise the prompt to enter a key is
                // shown.
                return IsExpired
                    ? Properties.Resources.LicenseExpiredText
                    : Properties.Resources.LicenseEnterKeyText;
            }
        }
        public virtual string Caption
        {
            get { return ProductName; }
        }

        #region LicenseManager Properties

        public string ProductName
        {
            get { return LicenseManager.ProductName; }
        }

        public Version InstalledVersion
        {
            get { return LicenseManager.InstalledVersion; }
        }

        public string SupportEmail
        {
            get { return LicenseManager.SupportEmail; }
        }

        public string SupportPhone
        {
            get { return LicenseManager.SupportPhone; }
        }

        public string UserName
        {
            // Falls back to the unlicensed text when the manager's user name is null or empty.
            get { return !string.IsNullOrEmpty(LicenseManager.UserName) ? LicenseManager.UserName : Properties.Resources.LicenseUserUnlicensed; }
        }

        public DateTime ExpireDate
        {
            get { return LicenseManager.ExpireDate; }
        }

        public string ExpireDateText
        {
            get
            {
                // DateTime.MaxValue marks a license without expiry and is shown as Never; any
                // other date uses the current culture's short date format.
                return (LicenseManager.ExpireDate != DateTime.MaxValue)
                           ? LicenseManager.ExpireDate.ToShortDateString()
                           : "Never";
            }
        }
        #endregion

        public event EventHandler Closed;

        public ICommand SupportEmailCommand { get; protected set; }
        public ICommand AcceptCommand { get; protected set; }

        private readonly CommandBindingCollection _commandBindings = new CommandBindingCollection();
        public CommandBindingCollection CommandBindings
        {
            get { return _commandBindings; }
        }

        public ProductLicenseViewModel(ProductLicenseManagerBase licenseManager, bool isExpired)
        {
            // licenseManager must not be null, because the subscription below dereferences it.
            LicenseManager = licenseManager;
            IsExpired = isExpired;
            LicenseManager.PropertyChanged += LicenseManager_PropertyChanged;

            // Each instance creates its own routed commands, owned by its runtime type, so these
            // bindings match only this instance's commands.
            SupportEmailCommand = new RoutedCommand("SupportEmailCommand", GetType());
            AcceptCommand = new RoutedCommand("AcceptCommand", GetType());

            CommandBindings.AddRange(new[] {	// Add Command Bindings
                new CommandBinding(SupportEmailCommand, SupportEmailCommand_Executed),
                new CommandBinding(AcceptCommand, AcceptCommand_Executed, AcceptCommand_CanExecute)
            });
        }

        private void LicenseManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Forwards only names that exist as properties on this view model's runtime type: a
            // manager change to UserName is re-raised as UserName here, while a name with no
            // matching property is dropped.
            if (GetType().GetProperty(e.PropertyName) != null)
            {
                OnPropertyChanged(e.PropertyName);
            }
        }

        #region Command Event Handlers

        //
        // SupportEmail Command
        //

        protected virtual void SupportEmailCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Tracer.MethodStart(sender, e);
            try
            {
                var email = string.Format("mailto:{0}?subject={1} v{2}", SupportEmail, ProductName, InstalledVersion);
                // Process.Start hands the URI to the system's default mail handler and may return
                // null when no new process starts; any exception is logged, not rethrown.
                using (var p = Process.Start(email))
                {
                    if (p != null) p.Close();
                }
            }
            catch(Exception ex)
            {
                Tracer.WriteUnhandled(ex);
            }
            finally
            {
                Tracer.MethodEnd();
            }
        }

        //
        // Accept Command
        //

        protected virtual void AcceptCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Accept is always enabled; the key is checked only when it executes.
                e.CanExecute = true;
            }
            catch (Exception ex)
            {
                Tracer.WriteUnhandled(ex);
            }
        }

        protected virtual void AcceptCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Tracer.MethodStart(sender, e);
            try
            {                
                // Ensure any pending input values are pushed back to our view model so we can
                // verify they are correct before proceeding.
                BindingServices.PushCurrentControlValuesToSource();

                if (LicenseKey == null) LicenseKey = string.Empty; // important so that validation will check it.

                // Error holds the message from the most recent indexer call, so this depends on
                // LicenseKey having been validated after the key was pushed or changed; a
                // non-empty key with no error closes the view.
                if (!string.IsNullOrEmpty(LicenseKey) && string.IsNullOrEmpty(Error))
                {
                    OnClosed(EventArgs.Empty);
                }
            }
            catch(Exception ex)
            {
                Tracer.WriteUnhandled(ex);
            }
            finally
            {
                Tracer.MethodEnd();
            }
        }

        protected virtual void OnClosed(EventArgs e)
        {
            // With no subscribers nothing happens.
            if (Closed != null) Closed(this, e);
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Calls to this method are kept only in DEBUG builds.
        /// </summary>
        [Conditional("DEBUG")]
        private void AssertPropertyNameValid(string propertyName)
        {
            if (GetType().GetProperty(propertyName) == null)
            {
                throw new ArgumentException(string.Format("Type {0} does not have a property named '{1}'.", GetType().Name, propertyName));
            }
        }

        #endregion

        #region IDataErrorInfo Members

        /// <summary>
        /// Set as a side effect of the indexer, not computed here.
        /// </summary>
        private string _error;
        public string Error
        {
            get { return _error; }
        }

        /// <summary>
        /// Only LicenseKey has rules; any other property name yields null and also clears Error.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                string message = null;

                switch (propertyName)
                {
                    case "LicenseKey":
                        bool isExpired;
                        // A null or empty key gives the required message; otherwise IsKeyValid
                        // decides, and a rejected key reports expired or invalid according to its
                        // out flag.
                        if (string.IsNullOrEmpty(LicenseKey))
                        {
                            message = Properties.Resources.LicenseKeyRequired;
                        }
                        else if (!LicenseManager.IsKeyValid(LicenseKey, out isExpired))
                        {
                            message = isExpired 
                                ? Properties.Resources.LicenseValidationKeyExpiredText 
                                : Properties.Resources.LicenseValidationInvalidKeyText;
                        }
                        break;
                }

                // Stored so that Error, which Accept reads, reflects this latest result.
                _error = message;

                return message;
            }
        }

        #endregion

    }//end class
}//end namespace
