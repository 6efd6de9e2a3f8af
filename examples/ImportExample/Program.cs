// Example: does the runtime's part for the import component's events. For the stand-in component
// it builds each event provider the way the runtime does, from the event interface's attribute,
// adds handlers, runs an import of a CSV file and prints the progress each handler received.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using GalvoMex;
using ImportComponent;

namespace ImportExample
{
    static class Program
    {
        /// <summary>
        /// Single throws when the interface has no ComEventInterfaceAttribute or more than one. The
        /// provider type the attribute names is created with the component as its only constructor
        /// argument.
        /// </summary>
        static object CreateProvider(Type eventInterface, object component)
        {
            var attribute = (ComEventInterfaceAttribute)eventInterface.GetCustomAttributes(typeof(ComEventInterfaceAttribute), false).Single();
            return Activator.CreateInstance(attribute.EventProvider, component);
        }

        static void Print(string handler, List<double> progress)
        {
            // "0.##" keeps at most two decimals and drops trailing zeros: 0.333 prints as 0.33 and
            // 1.0 as 1.
            Console.WriteLine("  " + handler + ": " + String.Join(", ", progress.Select(p => p.ToString("0.##"))));
            // Clearing the list after printing means the prints after the second import show only
            // what that import delivered.
            progress.Clear();
        }

        static void Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "customers.csv");
            var source = new CsvDataSource();
            var engine = new ImportEngine();
            var engineEvents = (_IImportEngineEvents_Event)CreateProvider(typeof(_IImportEngineEvents_Event), engine);
            var sourceEvents = (IDataSourceEvents_Event)CreateProvider(typeof(IDataSourceEvents_Event), source);

            List<double> first = new List<double>(), second = new List<double>(), read = new List<double>();
            // Both handlers are kept in variables so that the same delegate can be removed later;
            // the data source lambda is never removed.
            _IImportEngineEvents_ProgressEventEventHandler firstHandler = p => first.Add(p);
            _IImportEngineEvents_ProgressEventEventHandler secondHandler = p => second.Add(p);
            engineEvents.ProgressEvent += firstHandler;
            engineEvents.ProgressEvent += secondHandler;
            sourceEvents.Progress += p => read.Add(p);

            Console.WriteLine("Imported " + engine.Import(source, file) + " records from " + file);
            // Lookups and Sinks.Count show how many times the engine's connection point was looked
            // up and how many sinks the provider advised for the two handlers.
            Console.WriteLine("Engine connection point looked up " + engine.Lookups + " time(s), " + engine.Events.Sinks.Count + " sinks advised");
            Print("first engine handler", first);
            Print("second engine handler", second);
            Print("data source handler", read);

            // Removing firstHandler goes through the provider's remove accessor. After the second
            // import, the first list, already cleared by Print, should stay empty while the second
            // receives progress again.
            engineEvents.ProgressEvent -= firstHandler;
            Console.WriteLine("First engine handler removed: " + engine.Events.Sinks.Count + " sink advised");
            engine.Import(source, file);
            Print("first engine handler", first);
            Print("second engine handler", second);
        }
    }
}
