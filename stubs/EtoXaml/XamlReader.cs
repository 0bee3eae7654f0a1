// Stand-in for Eto.Serialization.Xaml (not served here). XamlReader.Load reads the embedded
// "<full type name>.xeto" layout of a form and builds it from Eto.Forms controls. Supported:
// - elements named after Eto.Forms / Eto.Drawing types; the root names the instance's type or
//   one of its base types (x:Class and x:TypeArguments are ignored);
// - attributes set properties (strings converted through the type's TypeConverter: bool, numbers,
//   enums, Size "w,h", Padding, Color...); a property of type IIndirectBinding<T> takes
//   "{Binding Name}" or "Name" and binds to the item's property of that name;
// - attributes naming an event subscribe the instance's method of that name (any access);
//   events are subscribed after the whole layout is built and every field is set;
// - x:Name sets the widget's ID and the instance's field of that name;
// - child elements go to the type's [ContentProperty] (added to it when it is a collection, with
//   Eto's implicit conversions, e.g. a control in a TableRow or StackLayout); text content too;
// - <Type.Property> elements set or fill that property;
// - children are applied before the element's own attributes (so SelectedKey follows the items).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Eto.Forms;

namespace Eto.Serialization.Xaml
{
    public static class XamlReader
    {
        static readonly XNamespace XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
        const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static T Load<T>(T instance) where T : Widget
        {
            var type = typeof(T);
            string name = type.FullName + ".xeto";
            XElement root;
            using (var stream = type.Assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                    throw new InvalidOperationException($"Embedded resource '{name}' not found in assembly {type.Assembly.GetName().Name}");
                root = XDocument.Load(stream, LoadOptions.SetLineInfo).Root;
            }
            var rootName = root.Name.LocalName;
            bool matches = false;
            for (var t = instance.GetType(); t != null && !matches; t = t.BaseType)
                matches = t.Name.Split('`')[0] == rootName;
            if (!matches)
                throw new InvalidOperationException($"{name}: root element <{rootName}> is not a base type of {instance.GetType().FullName}");

            var loader = new Loader(instance, name);
            loader.Apply(instance, root);
            foreach (var subscribe in loader.Events)
                subscribe();
            return instance;
        }

        class Loader
        {
            readonly object instance;
            readonly string resource;
            public readonly List<Action> Events = new List<Action>();

            public Loader(object instance, string resource)
            {
                this.instance = instance;
                this.resource = resource;
            }

            Exception Error(XObject node, string message)
            {
                var info = (System.Xml.IXmlLineInfo)node;
                return new InvalidOperationException(info.HasLineInfo() ? $"{resource}({info.LineNumber}): {message}" : $"{resource}: {message}");
            }

            public void Apply(object target, XElement element)
            {
                var type = target.GetType();
                foreach (var attr in element.Attributes().Where(a => a.Name.Namespace == XamlNamespace))
                {
                    if (attr.Name.LocalName == "Name")
                        SetName(target, attr);
                    else if (attr.Name.LocalName != "Class" && attr.Name.LocalName != "TypeArguments")
                        throw Error(attr, $"unsupported attribute x:{attr.Name.LocalName}");
                }

                var content = new List<object>();
                foreach (var child in element.Elements())
                {
                    int dot = child.Name.LocalName.IndexOf('.');
                    if (dot < 0)
                    {
                        content.Add(Create(child));
                        continue;
                    }
                    var property = FindProperty(type, child.Name.LocalName.Substring(dot + 1));
                    if (property == null)
                        throw Error(child, $"{type.Name} has no property {child.Name.LocalName.Substring(dot + 1)}");
                    Assign(target, property, child.Elements().Select(Create).ToList(), child);
                }
                if (!element.HasElements && !string.IsNullOrWhiteSpace(element.Value))
                    content.Add(element.Value.Trim());
                if (content.Count > 0)
                {
                    var attribute = type.GetCustomAttribute<ContentPropertyAttribute>(true);
                    var property = attribute == null ? null : FindProperty(type, attribute.Name);
                    if (property != null)
                        Assign(target, property, content, element);
                    else if (ItemType(type) != null)
                        AddAll(target, ItemType(type), content, element);
                    else
                        throw Error(element, $"{type.Name} takes no content");
                }

                foreach (var attr in element.Attributes())
                {
                    if (attr.IsNamespaceDeclaration || attr.Name.Namespace == XamlNamespace)
                        continue;
                    string name = attr.Name.LocalName;
                    var ev = FindEvent(type, name);
                    if (ev != null)
                    {
                        var handler = CreateHandler(ev, attr);
                        Events.Add(() => ev.AddEventHandler(target, handler));
                        continue;
                    }
                    var property = FindProperty(type, name);
                    if (property == null || !property.CanWrite)
                        throw Error(attr, $"{type.Name} has no settable property or event {name}");
                    property.SetValue(target, Convert(attr.Value, property.PropertyType, attr));
                }
            }

            object Create(XElement element)
            {
                string name = element.Name.LocalName;
                var assembly = typeof(Control).Assembly;
                // Element names are looked up only in the Eto.Forms, Eto.Drawing and Eto
                // namespaces of the Eto assembly, and the element's XML namespace is ignored. A
                // custom control declared through an xmlns clr-namespace mapping therefore fails
                // here as an unknown element, whereas real XAML resolves such mappings.
                var type = assembly.GetType("Eto.Forms." + name) ?? assembly.GetType("Eto.Drawing." + name) ?? assembly.GetType("Eto." + name);
                if (type == null)
                    throw Error(element, $"unknown element <{name}>");
                var obj = Activator.CreateInstance(type);
                Apply(obj, element);
                return obj;
            }

            void SetName(object target, XAttribute attr)
            {
                if (target is Widget widget)
                    widget.ID = attr.Value;
                for (var t = instance.GetType(); t != null; t = t.BaseType)
                {
                    var field = t.GetField(attr.Value, InstanceMembers);
                    if (field == null)
                        continue;
                    if (!field.FieldType.IsInstanceOfType(target))
                        throw Error(attr, $"field {attr.Value} is a {field.FieldType.Name}, not a {target.GetType().Name}");
                    field.SetValue(instance, target);
                    return;
                }
            }

            Delegate CreateHandler(EventInfo ev, XAttribute attr)
            {
                for (var t = instance.GetType(); t != null; t = t.BaseType)
                {
                    foreach (var method in t.GetMethods(InstanceMembers).Where(m => m.Name == attr.Value))
                    {
                        var handler = Delegate.CreateDelegate(ev.EventHandlerType, instance, method, false);
                        if (handler != null)
                            return handler;
                    }
                }
                throw Error(attr, $"{instance.GetType().Name} has no method {attr.Value} that fits event {ev.Name}");
            }

            // Walks from the most derived type so that a property redeclared with 'new' is found once.
            static PropertyInfo FindProperty(Type type, string name)
            {
                for (var t = type; t != null; t = t.BaseType)
                {
                    var property = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                    if (property != null)
                        return property;
                }
                return null;
            }

            static EventInfo FindEvent(Type type, string name)
            {
                for (var t = type; t != null; t = t.BaseType)
                {
                    var ev = t.GetEvent(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                    if (ev != null)
                        return ev;
                }
                return null;
            }

            void Assign(object target, PropertyInfo property, List<object> values, XElement element)
            {
                var type = property.PropertyType;
                var itemType = ItemType(type);
                if (itemType == null)
                {
                    if (values.Count != 1)
                        throw Error(element, $"{property.Name} takes one value, not {values.Count}");
                    if (!property.CanWrite)
                        throw Error(element, $"{property.Name} is read-only");
                    property.SetValue(target, Convert(values[0], type, element));
                    return;
                }
                var collection = property.GetValue(target);
                if (collection == null)
                {
                    if (!property.CanWrite)
                        throw Error(element, $"{property.Name} is null and read-only");
                    collection = Activator.CreateInstance(type);
                    property.SetValue(target, collection);
                }
                AddAll(collection, itemType, values, element);
            }

            void AddAll(object collection, Type itemType, List<object> values, XElement element)
            {
                var add = typeof(ICollection<>).MakeGenericType(itemType).GetMethod("Add");
                foreach (var value in values)
                    add.Invoke(collection, new[] { Convert(value, itemType, element) });
            }

            // The T of ICollection<T> when the type is a collection (strings are not).
            static Type ItemType(Type type)
            {
                if (type == typeof(string))
                    return null;
                return type.GetInterfaces().Append(type)
                    .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICollection<>))?.GetGenericArguments()[0];
            }

            object Convert(object value, Type type, XObject node)
            {
                if (value == null || type.IsInstanceOfType(value))
                    return value;
                var source = value.GetType();
                var implicitOperator = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Concat(source.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    .FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == type && m.GetParameters()[0].ParameterType.IsAssignableFrom(source));
                if (value is string text && implicitOperator == null)
                    return ConvertString(text, type, node);
                if (implicitOperator == null)
                    throw Error(node, $"cannot use a {source.Name} as a {type.Name}");
                return implicitOperator.Invoke(null, new[] { value });
            }

            object ConvertString(string text, Type type, XObject node)
            {
                if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(IIndirectBinding<>) || type.GetGenericTypeDefinition() == typeof(IndirectBinding<>)))
                {
                    string path = text.Trim();
                    // Only the {Binding} markup extension is recognised, and only for
                    // binding-typed properties. An attribute value in braces on any other property
                    // goes to the type converter as plain text, whereas real XAML reads braces as
                    // markup extension syntax.
                    if (path.StartsWith("{Binding", StringComparison.Ordinal) && path.EndsWith("}", StringComparison.Ordinal))
                        path = path.Substring(8, path.Length - 9).Trim();
                    if (path.StartsWith("Path=", StringComparison.Ordinal))
                        path = path.Substring(5).Trim();
                    var property = typeof(Binding).GetMethods(BindingFlags.Public | BindingFlags.Static)
                        .First(m => m.Name == "Property" && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 1);
                    return property.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, new object[] { path });
                }
                var underlying = Nullable.GetUnderlyingType(type) ?? type;
                if (underlying.IsEnum)
                    return Enum.Parse(underlying, text, true);
                var converter = System.ComponentModel.TypeDescriptor.GetConverter(underlying);
                if (converter.CanConvertFrom(typeof(string)))
                    return converter.ConvertFromInvariantString(text);
                throw Error(node, $"cannot convert \"{text}\" to {type.Name}");
            }
        }
    }
}
