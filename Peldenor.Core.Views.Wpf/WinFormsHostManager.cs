using System;
using System.Collections.Generic;
using System.Windows;

namespace Peldenor.Core.Views.Wpf
{
    /// <summary>
    /// Keeps WPF views working when a Windows Forms program hosts them, where no WPF
    /// application may exist yet.
    /// </summary>
    public static class WinFormsHostManager
    {
        /// <summary>
        /// Sources of the resource dictionaries merged so far.
        /// </summary>
        private static readonly HashSet<string> _mergedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Makes sure a WPF application exists and merges each named resource dictionary into its
        /// resources once.
        /// </summary>
        /// <param name="resources">Resource dictionary source URIs; may be <c>null</c>.</param>
        public static void EnsureApplicationResources(IEnumerable<string> resources)
        {
            // An application made here must not shut down when its last window closes, since the
            // hosting program owns the lifetime.
            if (Application.Current == null)
                new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

            if (resources == null)
                return;

            foreach (string source in resources)
            {
                if (_mergedSources.Add(source))
                {
                    Application.Current.Resources.MergedDictionaries.Add(
                        new ResourceDictionary { Source = new Uri(source, UriKind.RelativeOrAbsolute) });
                }
            }
        }
    }
}
