// Stand-in for the query engine: attributes, the registry of data sources and the Line 50 data
// provider's criterion lookups.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Sage.Query.Engine.Model
{
    public interface IAttribute
    {
        string Name { get; }
        object Value { get; set; }
    }
}

namespace Sage.Query.Engine.Model.DataProvider
{
    public interface IDataProvider
    {
        Sage.Query.Engine.Attributes Attributes { get; set; }
    }
}

namespace Sage.Query.Engine
{
    using Sage.Query.Engine.Model;
    using Sage.Query.Engine.Model.DataProvider;

    public class Attribute : IAttribute
    {
        public Attribute(string name, object value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public object Value { get; set; }
    }

    public class Attributes : Collection<IAttribute>
    {
        public IAttribute this[string name]
        {
            get { return this.FirstOrDefault(a => a.Name == name); }
        }

        public bool Contains(string name) { return this[name] != null; }

        public bool Remove(string name)
        {
            IAttribute attribute = this[name];
            return attribute != null && Remove(attribute);
        }
    }

    public class RegisteredDataSource
    {
        public string Name { get; set; }
        public object Configuration { get; set; }
    }

    /// <summary>
    /// The registered data sources, read from the XML file named by DATASOURCE_REGISTRY, else
    /// DataSources.xml beside the program: &lt;DataSource name="…" configuration="…"/&gt; elements.
    /// </summary>
    public class DataSourceRegistry
    {
        class Provider : IDataProvider
        {
            public Attributes Attributes { get; set; }
        }

        // One provider per registry file and name for the process, so attributes added to it stay.
        static readonly Dictionary<string, IDataProvider> _providers = new Dictionary<string, IDataProvider>();

        static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("DATASOURCE_REGISTRY");
                return String.IsNullOrEmpty(path) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataSources.xml") : path;
            }
        }

        public RegisteredDataSource GetRegistered(string name)
        {
            if (!File.Exists(FilePath))
                return null;
            return XDocument.Load(FilePath).Root.Elements("DataSource")
                .Where(e => (string)e.Attribute("name") == name)
                .Select(e => new RegisteredDataSource { Name = name, Configuration = (string)e.Attribute("configuration") })
                .FirstOrDefault();
        }

        public IDataProvider this[string name]
        {
            get
            {
                if (GetRegistered(name) == null)
                    return null;
                string key = Path.GetFullPath(FilePath) + "|" + name;
                lock (_providers)
                {
                    IDataProvider provider;
                    if (!_providers.TryGetValue(key, out provider))
                        _providers[key] = provider = new Provider();
                    return provider;
                }
            }
        }
    }
}

namespace Sage.Query.Engine.DataProvider.Line50
{
    public class CriterionLookup
    {
        public string Table { get; set; }
        public string PrimaryKeyColumn { get; set; }
        public string ColumnToShowUser { get; set; }

        public string GetQuery()
        {
            return "SELECT " + Table + "." + PrimaryKeyColumn + ", " + Table + "." + ColumnToShowUser + " FROM " + Table;
        }
    }

    /// <summary>The Line 50 provider's lookups, by the legacy report's criterion type.</summary>
    public static class AccRep
    {
        static readonly Dictionary<int, CriterionLookup> _lookups = new Dictionary<int, CriterionLookup>
        {
            { 1, new CriterionLookup { Table = "SALES_LEDGER", PrimaryKeyColumn = "ACCOUNT_REF", ColumnToShowUser = "NAME" } },
            { 2, new CriterionLookup { Table = "PURCHASE_LEDGER", PrimaryKeyColumn = "ACCOUNT_REF", ColumnToShowUser = "NAME" } },
            { 3, new CriterionLookup { Table = "NOMINAL_LEDGER", PrimaryKeyColumn = "ACCOUNT_REF", ColumnToShowUser = "NAME" } },
            { 4, new CriterionLookup { Table = "STOCK", PrimaryKeyColumn = "STOCK_CODE", ColumnToShowUser = "DESCRIPTION" } },
            { 5, new CriterionLookup { Table = "DEPARTMENT", PrimaryKeyColumn = "NUMBER", ColumnToShowUser = "NAME" } },
        };

        public static CriterionLookup GetCriterionLookup(int type)
        {
            CriterionLookup lookup;
            return _lookups.TryGetValue(type, out lookup) ? lookup : null;
        }
    }
}
