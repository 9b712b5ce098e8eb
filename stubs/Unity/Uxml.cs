// Stand-in for the Unity engine (ui): not Unity's code. Written from the toolkit's calls; a .uxml reader for the elements and attributes the HUD uses.
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using UnityEngine.UIElements;

namespace UnityEngine.UIElements
{
    /// Stylesheets (Style src) are not applied: classes are kept as data.
    public class VisualTreeAsset : Object
    {
        internal XElement uxml;

        public void CloneTree(VisualElement target)
        {
            foreach (XElement x in uxml.Elements())
                if (x.Name.LocalName != "Style") target.Add(Build(x));
        }

        static VisualElement Build(XElement x)
        {
            // Any element other than these five throws here, while Unity's UXML import builds
            // every built-in element type.
            VisualElement e = x.Name.LocalName switch
            {
                "VisualElement" => new VisualElement(),
                "Label" => new Label(),
                "Button" => new Button(),
                "Slider" => new Slider(),
                "ScrollView" => new ScrollView(),
                _ => throw new NotSupportedException("UXML element " + x.Name.LocalName)
            };
            e.name = (string)x.Attribute("name");
            foreach (string c in ((string)x.Attribute("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
            if ((string)x.Attribute("picking-mode") == "Ignore") e.pickingMode = PickingMode.Ignore;
            if (e is TextElement t) t.text = (string)x.Attribute("text") ?? "";
            if (e is Slider s)
            {
                s.lowValue = Number(x, "low-value", 0f);
                s.highValue = Number(x, "high-value", 10f);
                s.SetValueWithoutNotify(Number(x, "value", s.lowValue));
            }
            foreach (XElement child in x.Elements()) e.Add(Build(child));
            return e;
        }

        static float Number(XElement x, string attribute, float fallback)
        {
            string v = (string)x.Attribute(attribute);
            return v == null ? fallback : float.Parse(v, CultureInfo.InvariantCulture);
        }
    }
}

namespace UnityStandIn
{
    public static class UiFiles
    {
        public static VisualTreeAsset Load(string uxmlPath)
            => new VisualTreeAsset { uxml = XDocument.Load(uxmlPath).Root, name = Path.GetFileNameWithoutExtension(uxmlPath) };
    }
}
