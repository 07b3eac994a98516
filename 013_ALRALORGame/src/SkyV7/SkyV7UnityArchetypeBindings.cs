/*
 * Copies a sky recipe's parameters into a MaterialPropertyBlock as shader uniforms. Bind reads
 * Recipe and Options and writes up to four groups: the v4 block with its frame, the serpent block,
 * the fitted-body matrices and the sheet arrays. The first three are skipped when their recipe
 * field is null; sheet uniforms are always written. Many values are read by reflection, so each
 * name string must match a public field, or GetValue is called on null and throws.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ALRALOR.Game.SkyV7
{
  internal static class SkyV7UnityArchetypeBindings
  {
    /// <summary>
    /// Pads to four components with w = 0, so {1,2,3} becomes (1,2,3,0); arrays shorter than three
    /// throw.
    /// </summary>
    private static Vector4 V(float[] value) => new Vector4(value[0], value[1], value[2], value.Length > 3 ? value[3] : 0f);

    internal static Vector4[] FitRows(SkyV7UnityParams.FitData fit)
    {
      // Only the total count is checked, so any row shape giving 36 values passes; value k lands
      // in row k/3, component k%3, e.g. flat[7] goes to row 2, y.
      var flat = fit.pinv.SelectMany(row => row).ToArray();
      if (flat.Length != 36) throw new ArgumentException("fitBodies.pinv: нужны 12 строк по 3 компонента");
      return Enumerable.Range(0, 12)
        .Select(i => new Vector4(flat[i * 3], flat[i * 3 + 1], flat[i * 3 + 2], 0f))
        .ToArray();
    }

    public static void Bind(MaterialPropertyBlock properties, SkyV7UnityParams parameters)
    {
      var recipe = parameters.Recipe;
      var v4 = recipe.v4;
      var frame = recipe.v4frame;
      void Tf(string name, float[] value) => properties.SetVector(name, V(value));
      void Te(string name, float value) => properties.SetFloat(name, value);

      if (v4 != null)
      {
        // Each named field must be typed float[] for the cast to succeed.
        foreach (var name in new[] { "void", "dust", "body", "emission", "reflection", "lightTint", "stellarTint", "starUnit", "ca", "cxa", "cya", "ia", "ixa", "iya" })
          Tf("uV4" + name, (float[])typeof(SkyV7UnityParams.V4Data).GetField(name).GetValue(v4));
        Tf("uV4o", new[] { v4.ox, v4.oy, v4.oz });
        foreach (var name in new[] { "sat", "detail", "porosity", "emStr", "yaw", "identity", "rmPainterly", "charcoal" })
          Te("uV4" + name, (float)typeof(SkyV7UnityParams.V4Data).GetField(name).GetValue(v4));
        // The uniform array is fixed at five slots: unused slots stay zero, and entries past the
        // fifth are dropped.
        var layers = new float[5];
        Array.Copy(v4.layers, layers, Math.Min(5, v4.layers.Length));
        properties.SetFloatArray("uV4layers", layers);
        properties.SetInteger("uV4nLayers", v4.layers.Length);
        foreach (var axis in new[] { "P", "X", "Y", "S", "I", "J" })
          Tf("uV4f" + axis, new[] { "x", "y", "z" }.Select(c => (float)typeof(SkyV7UnityParams.V4FrameData).GetField(axis + c).GetValue(frame)).ToArray());
        Te("uV4fScale", frame.Scale);
        Te("uV4fStretch", frame.Stretch);
        Te("uV4fFil", frame.FilamentStrength);
        Te("uV4fEm", frame.EmissionStrength);
        Te("uV4fContrast", frame.Contrast);
        Te("uV4fDens", frame.DensityDelta);
        var wings = parameters.Options.wings;
        // This must follow the v4 writes above, because it overwrites five colours, both style
        // weights and uV4fScale with palette and wings values.
        if (wings != null)
        {
          var palette = recipe.palette;
          Tf("uV4void", palette.anchors[0]);
          Tf("uV4dust", palette.dust);
          Tf("uV4body", palette.haze);
          Tf("uV4emission", palette.halpha);
          Tf("uV4reflection", palette.oxygen);
          Te("uV4rmPainterly", 0f);
          Te("uV4charcoal", 0f);
          Te("uV4lobeSep", wings.lobe);
          Te("uV4gain", wings.gain);
          Te("uV4fScale", wings.gscale);
          // Rotates the frame's X and Y axes within their plane by tilt degrees; at 90, X becomes
          // the old Y and Y becomes minus the old X.
          var radians = wings.tilt * Math.PI / 180.0;
          var cos = Math.Cos(radians);
          var sin = Math.Sin(radians);
          var x = new[] { frame.Xx, frame.Xy, frame.Xz };
          var y = new[] { frame.Yx, frame.Yy, frame.Yz };
          Tf("uV4fX", Enumerable.Range(0, 3).Select(i => (float)(x[i] * cos + y[i] * sin)).ToArray());
          Tf("uV4fY", Enumerable.Range(0, 3).Select(i => (float)(y[i] * cos - x[i] * sin)).ToArray());
        }
      }

      if (recipe.serpent != null)
      {
        var serpent = recipe.serpent;
        var serpentShape = recipe.serpentShape;
        var sheet = serpentShape.sheet;
        Tf("uSgN", sheet.normal);
        Tf("uSgL", sheet.longAxis);
        Tf("uSgC", sheet.crossAxis);
        Tf("uSgCtr", sheet.center);
        Tf("uSgPh", sheet.phase);
        properties.SetVector("uSgP", new Vector4(sheet.amplitude, sheet.frequency, sheet.brightness, sheet.edge));
        Te("uSgHalf", serpentShape.halfLength);
        Te("uSgBendAmp", serpentShape.bendAmplitude);
        Te("uSgBendWaves", serpentShape.bendHalfWaves);
        Te("uSgCurlTurns", serpentShape.curlTurns);
        Te("uSgCurlR", serpentShape.curlRadius);
        Te("uSgUHead", serpent.uHead);
        Te("uSgVHead", serpent.vHead);
        Te("uSgDir", serpent.dir);
        Te("uSgLen", serpent.len);
        // Six fixed slots: more than six curls throws, and cv and cs must be at least as long as
        // cu.
        var curls = new Vector4[6];
        for (var i = 0; i < serpent.cu.Length; i++) curls[i] = new Vector4(serpent.cu[i], serpent.cv[i], serpent.cs[i], 0f);
        properties.SetVectorArray("uSgCurl", curls);
        properties.SetInteger("uSgCurls", serpent.cu.Length);
        Tf("uSgO3", serpent.o3);
        Tf("uSgHa", serpent.ha);
        Tf("uSgGold", serpent.gold);
        Tf("uSgStar", new[] { serpent.sx, serpent.sy, serpent.sz });
        // An all-zero star position is treated as no star.
        properties.SetInteger("uSgHasStar", serpent.sx == 0 && serpent.sy == 0 && serpent.sz == 0 ? 0 : 1);
      }

      if (recipe.fitBodies != null)
      {
        var m = recipe.fitBodies.m;
        // Row i collects m[i], m[3+i] and m[6+i], so a row-major 3x3 is uploaded transposed; row 1
        // gets m[1], m[4], m[7].
        properties.SetVectorArray("uFitM", Enumerable.Range(0, 3).Select(i => new Vector4(m[i], m[3 + i], m[6 + i], 0f)).ToArray());
        properties.SetVectorArray("uFitPinv", FitRows(recipe.fitBodies));
      }

      // With no sheets the count is zero, but every array is still written, filled with zeros.
      var sheets = recipe.sheets ?? Array.Empty<SkyV7UnityParams.SheetData>();
      properties.SetInteger("uSheetCount", sheets.Length);
      foreach (var (uniform, field) in new[] { ("uShN", "normal"), ("uShL", "longAxis"), ("uShC", "crossAxis"), ("uShCtr", "center"), ("uShPh", "phase") })
      {
        // Eight fixed slots, so more than eight sheets throws.
        var values = new Vector4[8];
        for (var i = 0; i < sheets.Length; i++) values[i] = V((float[])typeof(SkyV7UnityParams.SheetData).GetField(field).GetValue(sheets[i]));
        properties.SetVectorArray(uniform, values);
      }
      var parametersRows = new Vector4[8];
      for (var i = 0; i < sheets.Length; i++)
      {
        var sheet = sheets[i];
        parametersRows[i] = new Vector4(sheet.amplitude, sheet.frequency, sheet.brightness, sheet.edge);
      }
      properties.SetVectorArray("uShP", parametersRows);
    }
  }
}
