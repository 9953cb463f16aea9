namespace NorvaVel.Reports.Extensibility;

/// <summary>
/// What the host passes to an extension at startup: its validated manifest and the folder the
/// package was loaded from.
/// </summary>
public sealed class WebReportsExtensionContext
{
    public WebReportsExtensionContext(WebReportsExtensionManifest manifest, string packageRoot)
    {
        Manifest = manifest;
        PackageRoot = packageRoot;
    }

    public WebReportsExtensionManifest Manifest { get; }
    public string PackageRoot { get; }
}
