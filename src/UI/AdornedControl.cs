using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Telterex.ModBuddy.SteamWorkshop.UI
{
    /// <summary>
    /// Wraps one element; while IsAdornerVisible is true, a LoadingWait spinner is shown over it
    /// in the adorner layer.
    /// </summary>
    public class AdornedControl : ContentControl
    {
        public static readonly DependencyProperty IsAdornerVisibleProperty =
            DependencyProperty.Register("IsAdornerVisible", typeof(bool), typeof(AdornedControl),
                new FrameworkPropertyMetadata(false, IsAdornerVisible_PropertyChanged));

        private AdornerLayer adornerLayer;
        private ElementAdorner adorner;

        public AdornedControl()
        {
            // The pages set IsAdornerVisible in their constructors, before there is an adorner
            // layer to add to, so the value is applied again once the control is loaded.
            this.Loaded += (sender, e) => UpdateAdorner();
            this.Unloaded += (sender, e) => HideAdorner();
        }

        public bool IsAdornerVisible
        {
            get { return (bool)GetValue(IsAdornerVisibleProperty); }
            set { SetValue(IsAdornerVisibleProperty, value); }
        }

        private static void IsAdornerVisible_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((AdornedControl)o).UpdateAdorner();
        }

        private void UpdateAdorner()
        {
            if (this.IsAdornerVisible && this.IsLoaded)
            {
                ShowAdorner();
            }
            else
            {
                HideAdorner();
            }
        }

        private void ShowAdorner()
        {
            if (this.adorner != null)
            {
                return;
            }

            this.adornerLayer = AdornerLayer.GetAdornerLayer(this);
            if (this.adornerLayer != null)
            {
                this.adorner = new ElementAdorner(this, new LoadingWait(), AdornerPlacement.Inside);
                this.adornerLayer.Add(this.adorner);
            }
        }

        private void HideAdorner()
        {
            if (this.adorner == null)
            {
                return;
            }

            // The layer is kept from ShowAdorner, since an unloaded control can no longer find
            // it.
            this.adornerLayer.Remove(this.adorner);
            this.adorner = null;
            this.adornerLayer = null;
        }

        /// <summary>
        /// Shows one element over, or beside, the element it adorns.
        /// </summary>
        private class ElementAdorner : Adorner
        {
            private readonly FrameworkElement child;
            private readonly AdornerPlacement placement;

            public ElementAdorner(UIElement adornedElement, FrameworkElement child, AdornerPlacement placement)
                : base(adornedElement)
            {
                this.child = child;
                this.placement = placement;
                AddLogicalChild(child);
                AddVisualChild(child);
            }

            protected override int VisualChildrenCount
            {
                get { return 1; }
            }

            protected override Visual GetVisualChild(int index)
            {
                return this.child;
            }

            protected override Size MeasureOverride(Size constraint)
            {
                this.child.Measure(constraint);
                return this.AdornedElement.RenderSize;
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                // Inside covers the adorned element; Outside sets the child past its right edge.
                Size adornedSize = this.AdornedElement.RenderSize;
                Rect childRect = this.placement == AdornerPlacement.Inside
                    ? new Rect(adornedSize)
                    : new Rect(new Point(adornedSize.Width, 0), this.child.DesiredSize);
                this.child.Arrange(childRect);
                return finalSize;
            }
        }
    }
}
