using System;
using System.ComponentModel;

namespace Peldenor.Core.Security
{
    /// <summary>
    /// Licence facts and key check of one product. The program that shows the licence dialog
    /// hands in its own subclass.
    /// </summary>
    public abstract class ProductLicenseManagerBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public abstract string ProductName { get; }
        public abstract Version InstalledVersion { get; }
        public abstract string SupportEmail { get; }
        public abstract string SupportPhone { get; }
        public abstract string UserName { get; }

        /// <summary>
        /// DateTime.MaxValue when the licence never expires.
        /// </summary>
        public abstract DateTime ExpireDate { get; }

        public abstract bool IsKeyValid(string key, out bool isExpired);

        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
