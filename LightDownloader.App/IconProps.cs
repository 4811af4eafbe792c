/*
 * Registers two attached properties for toolbar icons: a glyph string that defaults to empty, and
 * a brush that defaults to one shared grey brush. Each property is read and written through a
 * matching static Get/Set pair.
 */
using System.Windows;
using System.Windows.Media;

namespace LightDownloader.App;

/// <summary>
/// Attached properties for the toolbar's icons: a glyph to draw and its brush.
/// </summary>
public static class IconProps
{
	private static Brush DefaultBrush()
	{
		var b = new SolidColorBrush(Color.FromRgb(160, 168, 182));
		// Freezing lets every element that doesn't set its own brush share this single default
		// instance safely.
		b.Freeze();
		return b;
	}

	public static readonly DependencyProperty GlyphProperty =
		DependencyProperty.RegisterAttached("Glyph", typeof(string), typeof(IconProps),
			new FrameworkPropertyMetadata(string.Empty));

	public static string GetGlyph(DependencyObject o) => (string)o.GetValue(GlyphProperty);
	public static void SetGlyph(DependencyObject o, string value) => o.SetValue(GlyphProperty, value);

	public static readonly DependencyProperty GlyphBrushProperty =
		DependencyProperty.RegisterAttached("GlyphBrush", typeof(Brush), typeof(IconProps),
			new FrameworkPropertyMetadata(DefaultBrush()));

	public static Brush GetGlyphBrush(DependencyObject o) => (Brush)o.GetValue(GlyphBrushProperty);
	public static void SetGlyphBrush(DependencyObject o, Brush value) => o.SetValue(GlyphBrushProperty, value);
}
