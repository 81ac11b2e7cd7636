using System;
using System.Globalization;

using Autodesk.AutoCAD.Geometry;

namespace FenroNor.AcPlant.Extensions
{
  /// <summary>
  /// Extension for the Point3d class
  /// </summary>
  public static class Point3dExtensions
  {
    /// <summary>
    /// Extrapolate a 3DPoint from a string
    /// </summary>
    /// <param name="value">The string tht will be processed</param>
    /// <returns>A 3DPoint is found otherwise a 0,0,0 point</returns>
    public static Point3d FromStringValue(this string value)
    {
      // Any null, empty or malformed input yields the origin, so a parse failure cannot be told
      // apart from a real 0,0,0 point.
      var location = Point3d.Origin;
      if (value != null)
      {
        var elements = value.Split(new Char[] { ',' });
        for (var x = 0; x < elements.Length; x++)
        {
          var elementValue = 0.0;
          try
          {
            // Each part is parsed on its own, and a part that does not parse becomes 0. For
            // example, "1.5, abc" gives (1.5, 0, 0).
            elementValue = Convert.ToDouble(elements[x].Trim(), CultureInfo.InvariantCulture);
          }
          catch (Exception)
          {
            elementValue = 0;
          }

          // Only the first three parts are used. "1,2,3,4" gives (1,2,3), and "7" gives (7,0,0).
          switch (x)
          {
            case 0:
              location = new Point3d(elementValue, location.Y, location.Z);
              break;
            case 1:
              location = new Point3d(location.X, elementValue, location.Z);
              break;
            case 2:
              location = new Point3d(location.X, location.Y, elementValue);
              break;
          }
        }
      }

      return location;
    }

    /// <summary>
    /// Convert a Point3d to a string representation
    /// </summary>
    /// <param name="value">The point to be converted</param>
    /// <returns>a string that contains {X}, {Y}, {Z}</returns>
    public static string ToStringValue(this Point3d value)
    {
      // Uses the invariant culture and no spaces, so the result reads back through FromStringValue
      // on any locale.
      return value.X.ToString(CultureInfo.InvariantCulture) + "," + value.Y.ToString(CultureInfo.InvariantCulture) + "," + value.Z.ToString(CultureInfo.InvariantCulture);
    }
  }
}
