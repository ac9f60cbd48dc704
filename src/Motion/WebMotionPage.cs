using UnityEngine;

namespace Skate.Motion
{
/// <summary>
/// The controller page, kept out of the script as a TextAsset in Resources, so the HTML
/// lives in a file you can open.
/// </summary>
public static class WebMotionPage
{
static string _html;
/// <summary>
/// Loads on first use if OnEnable hasn't done so yet; after Load the page is never null.
/// </summary>
public static string Html { get { if (_html == null) Load(); return _html ?? ""; } }

public static void Load()
{
var asset = Resources.Load<TextAsset>("PadPage");
_html = asset != null ? asset.text
: "<!doctype html><title>wellerio SKATE</title><p>Controller page missing.</p>";
}
}
}
