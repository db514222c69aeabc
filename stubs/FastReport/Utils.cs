// Stand-in for FastReport's utilities (not FastReport's code), written from the sidecar's calls:
// units, settings, resource strings, drawing arguments and the .frx reader and writer.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using FastReport.Data;

namespace FastReport.Utils;

public static class Units
{
    /// <summary>Report units (1/96 inch) per millimetre.</summary>
    public const float Millimeters = 96f / 25.4f;
}

public static class Config
{
    public static ReportSettings ReportSettings { get; } = new();
}

public static class Res
{
    private static readonly Dictionary<string, string> Strings = new()
    {
        ["Messages,PrintingPage"] = "Printing page {0}"
    };

    /// <summary>The text of a resource id; an unknown id is returned as it is.</summary>
    public static string Get(string id) => Strings.TryGetValue(id, out var text) ? text : id;
}

/// <summary>Brushes and pens shared by the drawing of one report.</summary>
public sealed class GraphicCache : IDisposable
{
    private readonly ConcurrentDictionary<Color, SolidBrush> brushes = new();
    private readonly ConcurrentDictionary<(Color, float), Pen> pens = new();

    internal Brush GetBrush(Color color) => brushes.GetOrAdd(color, c => new SolidBrush(c));

    internal Pen GetPen(Color color, float width) => pens.GetOrAdd((color, width), key => new Pen(key.Item1, key.Item2));

    public void Dispose()
    {
        foreach (var brush in brushes.Values) brush.Dispose();
        foreach (var pen in pens.Values) pen.Dispose();
        brushes.Clear();
        pens.Clear();
    }
}

/// <summary>A Graphics to draw on and the scale from report units to its units.</summary>
public class FRPaintEventArgs(Graphics graphics, float scaleX, float scaleY, GraphicCache cache)
{
    public Graphics Graphics { get; } = graphics;
    public float ScaleX { get; } = scaleX;
    public float ScaleY { get; } = scaleY;
    public GraphicCache Cache { get; } = cache;
}

public enum SerializeTo
{
    Report,
    Preview
}

/// <summary>Writes an object's properties as attributes of its .frx element.</summary>
public class FRWriter
{
    private readonly XElement element;

    internal FRWriter(XElement element, SerializeTo serializeTo)
    {
        this.element = element;
        SerializeTo = serializeTo;
    }

    /// <summary>Report for a template, Preview for a prepared page.</summary>
    public SerializeTo SerializeTo { get; }

    public void WriteStr(string name, string value) => element.SetAttributeValue(name, value);

    public void WriteInt(string name, int value) => WriteStr(name, ReportSerializer.ToText(value));

    public void WriteBool(string name, bool value) => WriteStr(name, ReportSerializer.ToText(value));

    public void WriteFloat(string name, float value) => WriteStr(name, ReportSerializer.ToText(value));

    public void WriteValue(string name, object value) => WriteStr(name, ReportSerializer.ToText(value));

    internal void WriteProperties(object obj, string prefix = "")
    {
        foreach (var property in ReportSerializer.Properties(obj.GetType()))
        {
            var value = property.GetValue(obj);
            if (value is null) continue;
            if (!ReportSerializer.IsSubObject(property.PropertyType))
            {
                WriteStr(prefix + property.Name, ReportSerializer.ToText(value));
                continue;
            }
            // A replaceable part names its class, so that the reader can create it again.
            if (property.CanWrite) WriteStr(prefix + property.Name, value.GetType().Name);
            WriteProperties(value, prefix + property.Name + ".");
        }
    }
}

/// <summary>The report object classes that a template may hold, by element name.</summary>
public static class RegisteredObjects
{
    private static readonly ConcurrentDictionary<string, Type> Types = new(
        typeof(Base).Assembly.GetTypes()
            .Where(type => typeof(Base).IsAssignableFrom(type) && !type.IsAbstract)
            .Select(type => new KeyValuePair<string, Type>(type.Name, type)));

    public static void Add(Type type) => Types[type.Name] = type;

    internal static Type Find(string name) => Types.TryGetValue(name, out var type) ? type : null;
}

/// <summary>
/// Reads and writes report objects as XML elements named after their classes, with their
/// properties as attributes ("Border.Lines" for a property of a part) and children as elements.
/// </summary>
internal static class ReportSerializer
{
    private static readonly Assembly Engine = typeof(Base).Assembly;

    private static readonly Dictionary<string, Type> SubObjectTypes = Engine.GetTypes()
        .Where(type => type.IsPublic && !type.IsAbstract && IsSubObject(type)).ToDictionary(type => type.Name);

    /// <summary>The elements of a template's dictionary: its data sources and their columns.</summary>
    private static readonly Dictionary<string, Type> DictionaryTypes = new()
    {
        [nameof(TableDataSource)] = typeof(TableDataSource),
        [nameof(Column)] = typeof(Column)
    };

    /// <summary>A part such as Border or NumberFormat: an engine class that is no report object.</summary>
    internal static bool IsSubObject(Type type) =>
        type.Assembly == Engine && type.IsClass && !typeof(Base).IsAssignableFrom(type) &&
        !typeof(DataSourceBase).IsAssignableFrom(type) && !typeof(System.Collections.IEnumerable).IsAssignableFrom(type) &&
        type.GetCustomAttribute<BrowsableAttribute>()?.Browsable != false;

    private static bool IsValue(Type type) =>
        type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
        type == typeof(Color) || type == typeof(Font) || type == typeof(Type) || type == typeof(byte[]);

    /// <summary>
    /// The engine's own stored properties of a type. Classes outside the engine write and copy
    /// their own properties after these.
    /// </summary>
    internal static IEnumerable<PropertyInfo> Properties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(property =>
            property.DeclaringType!.Assembly == Engine && property.GetIndexParameters().Length == 0 &&
            property.GetCustomAttribute<BrowsableAttribute>()?.Browsable != false &&
            (IsSubObject(property.PropertyType) || property.GetSetMethod() is not null && IsValue(property.PropertyType)));

    internal static void CopyProperties(object source, object target)
    {
        foreach (var property in Properties(target.GetType()))
        {
            var value = property.GetValue(source);
            if (!IsSubObject(property.PropertyType))
            {
                property.SetValue(target, value is ICloneable cloneable and not string ? cloneable.Clone() : value);
            }
            else if (!property.CanWrite)
            {
                CopyProperties(value, property.GetValue(target));
            }
            else if (value is null)
            {
                property.SetValue(target, null);
            }
            else
            {
                var copy = Activator.CreateInstance(value.GetType());
                CopyProperties(value, copy);
                property.SetValue(target, copy);
            }
        }
    }

    internal static string ToText(object value) => value switch
    {
        string text => text,
        float number => number.ToString("R", CultureInfo.InvariantCulture),
        Type type => type.FullName,
        byte[] bytes => Convert.ToBase64String(bytes),
        _ => TypeDescriptor.GetConverter(value).ConvertToInvariantString(value)
    };

    private static object FromText(string text, Type type, Report report)
    {
        if (type == typeof(string)) return text;
        if (type == typeof(Type)) return Type.GetType(text, throwOnError: true);
        if (type == typeof(byte[])) return Convert.FromBase64String(text);
        if (typeof(DataSourceBase).IsAssignableFrom(type)) return report.GetDataSource(text);
        return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
    }

    internal static XElement Write(Base obj, SerializeTo serializeTo)
    {
        var element = new XElement(obj.GetType().Name);
        obj.Serialize(new FRWriter(element, serializeTo));
        element.Add(obj.ChildObjects.Select(child => Write(child, serializeTo)));
        return element;
    }

    /// <summary>Writes an object that is no report object, such as a data source or column.</summary>
    internal static XElement WriteObject(object obj)
    {
        var element = new XElement(obj.GetType().Name);
        new FRWriter(element, SerializeTo.Report).WriteProperties(obj);
        return element;
    }

    internal static Base Read(XElement element, Report report)
    {
        var type = RegisteredObjects.Find(element.Name.LocalName)
            ?? throw new InvalidDataException("Unknown report object: " + element.Name.LocalName);
        var obj = (Base)Activator.CreateInstance(type);
        ReadInto(obj, element, report);
        return obj;
    }

    internal static void ReadInto(Base obj, XElement element, Report report)
    {
        ReadProperties(obj, element, report);
        foreach (var child in element.Elements()) obj.AddChild(Read(child, report));
    }

    internal static object ReadObject(XElement element, Report report)
    {
        if (!DictionaryTypes.TryGetValue(element.Name.LocalName, out var type))
            throw new InvalidDataException("Unknown dictionary element: " + element.Name.LocalName);
        var obj = Activator.CreateInstance(type);
        ReadProperties(obj, element, report);
        return obj;
    }

    internal static void ReadProperties(object obj, XElement element, Report report)
    {
        foreach (var attribute in element.Attributes()) SetProperty(obj, attribute.Name.LocalName, attribute.Value, report);
    }

    /// <summary>Unknown attributes are skipped, so that newer templates still load.</summary>
    private static void SetProperty(object obj, string name, string text, Report report)
    {
        var dot = name.IndexOf('.');
        var property = obj.GetType().GetProperty(dot < 0 ? name : name.Substring(0, dot), BindingFlags.Public | BindingFlags.Instance);
        if (property is null) return;
        if (dot >= 0)
        {
            if (property.GetValue(obj) is { } part) SetProperty(part, name.Substring(dot + 1), text, report);
        }
        else if (IsSubObject(property.PropertyType))
        {
            if (property.CanWrite && SubObjectTypes.TryGetValue(text, out var type))
                property.SetValue(obj, Activator.CreateInstance(type));
        }
        else if (property.GetSetMethod() is not null)
        {
            property.SetValue(obj, FromText(text, property.PropertyType, report));
        }
    }
}
