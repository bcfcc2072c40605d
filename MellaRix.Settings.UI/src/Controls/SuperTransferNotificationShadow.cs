using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace MellaRix.Settings.UI.Controls;

/// <summary>
/// Soft shadow under a super transfer surface: a rounded card of the surface's size and colour,
/// 16 units inside its host by default, that casts a drop shadow. It sits behind the surface in
/// the same grid cell and takes no input.
/// </summary>
public sealed class SuperTransferNotificationShadow : Border
{
    public SuperTransferNotificationShadow()
    {
        Margin = new Thickness(16);
        CornerRadius = new CornerRadius(12);
        IsHitTestVisible = false;
    }

    /// <summary>
    /// Called again on every theme or DPI change. The effect is drawn by WPF at the device scale,
    /// so the scale needs no handling here; the dark theme gets a denser shadow.
    /// </summary>
    public Task PrepareAsync(double scale, bool dark)
    {
        Background = new SolidColorBrush(dark ? Color.FromRgb(0x26, 0x26, 0x26) : Colors.White);
        Effect = new DropShadowEffect
        {
            BlurRadius = 16,
            ShadowDepth = 4,
            Direction = 270,
            Color = Colors.Black,
            Opacity = dark ? 0.4 : 0.12,
            RenderingBias = RenderingBias.Quality
        };
        return Task.CompletedTask;
    }
}
