/*
 * A Rhino command named LorviRa that opens the plug-in's panel by the panel class's GUID and
 * always reports success.
 */
using Rhino;
using Rhino.Commands;

namespace LorviRa.Rhino
{
  /// <summary>The LorviRa command: opens the panel.</summary>
  public class LorviRaCommand : Command
  {
    public override string EnglishName => "LorviRa";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      Show();
      return Result.Success;
    }

    public static void Show() => global::Rhino.UI.Panels.OpenPanel(typeof(LorviRaPanel).GUID);
  }
}
