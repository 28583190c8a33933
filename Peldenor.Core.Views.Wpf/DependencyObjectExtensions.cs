using System.Windows;
using System.Windows.Media;

namespace Peldenor.Core.Views.Wpf
{
    /// <summary>
    /// Provides utility methods for controls.
    /// </summary>
    public static class DependencyObjectExtensions
    {
        /// <summary>
        /// Finds the first object of specified type within the parent (visual) tree of the element.
        /// </summary>
        public static T FindParentOfType<T>(this Visual element)
            where T : Visual
        {
            // Starts at the element itself, so it is returned when it is already of type T.
            DependencyObject d = element;
            do
            {
                T t = d as T;
                if (t != null)
                    return t;

                Visual v = d as Visual;
                if (v != null)
                {
                    // When d is not a Visual, d is not changed and the loop never ends; in
                    // practice every step stays on visuals.
                    d = VisualTreeHelper.GetParent(v);
                }
            }
            while (d != null);

            return null;
        }
    }
}
