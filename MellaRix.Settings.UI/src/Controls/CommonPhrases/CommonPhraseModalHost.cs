/*
 * An attached property that, on a CommonPhrasesSettingsPage, lifts four named overlay elements out
 * of the page and into an adorner over the window's root content, so they are laid out over that
 * whole content. HostState owns the mount and restore cycle and reacts to the page's load, unload,
 * visibility, modal and toast events. ModalAdorner hosts a Grid that shares the page's resources,
 * name scope, DataContext and text settings. Restore puts the overlays back into their original
 * panel at their recorded positions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using MellaRix.Settings.UI.Views.Pages;
using MellaRix.Settings.ViewModels.CommonPhrases;

namespace MellaRix.Settings.UI.Controls.CommonPhrases
{
    public static class CommonPhraseModalHost
    {
        /// <summary>
        /// Every change disposes any existing state, and a true value then creates a fresh
        /// HostState.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(CommonPhraseModalHost),
                new PropertyMetadata(false, OnIsEnabledChanged));

        /// <summary>
        /// Holds the page's HostState; it is private so only OnIsEnabledChanged creates or disposes
        /// it.
        /// </summary>
        private static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached("State", typeof(HostState), typeof(CommonPhraseModalHost));

        public static bool GetIsEnabled(DependencyObject element)
        {
            return (bool)element.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(DependencyObject element, bool value)
        {
            element.SetValue(IsEnabledProperty, value);
        }

        private static void OnIsEnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            CommonPhrasesSettingsPage page = element as CommonPhrasesSettingsPage;
            if (page == null)
            {
                // This is thrown for any other element, even when the value being set is false.
                throw new ArgumentException("Common phrase modal hosting requires a common phrases page.");
            }

            // Disposing first means a repeated true restores the overlays and then mounts them
            // again.
            HostState existing = (HostState)page.GetValue(StateProperty);
            if (existing != null)
            {
                existing.Dispose();
                page.ClearValue(StateProperty);
            }

            if ((bool)e.NewValue)
            {
                page.SetValue(StateProperty, new HostState(page));
            }
        }

        private sealed class HostState : IDisposable
        {
            /// <summary>
            /// The first name's parent becomes the panel that every overlay must share and to which
            /// all return on Restore.
            /// </summary>
            private static readonly string[] OverlayNames =
            {
                "EditorOverlay",
                "BatchOverlay",
                "ClipboardOverlay",
                "CommonPhrasesToast"
            };

            private readonly CommonPhrasesSettingsPage page;
            /// <summary>
            /// The adorner is null whenever the overlays are in their original panel. The layer,
            /// parent and the two arrays are set only while mounted; the arrays are parallel by
            /// position.
            /// </summary>
            private AdornerLayer layer;
            private ModalAdorner adorner;
            private Panel originalParent;
            private FrameworkElement[] overlays;
            private int[] overlayIndices;
            /// <summary>
            /// Reentrancy guard: closing transient state, mounting or restoring can raise the page
            /// events that call back into Refresh.
            /// </summary>
            private bool refreshing;

            internal HostState(CommonPhrasesSettingsPage page)
            {
                this.page = page;
                page.Loaded += OnLoaded;
                page.Unloaded += OnUnloaded;
                page.IsVisibleChanged += OnIsVisibleChanged;
                page.ModalStateChanged += OnModalStateChanged;
                page.ToastStateChanged += OnToastStateChanged;
                // Refreshing at once mounts straight away when the page is already loaded and
                // visible.
                Refresh();
            }

            private void OnLoaded(object sender, RoutedEventArgs e)
            {
                Refresh();
            }

            /// <summary>
            /// On unload the view model's transient state is closed whether or not a modal is open,
            /// and then the overlays are put back.
            /// </summary>
            private void OnUnloaded(object sender, RoutedEventArgs e)
            {
                if (refreshing)
                {
                    return;
                }

                refreshing = true;
                try
                {
                    (page.DataContext as CommonPhrasesViewModel)?.CloseTransientState();
                    Restore();
                }
                finally
                {
                    refreshing = false;
                }
            }

            private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
            {
                Refresh();
            }

            private void OnModalStateChanged(object sender, EventArgs e)
            {
                Refresh();
            }

            private void OnToastStateChanged(object sender, EventArgs e)
            {
                Refresh();
            }

            /// <summary>
            /// When the page is unloaded or hidden, an open modal is closed and the overlays are
            /// restored. Otherwise the overlays are mounted if needed; Mount can leave the adorner
            /// null, and a later event retries. The adorner is shown only while a modal is open or
            /// a toast is visible.
            /// </summary>
            private void Refresh()
            {
                if (refreshing)
                {
                    return;
                }

                refreshing = true;
                try
                {
                    if (!page.IsLoaded || !page.IsVisible)
                    {
                        if (page.IsModalOpen)
                        {
                            (page.DataContext as CommonPhrasesViewModel)?.CloseTransientState();
                        }
                        Restore();
                        return;
                    }

                    if (adorner == null)
                    {
                        Mount();
                    }

                    if (adorner != null)
                    {
                        adorner.Visibility = page.IsModalOpen || page.IsToastVisible
                            ? Visibility.Visible
                            : Visibility.Collapsed;
                    }
                }
                finally
                {
                    refreshing = false;
                }
            }

            /// <summary>
            /// Mounting needs all of the following: a window whose Content is a FrameworkElement
            /// that contains the page but is not the page; an adorner layer on that content; and
            /// all four overlays found, sharing the first one's Panel parent and inside the page.
            /// Any failed check returns before state changes.
            /// </summary>
            private void Mount()
            {
                Window window = Window.GetWindow(page);
                FrameworkElement content = window == null
                    ? null
                    : window.Content as FrameworkElement;
                if (content == null || ReferenceEquals(content, page) ||
                    !content.IsAncestorOf(page))
                {
                    return;
                }
                AdornerLayer foundLayer = AdornerLayer.GetAdornerLayer(content);
                if (foundLayer == null)
                {
                    return;
                }

                FrameworkElement[] foundOverlays = new FrameworkElement[OverlayNames.Length];
                for (int index = 0; index < OverlayNames.Length; index++)
                {
                    foundOverlays[index] = page.FindName(OverlayNames[index]) as FrameworkElement;
                }
                Panel foundParent = foundOverlays[0]?.Parent as Panel;
                if (foundParent == null)
                {
                    return;
                }
                foreach (FrameworkElement overlay in foundOverlays)
                {
                    if (overlay == null || !ReferenceEquals(overlay.Parent, foundParent) ||
                        !page.IsAncestorOf(overlay))
                    {
                        return;
                    }
                }

                originalParent = foundParent;
                overlays = foundOverlays;
                // The indices are recorded before removal. For example, for children [Grid,
                // EditorOverlay, BatchOverlay, ClipboardOverlay, CommonPhrasesToast], they are 1,
                // 2, 3 and 4.
                overlayIndices = new int[foundOverlays.Length];
                for (int index = 0; index < foundOverlays.Length; index++)
                {
                    overlayIndices[index] = foundParent.Children.IndexOf(foundOverlays[index]);
                }
                layer = foundLayer;
                adorner = new ModalAdorner(content, page) { Visibility = Visibility.Collapsed };
                try
                {
                    // All overlays leave the panel before any joins the surface, since an element
                    // can have only one parent.
                    foreach (FrameworkElement overlay in foundOverlays)
                    {
                        foundParent.Children.Remove(overlay);
                    }
                    foreach (FrameworkElement overlay in foundOverlays)
                    {
                        adorner.Surface.Children.Add(overlay);
                    }
                    foundLayer.Add(adorner);
                }
                catch
                {
                    // The adorner field is already set, so Restore returns every overlay that
                    // moved before the exception is rethrown.
                    Restore();
                    throw;
                }
            }

            private void Restore()
            {
                if (adorner == null)
                {
                    return;
                }

                // Clearing the field first makes reentrant Refresh or Restore calls treat the host
                // as unmounted.
                ModalAdorner mounted = adorner;
                adorner = null;
                mounted.Visibility = Visibility.Collapsed;
                layer.Remove(mounted);
                foreach (FrameworkElement overlay in overlays)
                {
                    mounted.Surface.Children.Remove(overlay);
                }
                // Reinserting in ascending original index keeps earlier inserts from shifting
                // later ones. With [Grid] left and indices 1 to 4, the overlays land at 1, 2, 3
                // and 4 in their old order. Math.Min clamps when the panel now has fewer children.
                foreach (int index in Enumerable.Range(0, overlays.Length).OrderBy(
                    index => overlayIndices[index]).ToArray())
                {
                    FrameworkElement overlay = overlays[index];
                    if (overlay.Parent == null)
                    {
                        originalParent.Children.Insert(
                            Math.Min(overlayIndices[index], originalParent.Children.Count),
                            overlay);
                    }
                }
                // Release drops the surface's bindings, name scope and resource link to the page
                // once the overlays have left it.
                mounted.Release();
                layer = null;
                originalParent = null;
                overlays = null;
                overlayIndices = null;
            }

            /// <summary>
            /// All five handlers are detached before restoring, so no later page event can mount
            /// again.
            /// </summary>
            public void Dispose()
            {
                page.Loaded -= OnLoaded;
                page.Unloaded -= OnUnloaded;
                page.IsVisibleChanged -= OnIsVisibleChanged;
                page.ModalStateChanged -= OnModalStateChanged;
                page.ToastStateChanged -= OnToastStateChanged;
                Restore();
            }
        }

        /// <summary>
        /// An adorner whose only visual and logical child is the Surface grid that holds the moved
        /// overlays.
        /// </summary>
        private sealed class ModalAdorner : Adorner
        {
            internal Grid Surface { get; } = new Grid();

            internal ModalAdorner(UIElement content, CommonPhrasesSettingsPage page)
                : base(content)
            {
                Focusable = false;
                // Sharing the page's resources and name scope lets resource lookups and names in
                // the moved overlays resolve as they did inside the page.
                Surface.Resources = page.Resources;
                NameScope.SetNameScope(Surface, NameScope.GetNameScope(page));
                // These bindings follow the page. The TextElement values inherit down to the
                // overlays, keeping fonts and foreground as they were inside the page.
                Bind(FrameworkElement.DataContextProperty, "DataContext", page);
                Bind(TextElement.FontFamilyProperty, "FontFamily", page);
                Bind(TextElement.FontSizeProperty, "FontSize", page);
                Bind(TextElement.FontWeightProperty, "FontWeight", page);
                Bind(TextElement.FontStyleProperty, "FontStyle", page);
                Bind(TextElement.ForegroundProperty, "Foreground", page);
                Bind(FrameworkElement.FlowDirectionProperty, "FlowDirection", page);
                Bind(FrameworkElement.UseLayoutRoundingProperty, "UseLayoutRounding", page);
                AddVisualChild(Surface);
                AddLogicalChild(Surface);
            }

            private void Bind(DependencyProperty property, string path, CommonPhrasesSettingsPage page)
            {
                BindingOperations.SetBinding(
                    Surface,
                    property,
                    new Binding(path) { Source = page });
            }

            internal void Release()
            {
                BindingOperations.ClearAllBindings(Surface);
                NameScope.SetNameScope(Surface, null);
                // An empty dictionary replaces the page's, so the surface no longer references it.
                Surface.Resources = new ResourceDictionary();
            }

            protected override int VisualChildrenCount
            {
                get { return 1; }
            }

            protected override Visual GetVisualChild(int index)
            {
                if (index != 0)
                {
                    throw new ArgumentOutOfRangeException("index");
                }
                return Surface;
            }

            protected override IEnumerator LogicalChildren
            {
                get { return new[] { Surface }.GetEnumerator(); }
            }

            protected override Size MeasureOverride(Size constraint)
            {
                // The constraint is ignored; the surface always takes the adorned content's
                // rendered size, so it covers all of that content.
                Surface.Measure(AdornedElement.RenderSize);
                return AdornedElement.RenderSize;
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                Surface.Arrange(new Rect(finalSize));
                return finalSize;
            }
        }
    }
}
