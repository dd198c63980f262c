using Rhino;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LorviRa.Rhino
{
  /// <summary>
  /// Turns what someone has selected in their own file into photos for the colour
  /// reference, so they never hunt through folders. For each selected object the
  /// answer is the picture texture applied to it, which is their own file.
  /// </summary>
  internal static class Pictures
  {
    private static readonly string[] Allowed = { ".jpg", ".jpeg", ".png", ".webp" };

    /// <returns>Existing image files, deduplicated, in selection order. What couldn't
    /// be used is counted out rather than silently dropped.</returns>
    public static List<string> FromSelection(RhinoDoc doc, out int embedded, out int notPictures)
    {
      var files   = new List<string>();
      embedded    = 0;
      notPictures = 0;
      if (doc == null) return files;

      foreach (var obj in doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false))
      {
        string file = null;

        // A texture applied to the object: whatever the texture names is the person's file.
        try { file = obj.GetMaterial(true)?.GetBitmapTexture()?.FileName; }
        catch (Exception) { }

        // No bitmap texture, or its lookup threw: counted as not a picture.
        if (string.IsNullOrEmpty(file))                 { notPictures++; continue; }
        // A texture whose file is gone from disk or has another format, such as one held only
        // inside the document, is counted as embedded.
        if (!File.Exists(file) ||
            !Allowed.Contains(Path.GetExtension(file).ToLowerInvariant())) { embedded++; continue; }
        // Paths are compared case-insensitively, so one file on several objects is listed once, at
        // its first selection position.
        if (!files.Contains(file, StringComparer.OrdinalIgnoreCase)) files.Add(file);
      }
      return files;
    }
  }
}
