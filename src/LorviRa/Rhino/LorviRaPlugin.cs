using Rhino.PlugIns;

namespace LorviRa.Rhino
{
  /// <summary>The plug-in Rhino loads: registers the panel and resumes the saved running jobs.</summary>
  public class LorviRaPlugin : PlugIn
  {
    public static LorviRaPlugin Instance { get; private set; }

    public LorviRaPlugin() { Instance = this; }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
      // A blank placeholder icon for the panel's tab.
      var icon = System.Drawing.Icon.FromHandle(new System.Drawing.Bitmap(32, 32).GetHicon());
      global::Rhino.UI.Panels.RegisterPanel(this, typeof(LorviRaPanel), "LorviRa", icon);
      Jobs.Shared.ResumeSaved();
      return LoadReturnCode.Success;
    }
  }
}
