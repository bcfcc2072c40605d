// Stand-in for SharpVectors' WpfDrawingSettings (the SVG renderer is not served here): only the
// options MellaRix.Settings.UI sets. The stand-in reader does not render, so they are only kept.
namespace SharpVectors.Renderers.Wpf
{
    public sealed class WpfDrawingSettings
    {
        public bool IncludeRuntime { get; set; }

        public bool TextAsGeometry { get; set; }

        public bool OptimizePath { get; set; }
    }
}
