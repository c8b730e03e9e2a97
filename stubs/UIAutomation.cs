// STAND-IN, not the real thing: the members of the .NET Framework's UI
// Automation client (UIAutomationClient/UIAutomationTypes) that
// win-context-reader calls, for machines without Windows. The desktop is the
// XML file that the environment variable UIA_DESKTOP names (no variable or no
// file: an empty desktop). An element's tag is its control type, its
// attributes are its UIA properties, its text nodes are what a Text pattern
// reads. Hung="true" marks an application that stopped answering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;

namespace System.Windows.Automation
{
    public enum TreeScope { Descendants = 4 }

    public sealed class AutomationProperty
    {
        internal readonly string Name;
        internal AutomationProperty(string name) { Name = name; }
    }

    public sealed class AutomationPattern
    {
        internal readonly string Availability;      // the property that tells whether an element offers it
        internal readonly Func<AutomationElement, object> Create;
        internal AutomationPattern(string availability, Func<AutomationElement, object> create) { Availability = availability; Create = create; }
    }

    public sealed class ControlType
    {
        // One object per tag, so that the program's == against the statics works.
        static readonly Dictionary<string, ControlType> byTag = new Dictionary<string, ControlType>();
        public static readonly ControlType Button = Of("Button"), SplitButton = Of("SplitButton"), ComboBox = Of("ComboBox"),
            MenuItem = Of("MenuItem"), Document = Of("Document"), Edit = Of("Edit"), Text = Of("Text"), Hyperlink = Of("Hyperlink"),
            ListItem = Of("ListItem"), TreeItem = Of("TreeItem"), Tree = Of("Tree"), Custom = Of("Custom");
        public string ProgrammaticName { get; private set; }

        internal static ControlType Of(string tag)
        {
            lock (byTag)
            {
                ControlType type;
                if (!byTag.TryGetValue(tag, out type)) byTag[tag] = type = new ControlType { ProgrammaticName = "ControlType." + tag };
                return type;
            }
        }
    }

    public abstract class Condition
    {
        internal abstract bool Matches(AutomationElement element);
    }

    public class PropertyCondition : Condition
    {
        readonly AutomationProperty property;
        readonly object value;
        public PropertyCondition(AutomationProperty property, object value) { this.property = property; this.value = value; }
        internal override bool Matches(AutomationElement element) { return Equals(element.Read(property.Name), value); }
    }

    public class AndCondition : Condition
    {
        readonly Condition[] conditions;
        public AndCondition(params Condition[] conditions) { this.conditions = conditions; }
        internal override bool Matches(AutomationElement element) { return Array.TrueForAll(conditions, c => c.Matches(element)); }
    }

    public class OrCondition : Condition
    {
        readonly Condition[] conditions;
        public OrCondition(params Condition[] conditions) { this.conditions = conditions; }
        internal override bool Matches(AutomationElement element) { return Array.Exists(conditions, c => c.Matches(element)); }
    }

    public class AutomationElementCollection : IEnumerable
    {
        readonly List<AutomationElement> items;
        internal AutomationElementCollection(List<AutomationElement> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public AutomationElement this[int index] { get { return items[index]; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public sealed class AutomationElement
    {
        public static readonly AutomationProperty NameProperty = new AutomationProperty("Name"),
            ClassNameProperty = new AutomationProperty("ClassName"),
            AutomationIdProperty = new AutomationProperty("AutomationId"),
            ControlTypeProperty = new AutomationProperty("ControlType"),
            LocalizedControlTypeProperty = new AutomationProperty("LocalizedControlType"),
            IsTextPatternAvailableProperty = new AutomationProperty("IsTextPatternAvailable"),
            IsValuePatternAvailableProperty = new AutomationProperty("IsValuePatternAvailable"),
            IsSelectionPatternAvailableProperty = new AutomationProperty("IsSelectionPatternAvailable"),
            IsExpandCollapsePatternAvailableProperty = new AutomationProperty("IsExpandCollapsePatternAvailable");

        static readonly object loadGate = new object();
        static AutomationElement desktop;

        readonly XmlElement node;
        internal readonly AutomationElement Parent;
        readonly List<AutomationElement> children = new List<AutomationElement>();

        AutomationElement(XmlElement node, AutomationElement parent)
        {
            this.node = node;
            Parent = parent;
            foreach (XmlNode child in node.ChildNodes)
                if (child is XmlElement) children.Add(new AutomationElement((XmlElement)child, this));
        }

        // The file is read once, on the first call; the desktop does not
        // change while the tool runs.
        static AutomationElement Desktop
        {
            get
            {
                lock (loadGate)
                {
                    if (desktop != null) return desktop;
                    var document = new XmlDocument();
                    string path = Environment.GetEnvironmentVariable("UIA_DESKTOP");
                    if (!string.IsNullOrEmpty(path) && File.Exists(path)) document.Load(path);
                    else document.LoadXml("<Desktop/>");
                    return desktop = new AutomationElement(document.DocumentElement, null);
                }
            }
        }

        internal static long ParseHandle(string value)
        {
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return long.Parse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return value.Length == 0 ? 0 : long.Parse(value, CultureInfo.InvariantCulture);
        }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            foreach (var element in Desktop.Descendants())
                if (element.node.HasAttribute("NativeWindowHandle") && ParseHandle(element.node.GetAttribute("NativeWindowHandle")) == hwnd.ToInt64())
                    return element;
            throw new ArgumentException("No element has this window handle.");
        }

        public static AutomationElement FocusedElement
        {
            get
            {
                foreach (var element in Desktop.Descendants())
                    if (element.node.GetAttribute("HasKeyboardFocus") == "true") return element;
                return null;
            }
        }

        internal IEnumerable<AutomationElement> Descendants()
        {
            foreach (var child in children)
            {
                yield return child;
                foreach (var below in child.Descendants()) yield return below;
            }
        }

        // Every property and pattern read comes here.
        internal object Read(string property)
        {
            // An application that stopped answering: the call never returns.
            if (node.GetAttribute("Hung") == "true") Thread.Sleep(Timeout.Infinite);
            switch (property)
            {
                case "ControlType": return ControlType.Of(node.Name);
                case "LocalizedControlType": return node.HasAttribute(property) ? node.GetAttribute(property) : node.Name.ToLowerInvariant();
                case "IsValuePatternAvailable": return node.HasAttribute("Value");
                case "ProcessId":
                    for (var element = this; element != null; element = element.Parent)
                        if (element.node.HasAttribute(property)) return (int)ParseHandle(element.node.GetAttribute(property));
                    return 0;
                case "Name": case "ClassName": case "AutomationId": case "Value": return node.GetAttribute(property);
                default: return node.GetAttribute(property) == "true";       // the Is...Available, IsPassword, HasKeyboardFocus flags
            }
        }

        // The text nodes inside the element, in document order.
        internal string Text()
        {
            var parts = new List<string>();
            foreach (XmlNode text in node.SelectNodes(".//text()")) parts.Add(text.Value);
            return string.Join("\n", parts);
        }

        public AutomationElementInformation Current { get { return new AutomationElementInformation(this); } }
        /// <summary>
        /// In UI Automation, reading a property through Cached that was not fetched under an active
        /// CacheRequest throws InvalidOperationException. This stub reads every value live instead.
        /// </summary>
        public AutomationElementInformation Cached { get { return new AutomationElementInformation(this); } }

        public AutomationElement FindFirst(TreeScope scope, Condition condition)
        {
            // The scope argument is ignored, and the search always covers descendants without the
            // element itself, which matches UIA only for TreeScope.Descendants.
            foreach (var element in Descendants()) if (condition.Matches(element)) return element;
            return null;
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            var found = new List<AutomationElement>();
            foreach (var element in Descendants()) if (condition.Matches(element)) found.Add(element);
            return new AutomationElementCollection(found);
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            bool available = (bool)Read(pattern.Availability);
            patternObject = available ? pattern.Create(this) : null;
            return available;
        }

        /// <summary>
        /// This reads the live value even without an active CacheRequest, where UI Automation would
        /// throw InvalidOperationException for a property not in the cache.
        /// </summary>
        public object GetCachedPropertyValue(AutomationProperty property) { return Read(property.Name); }

        public struct AutomationElementInformation
        {
            readonly AutomationElement element;
            internal AutomationElementInformation(AutomationElement element) { this.element = element; }
            public int ProcessId { get { return (int)element.Read("ProcessId"); } }
            public string Name { get { return (string)element.Read("Name"); } }
            public string ClassName { get { return (string)element.Read("ClassName"); } }
            public string LocalizedControlType { get { return (string)element.Read("LocalizedControlType"); } }
            public ControlType ControlType { get { return (ControlType)element.Read("ControlType"); } }
            public bool IsPassword { get { return (bool)element.Read("IsPassword"); } }
            public bool HasKeyboardFocus { get { return (bool)element.Read("HasKeyboardFocus"); } }
        }
    }

    public sealed class TreeWalker
    {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();
        /// <summary>
        /// This returns the raw XML parent. The real control-view walker skips elements that are
        /// not control elements and returns null above the root.
        /// </summary>
        public AutomationElement GetParent(AutomationElement element) { return element.Parent; }
    }

    public static class Automation
    {
        /// <summary>
        /// This compares object identity, where UI Automation compares runtime identifiers. Here
        /// each node gets one object for the whole run, so the two agree.
        /// </summary>
        public static bool Compare(AutomationElement first, AutomationElement second) { return ReferenceEquals(first, second); }
    }

    public class TextPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("IsTextPatternAvailable", e => new TextPattern(e));
        readonly AutomationElement element;
        TextPattern(AutomationElement element) { this.element = element; }
        public TextPatternRange DocumentRange { get { return new TextPatternRange(element); } }
        public TextPatternRange RangeFromChild(AutomationElement child) { return new TextPatternRange(child); }
    }

    public class TextPatternRange
    {
        readonly AutomationElement element;
        internal TextPatternRange(AutomationElement element) { this.element = element; }

        // maxLength -1: all of it.
        public string GetText(int maxLength)
        {
            string text = element.Text();
            // Any negative maxLength returns all the text, whereas UI Automation throws
            // ArgumentOutOfRangeException for values below -1.
            return maxLength >= 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }
    }

    public class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("IsValuePatternAvailable", e => new ValuePattern(e));
        readonly AutomationElement element;
        ValuePattern(AutomationElement element) { this.element = element; }
        public ValuePatternInformation Current { get { return new ValuePatternInformation(element); } }

        public struct ValuePatternInformation
        {
            readonly AutomationElement element;
            internal ValuePatternInformation(AutomationElement element) { this.element = element; }
            public string Value { get { return (string)element.Read("Value"); } }
        }
    }

    public class SelectionPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("IsSelectionPatternAvailable", e => new SelectionPattern(e));
        readonly AutomationElement element;
        SelectionPattern(AutomationElement element) { this.element = element; }
        public SelectionPatternInformation Current { get { return new SelectionPatternInformation(element); } }

        public struct SelectionPatternInformation
        {
            readonly AutomationElement element;
            internal SelectionPatternInformation(AutomationElement element) { this.element = element; }

            // The items marked IsSelected="true".
            public AutomationElement[] GetSelection()
            {
                return new List<AutomationElement>(element.Descendants()).FindAll(item => (bool)item.Read("IsSelected")).ToArray();
            }
        }
    }

    public sealed class CacheRequest
    {
        // Cached values are the current ones here, so a request has nothing to keep.
        public void Add(AutomationProperty property) { }
        public IDisposable Activate() { return new Scope(); }
        sealed class Scope : IDisposable { public void Dispose() { } }
    }
}
