/*
 * Tells whether the code is running inside a visual designer. The WinForms check compares the
 * current process name, ignoring case, against a list. The WPF check first asks WPF's design-mode
 * property on the application's main window, and tests a second list of process names only if that
 * answer is false. Each answer is worked out on the first read and cached in a nullable static
 * field, so later reads return the same value without checking again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace Peldenor.Core.ViewModels
{
    public static class Designer
    {
        private static readonly IEnumerable<string> WINFORMS_DESIGNER_PROCESS_NAMES = new[] { "devenv" };
        private static readonly IEnumerable<string> WPF_DESIGNER_PROCESS_NAMES = new[] { "blend", "xdesproc" };
        private static readonly IEnumerable<string> ALL_DESIGNER_PROCESS_NAMES = WINFORMS_DESIGNER_PROCESS_NAMES.Concat(WPF_DESIGNER_PROCESS_NAMES);

        /// <summary>
        /// Null means this has not been worked out yet; the first read of IsInWinFormsDesigner
        /// fills it.
        /// </summary>
        private static bool? _isInWinFormsDesigner;

        public static bool IsInWinFormsDesigner
        {
            get
            {
                if (!_isInWinFormsDesigner.HasValue)
                    _isInWinFormsDesigner = IsProcessNameIn(WINFORMS_DESIGNER_PROCESS_NAMES);

                return _isInWinFormsDesigner.Value;
            }
        }

        private static bool? _isInWpfDesigner;

        public static bool IsInWpfDesigner
        {
            get
            {
                if (!_isInWpfDesigner.HasValue)
                {
                    // False here is a possible result when no application or main window exists
                    // yet; the process-name test below still covers that case.
                    _isInWpfDesigner = GetIsInDesignMode(null);
                    if (_isInWpfDesigner != true)
                        _isInWpfDesigner = IsProcessNameIn(WPF_DESIGNER_PROCESS_NAMES);
                }

                return _isInWpfDesigner.Value;
            }
        }
        
        public static bool IsInDesigner
        {
            get { return IsInWpfDesigner || IsInWinFormsDesigner; }
        }

        /// <summary>
        /// With a null argument it uses the current application's main window instead. If that is
        /// also missing it returns false and does not throw.
        /// </summary>
        public static bool GetIsInDesignMode(DependencyObject obj)
        {
            if (obj == null && Application.Current != null)
                obj = Application.Current.MainWindow;
            if (obj == null)
                return false;

            return DesignerProperties.GetIsInDesignMode(obj);
        }

        /// <summary>
        /// Any failure while reading the current process name counts as not being in a designer.
        /// </summary>
        private static bool IsProcessNameIn(IEnumerable<string> processNames)
        {
            try
            {
                return processNames.Contains(Process.GetCurrentProcess().ProcessName, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
