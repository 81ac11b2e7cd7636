// Stand-in for the host, AutoCAD Plant 3D: a database link (.dcf / .dbl link file), an XML list of typed name/value parameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.ProcessPower.DataObjects
{
    public class PnPConnectionParameter
    {
        public PnPConnectionParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; set; }
    }

    public class PnPDatabaseLink : IEnumerable<PnPConnectionParameter>
    {
        private readonly List<PnPConnectionParameter> _parameters = new List<PnPConnectionParameter>();

        public string Name { get; set; }

        public string DatabaseEngine => Contains("DatabaseEngine") ? this["DatabaseEngine"].Value?.ToString() ?? string.Empty : string.Empty;

        public PnPConnectionParameter this[string name] =>
            _parameters.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"Parameter '{name}' is not in the database link.");

        public bool Contains(string name) => _parameters.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public void Add(string name, object value)
        {
            if (Contains(name))
                throw new ArgumentException($"Parameter '{name}' is already in the database link.", nameof(name));
            _parameters.Add(new PnPConnectionParameter(name, value));
        }

        public object GetParameter(string name) => this[name].Value;

        public void SetParameter(string name, object value)
        {
            if (Contains(name))
                this[name].Value = value;
            else
                Add(name, value);
        }

        public static PnPDatabaseLink FromXmlFile(string fileName)
        {
            var root = XDocument.Load(fileName).Root;
            if (root == null || root.Name.LocalName != nameof(PnPDatabaseLink))
                throw new FormatException($"'{fileName}' is not a database link file.");
            var link = new PnPDatabaseLink { Name = (string)root.Attribute("Name") };
            foreach (var element in root.Elements("Parameter"))
            {
                var type = Type.GetType((string)element.Attribute("Type") ?? typeof(string).FullName) ?? typeof(string);
                link.Add((string)element.Attribute("Name"), Convert.ChangeType((string)element.Attribute("Value"), type, CultureInfo.InvariantCulture));
            }
            return link;
        }

        public void ToXmlFile(string fileName)
        {
            new XDocument(new XElement(nameof(PnPDatabaseLink),
                    new XAttribute("Name", Name ?? string.Empty),
                    _parameters.Select(p => new XElement("Parameter",
                        new XAttribute("Name", p.Name),
                        new XAttribute("Type", (p.Value ?? string.Empty).GetType().FullName),
                        new XAttribute("Value", Convert.ToString(p.Value ?? string.Empty, CultureInfo.InvariantCulture))))))
                .Save(fileName);
        }

        public IEnumerator<PnPConnectionParameter> GetEnumerator() => _parameters.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
