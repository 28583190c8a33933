using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Peldenor.Core.Views.Wpf
{
    /// <summary>
    /// Defines VisualTreeHelper extension methods.
    /// </summary>
    public static class VisualExtensions
    {
        /// <summary>
        /// Returns the first child visual of type T of a parent.
        /// </summary>
        /// <returns>
        /// First child visual of the parent that is of type T; otherwise,
        /// <c>null</c>.
        /// </returns>
        public static T FindFirstChildVisualOfType<T>(this Visual parent)
            where T : Visual
        {
            // Depth-first search: each child's whole subtree is searched before the next sibling,
            // so the result is the first match in depth-first order, not the shallowest match.
            T child = null;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int idx = 0; idx < count && child == null; ++idx)
            {
                Visual obj = (Visual) VisualTreeHelper.GetChild(parent, idx);
                child = obj as T;
                if (child == null)
                {
                    child = obj.FindFirstChildVisualOfType<T>();
                }
            }
            return child;
        }

        /// <summary>
        /// Returns a set of child visuals for a specified parent.
        /// </summary>
        /// <param name="parent">Parent visual element.</param>
        /// <param name="recurse">
        /// <c>true</c> to search recursively through all child elements; otherwise, <c>false</c>.
        /// </param>
        /// <param name="condition">Optional condition that must be met to include a visual in the set.</param>
        /// <returns>Collection of child visuals for the specified parent.</returns>
        public static IEnumerable<Visual> GetChildVisuals(this Visual parent, bool recurse = true, Func<Visual, int, bool> condition = null)
        {
            var results = new List<Visual>();
            AddChildVisuals(parent, recurse, condition, results);
            return results;
        }

        /// <summary>
        /// Adds child visuals for a specified parent to the specified list.
        /// </summary>
        /// <param name="parent">Parent visual element.</param>
        /// <param name="recurse">
        /// <c>true</c> to search recursively through all child elements; otherwise, <c>false</c>.
        /// </param>
        /// <param name="condition">Optional condition that must be met to include a visual in the set.</param>
        /// <param name="items">List to add the child visuals to.</param>
        private static void AddChildVisuals(Visual parent, bool recurse, Func<Visual, int, bool> condition, List<Visual> items)
        {
            // Results are added parent before children, in depth-first order. The index passed to
            // the condition is the child's position under its own parent, not under the root.
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int idx = 0; idx < count; ++idx)
            {
                Visual obj = (Visual)VisualTreeHelper.GetChild(parent, idx);
                // A child that fails the condition is still searched when recursion is on, so its
                // descendants can still match.
                if (condition == null || condition(obj, idx))
                    items.Add(obj);

                if (recurse)
                    AddChildVisuals(obj, recurse, condition, items);
            }
        }
    }
}
