// Stand-in for the expression engine that loads function libraries: the attributes a library
// carries, the state and environment interfaces, and the registry of library files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Sage.Expressions
{
    [Flags]
    public enum FunctionLibraryOptions { REST = 1, Private = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public class FunctionLibraryAttribute : Attribute
    {
        public FunctionLibraryAttribute(FunctionLibraryOptions options) { Options = options; }
        public FunctionLibraryOptions Options { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RequiredFieldAttribute : Attribute
    {
        public RequiredFieldAttribute(string field) { Field = field; }
        public string Field { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class NumericalSchemaDetailsAttribute : Attribute
    {
        public NumericalSchemaDetailsAttribute(int decimalPlaces) { DecimalPlaces = decimalPlaces; }
        public int DecimalPlaces { get; private set; }
    }

    /// <summary>A library whose state the engine saves, restores and resets between evaluations.</summary>
    public interface IRequiresExpressionState
    {
        object State { get; set; }
        void Reset();
    }

    public interface IExpressionField
    {
        object Value { get; }
    }

    /// <summary>The fields of the row being evaluated, by qualified name (TABLE.COLUMN).</summary>
    public interface IExpressionEnvironment
    {
        IDictionary<string, IExpressionField> Fields { get; }
    }

    public class ExpressionEnvironment : IExpressionEnvironment
    {
        class Field : IExpressionField
        {
            public object Value { get; set; }
        }

        readonly Dictionary<string, IExpressionField> _fields = new Dictionary<string, IExpressionField>(StringComparer.OrdinalIgnoreCase);

        public IDictionary<string, IExpressionField> Fields { get { return _fields; } }

        public void Set(string name, object value)
        {
            _fields[name] = new Field { Value = value };
        }
    }

    public class RegisteredLibrary
    {
        public string Filename { get; internal set; }
        /// <summary>The first function library in the file; null when the file no longer loads.</summary>
        public Type Type { get; internal set; }
    }

    /// <summary>
    /// The library files the engine loads, one full path a line, in the file named by
    /// EXPRESSION_LIBRARY_REGISTRY, else ExpressionLibraries.txt beside the program.
    /// </summary>
    public class ExpressionLibraryRegistry
    {
        readonly string _path;

        ExpressionLibraryRegistry(string path) { _path = path; }

        public static ExpressionLibraryRegistry Current
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("EXPRESSION_LIBRARY_REGISTRY");
                if (String.IsNullOrEmpty(path))
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExpressionLibraries.txt");
                return new ExpressionLibraryRegistry(path);
            }
        }

        List<string> Files()
        {
            return File.Exists(_path) ? File.ReadAllLines(_path).Where(l => l.Trim().Length > 0).ToList() : new List<string>();
        }

        public IList<RegisteredLibrary> Registered
        {
            get { return Files().Select(f => new RegisteredLibrary { Filename = f, Type = LoadLibrary(f) }).ToList(); }
        }

        public void Register(string filename)
        {
            List<string> files = Files();
            if (!files.Contains(filename))
                files.Add(filename);
            File.WriteAllLines(_path, files.ToArray());
        }

        public void Unregister(string filename)
        {
            File.WriteAllLines(_path, Files().Where(f => f != filename).ToArray());
        }

        // A file already loaded from that path is used as it is; any other file is loaded on its own.
        static Type LoadLibrary(string filename)
        {
            try
            {
                string full = Path.GetFullPath(filename);
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && a.Location == full)
                    ?? Assembly.Load(File.ReadAllBytes(full));
                return assembly.GetTypes().FirstOrDefault(t => t.IsDefined(typeof(FunctionLibraryAttribute), false));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
