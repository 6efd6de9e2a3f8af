/*
 * Checks the event providers of the import engine and the CSV data source from managed code. Each
 * provider is built from the event interface's attribute, each added handler becomes a sink in the
 * component's Events list, and progress for the three-row CSV arrives as thirds. Each test gets
 * its own temp file, source and engine. The file also pins the method order of the derived
 * transformation interface and shows that sinks are unadvised even when the release throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using GalvoMex;
using ImportComponent;
using Xunit;

namespace Tests
{
    public class GalvoMexTests
    {
        /// <summary>
        /// GetTempFileName creates the file, and the constructor then fills it with a header and
        /// three rows.
        /// </summary>
        readonly string _file = Path.GetTempFileName();
        readonly CsvDataSource _source = new CsvDataSource();
        readonly ImportEngine _engine = new ImportEngine();

        public GalvoMexTests()
        {
            File.WriteAllLines(_file, new[] { "CODE,NAME", "A,Acme", "B,Bolt", "C,Crane" });
        }

        // As the runtime does: the provider named by the event interface's attribute, over the component.
        static T Provider<T>(object component)
        {
            var attribute = (ComEventInterfaceAttribute)typeof(T).GetCustomAttributes(typeof(ComEventInterfaceAttribute), false).Single();
            return (T)Activator.CreateInstance(attribute.EventProvider, component);
        }

        /// <summary>
        /// Progress in percent after each of the three data rows.
        /// </summary>
        static readonly double[] Thirds = { 100.0 / 3, 200.0 / 3, 100.0 };

        [Fact]
        public void EngineProgressReachesEachHandlerUnchanged()
        {
            var events = Provider<_IImportEngineEvents_Event>(_engine);
            var first = new List<double>();
            var second = new List<double>();
            _IImportEngineEvents_ProgressEventEventHandler firstHandler = first.Add;
            // Removing before any handler was added changes nothing.
            events.ProgressEvent -= firstHandler;
            events.ProgressEvent += firstHandler;
            events.ProgressEvent += second.Add;
            // The same delegate added twice becomes two sinks, so it receives each progress value
            // twice.
            events.ProgressEvent += firstHandler;
            // Lookups stays at 1 across all three additions.
            Assert.Equal(1, _engine.Lookups);
            Assert.Equal(3, _engine.Events.Sinks.Count);

            _engine.Import(_source, _file);
            // The two copies are compared after sorting, so their order isn't checked.
            Assert.Equal(Thirds.Concat(Thirds).OrderBy(p => p), first.OrderBy(p => p));
            Assert.Equal(Thirds, second);

            // Only the first sink with that delegate is unadvised.
            events.ProgressEvent -= firstHandler;
            Assert.Equal(2, _engine.Events.Sinks.Count);
            first.Clear();
            _engine.Import(_source, _file);
            Assert.Equal(Thirds, first);
            // Removing a delegate that was never added leaves both sinks in place.
            events.ProgressEvent -= (_IImportEngineEvents_ProgressEventEventHandler)(p => { });
            Assert.Equal(2, _engine.Events.Sinks.Count);
        }

        [Fact]
        public void DataSourceProgressReachesItsHandler()
        {
            var events = Provider<IDataSourceEvents_Event>(_source);
            var read = new List<double>();
            // Removing before adding does nothing here either, and the empty second handler adds a
            // further sink.
            events.Progress -= read.Add;
            events.Progress += read.Add;
            events.Progress += p => { };
            _source.Read(_file);
            Assert.Equal(Thirds, read);
            Assert.Equal(1, _source.Lookups);
        }

        // The component's vtable holds the base members first, the sink fields' getter and setter among them.
        [Fact]
        public void TheDerivedTransformationKeepsTheBaseSlots()
        {
            Assert.Equal(new[] { "Load", "get_SinkFields", "set_SinkFields", "Transform", "TransformErrorField" },
                typeof(ITransformation2).GetMethods().Select(m => m.Name));
        }

        // Releasing the connection point needs COM, which Mono on Linux lacks: the sinks are
        // unadvised, then Marshal.ReleaseComObject refuses the plain object.
        [Fact]
        public void RemovingTheLastHandlerAndDisposeUnadviseBeforeTheyRelease()
        {
            var events = Provider<IDataSourceEvents_Event>(_source);
            IDataSourceEvents_ProgressEventHandler handler = p => { };
            events.Progress += handler;
            Assert.Throws<ArgumentException>(() => events.Progress -= handler);
            Assert.Empty(_source.Events.Sinks);

            var engineEvents = Provider<_IImportEngineEvents_Event>(_engine);
            engineEvents.ProgressEvent += p => { };
            engineEvents.ProgressEvent += p => { };
            Assert.Throws<ArgumentException>(() => ((IDisposable)engineEvents).Dispose());
            Assert.Empty(_engine.Events.Sinks);
        }
    }
}
