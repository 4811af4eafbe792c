using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace LightDownloader.App;

/// <summary>
/// The real Windows file-type icons — the same art Explorer draws for each file,
/// via SHGetFileInfo with SHGFI_USEFILEATTRIBUTES (so the file doesn't need to
/// exist).
/// </summary>
internal static class ShellIcons
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct ShFileInfo
	{
		public nint hIcon;
		public int iIcon;
		public uint dwAttributes;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
	}

	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	private static extern nint SHGetFileInfo(string path, uint attributes, ref ShFileInfo info, uint size, uint flags);

	[DllImport("user32.dll")]
	private static extern bool DestroyIcon(nint icon);

	private const uint Icon = 0x000000100;            // SHGFI_ICON
	private const uint SmallIcon = 0x000000001;       // SHGFI_SMALLICON
	private const uint UseFileAttributes = 0x000000010; // SHGFI_USEFILEATTRIBUTES
	private const uint TypeNameFlag = 0x000000400;    // SHGFI_TYPENAME
	private const uint NormalFile = 0x000000080;
	private const uint Directory = 0x000000010;
	private static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>The icon for a file by its extension; large is 32×32, else 16×16.</summary>
	public static ImageSource? ForFile(string fileName, bool large = false)
	{
		var ext = Path.GetExtension(fileName ?? "");
		if (ext.Length < 2)
			ext = ".file";
		return Get("x" + ext, NormalFile, large);
	}

	public static ImageSource? Folder(bool large = false) => Get("folder", Directory, large);

	/// <summary>Windows' type name for a file ("Archive", "BIN File", "GZ File"…).</summary>
	public static string TypeName(string fileName)
	{
		var ext = Path.GetExtension(fileName ?? "");
		if (ext.Length < 2)
			return "File";
		var info = new ShFileInfo();
		SHGetFileInfo("x" + ext, NormalFile, ref info,
			(uint)Marshal.SizeOf<ShFileInfo>(), UseFileAttributes | TypeNameFlag);
		return string.IsNullOrWhiteSpace(info.szTypeName)
			? ext.TrimStart('.').ToUpperInvariant() + " File"
			: info.szTypeName;
	}

	private static ImageSource? Get(string path, uint attributes, bool large)
	{
		var key = (attributes == Directory ? "<dir>" : path) + (large ? "|L" : "|S");
		if (Cache.TryGetValue(key, out var hit))
			return hit;

		ImageSource? src = null;
		var info = new ShFileInfo();
		var flags = Icon | UseFileAttributes | (large ? 0u : SmallIcon);
		if (SHGetFileInfo(path, attributes, ref info,
			(uint)Marshal.SizeOf<ShFileInfo>(), flags) != nint.Zero && info.hIcon != nint.Zero)
		{
			try
			{
				var bmp = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
				bmp.Freeze();
				src = bmp;
			}
			catch { }
			finally { DestroyIcon(info.hIcon); }
		}
		Cache[key] = src;
		return src;
	}
}

/// <summary>
/// Icon for a row in the file list. Takes the file name AND the kind, so a
/// video whose name has no extension yet shows a video file's icon rather than
/// the unknown-file one.
/// </summary>
public sealed class FileIconConverter : System.Windows.Data.IMultiValueConverter
{
	public object? Convert(object?[] values, Type targetType, object? parameter,
		System.Globalization.CultureInfo culture)
	{
		var name = values.Length > 0 ? values[0] as string : null;
		if (values.Length > 1 && values[1] is LightDownloader.Core.Models.DownloadKind k
			&& k == LightDownloader.Core.Models.DownloadKind.Video && !Path.HasExtension(name))
			name = "video.mp4";
		return ShellIcons.ForFile(name!, parameter as string == "large");
	}

	public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter,
		System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
