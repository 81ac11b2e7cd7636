/*
 * Checks two serialization helpers. A Point3d is written with ToStringValue and parsed back with
 * FromStringValue, and the text must not depend on the current culture or break on bad input. A
 * string-to-int dictionary is written into an XML element and read back into an empty dictionary.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using Autodesk.AutoCAD.Geometry;
using FenroNor.AcPlant.Extensions;

namespace FenroNor.AcPlant.Tests
{
    // J41: Point3d string round trip and dictionary XML round trip.
    public class SmallHelpersTests
    {
        [Fact]
        public void Point3dRoundTripsThroughItsString()
        {
            var text = new Point3d(1.5, -2, 3.25).ToStringValue();
            var point = text.FromStringValue();
            Assert.Equal((1.5, -2.0, 3.25), (point.X, point.Y, point.Z));
        }

        [Fact]
        public void Point3dStringIsTheSameInEveryCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // German culture uses a comma as its decimal separator, so culture-sensitive
            // formatting would give "12,75", which would clash with the comma between coordinates.
            // The finally block puts the previous culture back so later tests are unaffected.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var text = new Point3d(12.75, -0.5, 1000).ToStringValue();
                var point = text.FromStringValue();
                Assert.Equal(("12.75,-0.5,1000", 12.75, -0.5, 1000.0), (text, point.X, point.Y, point.Z));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Point3dFromBadOrShortStringKeepsZeros()
        {
            // Only the first field parses. The unparsable second field and the missing third leave
            // their coordinates at zero instead of throwing, and null input gives the origin.
            var point = "7, abc".FromStringValue();
            Assert.Equal((7.0, 0.0, 0.0), (point.X, point.Y, point.Z));
            Assert.Equal(Point3d.Origin, ((string)null).FromStringValue());
        }

        [Fact]
        public void DictionaryRoundTripsThroughXml()
        {
            var data = new Dictionary<string, int> { ["a"] = 1, ["b"] = 2 };
            var text = new StringWriter();
            // The dictionary is written inside an enclosing Root element. The declaration is
            // omitted so the reader's MoveToContent lands directly on that element before
            // ReadFromXml runs.
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("Root");
                data.WriteToXml(writer);
                writer.WriteEndElement();
            }

            var read = new Dictionary<string, int>();
            using (var reader = XmlReader.Create(new StringReader(text.ToString())))
            {
                reader.MoveToContent();
                read.ReadFromXml(reader);
            }
            Assert.Equal(data, read);
        }
    }
}
