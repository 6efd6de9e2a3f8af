// Stand-in for the import component, which cannot be had here: a CSV data source and an import
// engine, each a connection point container that advises sinks and calls them with progress while
// the CSV file is read and imported. Plain managed objects: there is no COM here.
#pragma warning disable 618
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using GalvoMex;

namespace ImportComponent
{
    public class ConnectionPoint : UCOMIConnectionPoint
    {
        readonly Guid _iid;
        readonly UCOMIConnectionPointContainer _container;
        readonly SortedDictionary<int, object> _sinks = new SortedDictionary<int, object>();
        int _lastCookie;

        public ConnectionPoint(Guid iid, UCOMIConnectionPointContainer container)
        {
            _iid = iid;
            _container = container;
        }

        /// <summary>The advised sinks, in the order they were advised.</summary>
        public IList<object> Sinks { get { return _sinks.Values.ToList(); } }

        public void GetConnectionInterface(out Guid pIID) { pIID = _iid; }

        public void GetConnectionPointContainer(out UCOMIConnectionPointContainer ppCPC) { ppCPC = _container; }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            pdwCookie = ++_lastCookie;
            _sinks.Add(pdwCookie, pUnkSink);
        }

        public void Unadvise(int dwCookie)
        {
            if (!_sinks.Remove(dwCookie))
                throw new COMException("No connection for this cookie", unchecked((int)0x80040200));
        }

        public void EnumConnections(out UCOMIEnumConnections ppEnum) { throw new NotImplementedException(); }
    }

    public abstract class Component : UCOMIConnectionPointContainer
    {
        readonly Guid _iid;

        protected Component(Type events)
        {
            _iid = events.GUID;
            Events = new ConnectionPoint(_iid, this);
        }

        public ConnectionPoint Events { get; private set; }

        /// <summary>How many times a connection point was looked up.</summary>
        public int Lookups { get; private set; }

        public void FindConnectionPoint(ref Guid riid, out UCOMIConnectionPoint ppCP)
        {
            Lookups++;
            if (riid != _iid)
                throw new COMException("No such connection point", unchecked((int)0x80040200));
            ppCP = Events;
        }

        public void EnumConnectionPoints(out UCOMIEnumConnectionPoints ppEnum) { throw new NotImplementedException(); }
    }

    public class CsvDataSource : Component
    {
        public CsvDataSource() : base(typeof(IDataSourceEvents)) { }

        /// <summary>Reads the records after the header line, reporting the percentage read after each.</summary>
        public List<string[]> Read(string fileName)
        {
            string[] lines = File.ReadAllLines(fileName).Skip(1).Where(l => l.Trim().Length > 0).ToArray();
            var records = new List<string[]>();
            foreach (string line in lines)
            {
                records.Add(line.Split(','));
                foreach (IDataSourceEvents sink in Events.Sinks)
                    sink.Progress(100.0 * records.Count / lines.Length);
            }
            return records;
        }
    }

    public class ImportEngine : Component
    {
        public ImportEngine() : base(typeof(_IImportEngineEvents)) { }

        /// <summary>Imports the records the data source reads, reporting the percentage imported after each.</summary>
        public int Import(CsvDataSource source, string fileName)
        {
            List<string[]> records = source.Read(fileName);
            for (int i = 0; i < records.Count; i++)
            {
                foreach (_IImportEngineEvents sink in Events.Sinks)
                    sink.ProgressEvent(100.0 * (i + 1) / records.Count);
            }
            return records.Count;
        }
    }
}
