// Stand-in for Spring.NET (not served by the package registry): the objects file, the application
// context and its registry, the factory-object contract and the transaction marker, with only the
// members this module and its host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Spring.Objects.Factory;

namespace Spring.Objects.Factory
{
    /// <summary>
    /// An object that the context hands out as its product rather than as itself.
    /// </summary>
    public interface IFactoryObject
    {
        object GetObject();
    }
}

namespace Spring.Context
{
    public interface IApplicationContext
    {
        /// <summary>
        /// The one object of type T; throws when there is none or more than one.
        /// </summary>
        T GetObject<T>();

        T GetObject<T>(string name);

        /// <summary>
        /// Every object of type T by its id.
        /// </summary>
        IDictionary<string, T> GetObjects<T>();
    }
}

namespace Spring.Context.Support
{
    using Spring.Context;

    /// <summary>
    /// Holds the context that the host registered.
    /// </summary>
    public static class ContextRegistry
    {
        private static IApplicationContext _context;

        public static void RegisterContext(IApplicationContext context) => _context = context;

        public static IApplicationContext GetContext() => _context ?? throw new InvalidOperationException("No application context is registered.");
    }

    /// <summary>
    /// Creates each object of an objects file once: &lt;object id type&gt; with &lt;constructor-arg&gt; and
    /// &lt;property name&gt; children taking a ref or a value. ${Name} in a value stands for the
    /// connectionString of the file's &lt;add name="Name"&gt; element.
    /// </summary>
    public class XmlApplicationContext : IApplicationContext
    {
        private readonly Dictionary<string, XElement> _definitions;
        private readonly Dictionary<string, string> _connectionStrings;
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

        public XmlApplicationContext(string file)
        {
            XElement root = XDocument.Load(file).Root;
            XNamespace ns = root.GetDefaultNamespace();
            _connectionStrings = root.Descendants(ns + "add").ToDictionary(e => (string)e.Attribute("name"), e => (string)e.Attribute("connectionString"));
            _definitions = root.Elements(ns + "object").ToDictionary(e => (string)e.Attribute("id"));
            foreach (string id in _definitions.Keys)
            {
                Create(id);
            }
        }

        private object Create(string id)
        {
            if (_objects.TryGetValue(id, out object created))
            {
                return created;
            }
            XElement definition = _definitions[id];
            XNamespace ns = definition.Name.Namespace;
            Type type = Type.GetType((string)definition.Attribute("type"), true);
            List<XElement> args = definition.Elements(ns + "constructor-arg").ToList();
            var constructor = type.GetConstructors().First(c => c.GetParameters().Length == args.Count);
            object obj = constructor.Invoke(constructor.GetParameters().Select((p, i) => Value(args[i], p.ParameterType)).ToArray());
            foreach (XElement property in definition.Elements(ns + "property"))
            {
                var info = type.GetProperty((string)property.Attribute("name"));
                info.SetValue(obj, Value(property, info.PropertyType));
            }
            return _objects[id] = obj is IFactoryObject factory ? factory.GetObject() : obj;
        }

        private object Value(XElement element, Type type)
        {
            string reference = (string)element.Attribute("ref");
            if (reference != null)
            {
                return Create(reference);
            }
            string value = Regex.Replace((string)element.Attribute("value"), @"\$\{(\w+)\}", m => _connectionStrings[m.Groups[1].Value]);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public T GetObject<T>() => _objects.Values.OfType<T>().Single();

        public T GetObject<T>(string name) => (T)_objects[name];

        public IDictionary<string, T> GetObjects<T>() => _objects.Where(o => o.Value is T).ToDictionary(o => o.Key, o => (T)o.Value);
    }
}

namespace Spring.Transaction.Interceptor
{
    /// <summary>
    /// Marks a transactional method. A marker only: no interceptor runs here.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public bool ReadOnly { get; set; }
    }
}
