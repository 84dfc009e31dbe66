/// <summary>
/// Version and branding values.
/// </summary>
internal static class BuildInfo
{
    /// <summary>
    /// Name is the data folder name under local application data and, with ".exe" added, the
    /// executable that ApplyUpdate restarts.
    /// </summary>
    public const string Name = "Jaldalin";
    public const string Product = "Jaldalin IPTV Player";
    public const string Company = "Example Developer";
    public const string Copyright = "(c) Example Developer";
    /// <summary>
    /// AppId forms the per-session mutex name that Start holds and ApplyUpdate waits on.
    /// </summary>
    public const string AppId = "com.jaldalin.player";
    public const string Version4 = "1.0.5.0";
    public const string Informational = "1.0.5 build 88576fc";
    /// <summary>
    /// Appended after --app and --user-data-dir when ShowRunning opens the app window.
    /// </summary>
    public const string WindowFlags = "--no-first-run --no-default-browser-check --autoplay-policy=no-user-gesture-required --start-maximized --disable-features=Translate --disable-session-crashed-bubble";
}
