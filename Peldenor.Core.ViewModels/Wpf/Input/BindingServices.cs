using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Peldenor.Core.ViewModels.Wpf.Input
{
    /// <summary>
    /// Moves values between the focused control and its binding sources, for example to commit
    /// text that is still being typed before a command runs.
    /// </summary>
    public static class BindingServices
    {
        /// <summary>
        /// Writes the focused control's bound values to their sources; false when there is no
        /// focused control or it has no bindings.
        /// </summary>
        public static bool PushCurrentControlValuesToSource()
        {
            return ForEachFocusedBinding(expression => expression.UpdateSource());
        }

        /// <summary>
        /// Reads the sources' values into the focused control's bound properties; false when there
        /// is no focused control or it has no bindings.
        /// </summary>
        public static bool PushSourceValuesToCurrentControl()
        {
            return ForEachFocusedBinding(expression => expression.UpdateTarget());
        }

        /// <summary>
        /// Runs the action on each binding of the focused control; false when there is none.
        /// </summary>
        private static bool ForEachFocusedBinding(Action<BindingExpressionBase> action)
        {
            bool found = false;
            var element = Keyboard.FocusedElement as DependencyObject;
            if (element != null)
            {
                LocalValueEnumerator values = element.GetLocalValueEnumerator();
                while (values.MoveNext())
                {
                    BindingExpressionBase expression = BindingOperations.GetBindingExpressionBase(element, values.Current.Property);
                    if (expression != null)
                    {
                        action(expression);
                        found = true;
                    }
                }
            }
            return found;
        }
    }
}
