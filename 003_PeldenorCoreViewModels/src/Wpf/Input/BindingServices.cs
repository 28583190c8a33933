using System.Collections.Generic;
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
            bool pushed = false;
            foreach (BindingExpressionBase expression in GetFocusedBindingExpressions())
            {
                expression.UpdateSource();
                pushed = true;
            }
            return pushed;
        }

        /// <summary>
        /// Reads the sources' values into the focused control's bound properties; false when there
        /// is no focused control or it has no bindings.
        /// </summary>
        public static bool PushSourceValuesToCurrentControl()
        {
            bool pushed = false;
            foreach (BindingExpressionBase expression in GetFocusedBindingExpressions())
            {
                expression.UpdateTarget();
                pushed = true;
            }
            return pushed;
        }

        private static IEnumerable<BindingExpressionBase> GetFocusedBindingExpressions()
        {
            var expressions = new List<BindingExpressionBase>();
            var element = Keyboard.FocusedElement as DependencyObject;
            if (element != null)
            {
                LocalValueEnumerator values = element.GetLocalValueEnumerator();
                while (values.MoveNext())
                {
                    BindingExpressionBase expression = BindingOperations.GetBindingExpressionBase(element, values.Current.Property);
                    if (expression != null)
                        expressions.Add(expression);
                }
            }
            return expressions;
        }
    }
}
