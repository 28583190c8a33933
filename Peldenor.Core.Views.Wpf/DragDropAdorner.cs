using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Peldenor.Core.Views.Wpf
{
    /// <summary>
    /// Shows a faded copy of the element being dragged, which follows the mouse.
    /// </summary>
    public class DragDropAdorner : Adorner
    {
        /// <summary>
        /// Rectangle painted with the look of the dragged element.
        /// </summary>
        private readonly Rectangle _child;

        /// <summary>
        /// Offset from the dragged element's own position.
        /// </summary>
        private Vector _offset;

        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        /// <param name="adornedElement">Element being dragged.</param>
        public DragDropAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            _child = new Rectangle
            {
                Width = adornedElement.RenderSize.Width,
                Height = adornedElement.RenderSize.Height,
                Fill = new VisualBrush(adornedElement) { Opacity = 0.6 }
            };
            // The copy must not hide the drop targets under the mouse from hit testing.
            IsHitTestVisible = false;
            AddVisualChild(_child);
        }

        /// <summary>
        /// Moves the copy to the given offset from the dragged element.
        /// </summary>
        public void MoveTo(double x, double y)
        {
            _offset = new Vector(x, y);
            var layer = Parent as AdornerLayer;
            if (layer != null)
                layer.Update(AdornedElement);
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return _child;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            _child.Measure(constraint);
            return _child.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _child.Arrange(new Rect(finalSize));
            return finalSize;
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            var result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            result.Children.Add(new TranslateTransform(_offset.X, _offset.Y));
            return result;
        }
    }
}
