/*
 * Dims the owner window's content while a dialog is shown, by placing a rounded overlay that
 * ignores hit tests in the owner content's adorner layer. Update adds the overlay when the dialog
 * and its owner are both visible and the predicate returns true, and removes it in any other case.
 * Visibility changes call Update, and closing the dialog removes the overlay and unhooks both
 * handlers. At most one overlay exists at a time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MellaRix.Settings.App.Account
{
    internal sealed class AccountDialogMask
    {
        private readonly Window dialog;
        private readonly Func<bool> shouldShow;
        private AdornerLayer layer;
        private MaskAdorner mask;

        internal AccountDialogMask(Window dialog, Func<bool> shouldShow = null)
        {
            this.dialog = dialog;
            // With no predicate, only visibility decides whether the mask is shown.
            this.shouldShow = shouldShow ?? (() => true);
            dialog.IsVisibleChanged += this.OnVisibilityChanged;
            dialog.Closed += this.OnClosed;
        }

        internal void Update()
        {
            if (!dialog.IsVisible || !shouldShow() || dialog.Owner?.IsVisible != true)
            {
                Remove();
                return;
            }
            if (mask != null) return;
            // If the owner content is not a UIElement or has no adorner layer, nothing is added,
            // and a later Update can try again.
            if (!(dialog.Owner.Content is UIElement ownerContent)) return;
            var nextLayer = AdornerLayer.GetAdornerLayer(ownerContent);
            if (nextLayer == null) return;
            mask = new MaskAdorner(ownerContent);
            (layer = nextLayer).Add(mask);
        }

        private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) { Update(); }
        private void OnClosed(object sender, EventArgs e) { Remove(); dialog.IsVisibleChanged -= this.OnVisibilityChanged; dialog.Closed -= this.OnClosed; }
        private void Remove() { if (mask == null) return; layer.Remove(mask); mask = null; layer = null; }

        private sealed class MaskAdorner : Adorner
        {
            private readonly Border surface;
            internal MaskAdorner(UIElement ownerContent) : base(ownerContent)
            {
                this.IsHitTestVisible = false;
                // Copies the owner's corner radius when its content is a Border, and uses 8
                // otherwise.
                surface = new Border { CornerRadius = (ownerContent as Border)?.CornerRadius ?? new CornerRadius(8) };
                // A resource reference, so the brush follows changes to the "bg-mask-brush"
                // resource.
                surface.SetResourceReference(Border.BackgroundProperty, "bg-mask-brush");
                this.AddVisualChild(surface);
                this.AddLogicalChild(surface);
            }
            protected override int VisualChildrenCount => 1;
            protected override Visual GetVisualChild(int index) { return surface; }
            /// <summary>
            /// Always takes the adorned element's rendered size, whatever constraint is passed in.
            /// </summary>
            protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint) { surface.Measure(AdornedElement.RenderSize); return AdornedElement.RenderSize; }
            protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize) { surface.Arrange(new Rect(finalSize)); return finalSize; }
        }
    }
}
