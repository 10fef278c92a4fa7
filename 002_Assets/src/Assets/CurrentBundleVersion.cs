/// <summary>
/// Static strings for a bundle identifier override, version and build number.
/// </summary>
public class CurrentBundleVersion
{
	public static string bundleIdOverride = "BUNDLE_IDENTIFIER";
	public static string version = "0.1";
	public static string build = "8210";
}
