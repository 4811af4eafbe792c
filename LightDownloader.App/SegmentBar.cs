using System.Windows;
using System.Windows.Media;
using LightDownloader.Core.Models;

namespace LightDownloader.App;

/// <summary>
/// Draws a segmented download's segments side by side — a light track and, within
/// it, a bar for each one filled to its own progress. Thin dividers mark
/// the boundaries, so a single download visibly has several segments working in
/// parallel, each filling in from its own start point.
///
/// WPF has no native segmented progress bar, hence the custom drawing.
/// </summary>
public sealed class SegmentBar : FrameworkElement
{
	// [start as a fraction of the file, share of the file, fill between 0 and 1]
	private (double Start, double Share, double Fill)[] _parts = Array.Empty<(double, double, double)>();

	public void Update(IReadOnlyList<SegmentState> segments, long total)
	{
		if (total <= 0 || segments.Count == 0)
			_parts = Array.Empty<(double, double, double)>();
		else
		{
			var parts = new (double, double, double)[segments.Count];
			for (int i = 0; i < segments.Count; i++)
			{
				var s = segments[i];
				double length = Math.Max(0, s.Length);
				parts[i] = ((double)s.Start / total,
							length / total,
							length > 0 ? Math.Clamp(s.Downloaded / length, 0, 1) : 0);
			}
			_parts = parts;
		}
		InvalidateVisual();
	}

	protected override void OnRender(DrawingContext dc)
	{
		var width = ActualWidth;
		var height = ActualHeight;
		if (width <= 0 || height <= 0)
			return;

		dc.DrawRectangle(Track, null, new Rect(0, 0, width, height));

		for (int i = 0; i < _parts.Length; i++)
		{
			var (start, share, fill) = _parts[i];
			var left = start * width;

			// fill from the segment's start, never past its share
			if (fill > 0)
				dc.DrawRectangle(Fill, null, new Rect(left, 0, share * width * fill, height));

			// a thin divider between segments
			if (i > 0)
				dc.DrawRectangle(Divider, null, new Rect(Math.Round(left), 0, 1, height));
		}
	}

	// Brushes are frozen so they're created once and shared.
	private static Brush Frozen(Color c)
	{
		var b = new SolidColorBrush(c);
		b.Freeze();
		return b;
	}

	private static readonly Brush Track = Frozen(Color.FromRgb(255, 255, 255));
	private static readonly Brush Fill = Frozen(Color.FromRgb(46, 123, 214));
	private static readonly Brush Divider = Frozen(Color.FromRgb(160, 160, 160));
}
