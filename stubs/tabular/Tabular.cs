// Stand-in for Microsoft.AnalysisServices.Tabular (the Tabular object model), which is not served
// here: only the members the program calls. The objects keep the model they are given (tables,
// columns, measures, partitions, relationships) in memory. There is no Analysis Services server on
// this machine: Server.Connect refuses with a ConnectionException, and a database that is not on a
// connected server can't be updated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AnalysisServices
{
    /// <summary>How far an update of a database reaches.</summary>
    public enum UpdateOptions
    {
        ExpandFull = 1
    }

    /// <summary>No Analysis Services server could be reached.</summary>
    public class ConnectionException : Exception
    {
        public ConnectionException(string message) : base(message) { }
    }
}

namespace Microsoft.AnalysisServices.Tabular
{
    /// <summary>The data type of a column or measure (the Tabular numbers: 2 text, 6 whole number,
    /// 8 real, 9 date, 10 decimal, 11 true/false); until the server computes it, Automatic.</summary>
    public enum DataType
    {
        Automatic = 1
    }

    /// <summary>What processing a table or model asks for.</summary>
    public enum RefreshType
    {
        Full = 1,
        Calculate = 3,
        Automatic = 5
    }

    /// <summary>An object of the model known by its name.</summary>
    public abstract class NamedMetadataObject
    {
        public string Name { get; set; }
    }

    /// <summary>The objects of one kind in their parent, by name.</summary>
    public class NamedCollection<T> : IEnumerable<T> where T : NamedMetadataObject
    {
        private readonly List<T> items = new List<T>();

        public int Count => items.Count;

        public T this[string name] => Find(name) ?? throw new ArgumentException("'" + name + "' is not in the collection");

        public T Find(string name) => items.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string name) => Find(name) != null;

        public void Add(T item)
        {
            if (Contains(item.Name))
                throw new ArgumentException("'" + item.Name + "' is already in the collection");
            items.Add(item);
        }

        public bool Remove(T item) => items.Remove(item);

        public void Clear() => items.Clear();

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>A connection to an Analysis Services server and its databases.</summary>
    public class Server : IDisposable
    {
        public NamedCollection<Database> Databases { get; } = new NamedCollection<Database>();

        public bool Connected { get; private set; }

        /// <summary>Refuses: no Analysis Services server answers on this machine.</summary>
        public void Connect(string connectionString)
        {
            throw new ConnectionException("No Analysis Services server answers here (" + connectionString + ")");
        }

        public void Disconnect()
        {
            Connected = false;
        }

        public void Dispose()
        {
            Disconnect();
        }
    }

    /// <summary>A database of the server, holding one model.</summary>
    public class Database : NamedMetadataObject
    {
        public string ID { get; set; }
        public int CompatibilityLevel { get; set; }
        public Model Model { get; set; } = new Model();
        public Server Server { get; set; }

        /// <summary>Sends the model's changes to the server; refused when not on a connected server.</summary>
        public void Update(UpdateOptions options)
        {
            if (Server == null || !Server.Connected)
                throw new ConnectionException("The database " + Name + " is not on a connected server");
        }
    }

    /// <summary>The tabular model: tables, their relationships and the data sources they read.</summary>
    public class Model : NamedMetadataObject
    {
        public NamedCollection<Table> Tables { get; } = new NamedCollection<Table>();
        public NamedCollection<Relationship> Relationships { get; } = new NamedCollection<Relationship>();
        public NamedCollection<ProviderDataSource> DataSources { get; } = new NamedCollection<ProviderDataSource>();
        public RefreshType? RequestedRefresh { get; private set; }

        public void RequestRefresh(RefreshType type)
        {
            RequestedRefresh = type;
        }
    }

    /// <summary>A table of the model.</summary>
    public class Table : NamedMetadataObject
    {
        public NamedCollection<Column> Columns { get; } = new NamedCollection<Column>();
        public NamedCollection<Measure> Measures { get; } = new NamedCollection<Measure>();
        public NamedCollection<Partition> Partitions { get; } = new NamedCollection<Partition>();
        public RefreshType? RequestedRefresh { get; private set; }

        public void RequestRefresh(RefreshType type)
        {
            RequestedRefresh = type;
        }
    }

    /// <summary>A column of a table.</summary>
    public abstract class Column : NamedMetadataObject
    {
        public DataType DataType { get; set; } = DataType.Automatic;
        public string ErrorMessage { get; set; }
    }

    /// <summary>A column read from the table's source.</summary>
    public class DataColumn : Column
    {
        public string SourceColumn { get; set; }
    }

    /// <summary>A column computed by a DAX expression.</summary>
    public class CalculatedColumn : Column
    {
        public string Expression { get; set; }
    }

    /// <summary>A measure of a table (a DAX expression).</summary>
    public class Measure : NamedMetadataObject
    {
        public string Expression { get; set; }
        public DataType DataType { get; set; } = DataType.Automatic;
        public string ErrorMessage { get; set; }
    }

    /// <summary>A part of a table's rows and where they come from.</summary>
    public class Partition : NamedMetadataObject
    {
        public PartitionSource Source { get; set; }
        public string ErrorMessage { get; set; }
    }

    public abstract class PartitionSource
    {
    }

    /// <summary>Rows read by a query on a data source.</summary>
    public class QueryPartitionSource : PartitionSource
    {
        public ProviderDataSource DataSource { get; set; }
        public string Query { get; set; }
    }

    /// <summary>Rows computed by a DAX table expression.</summary>
    public class CalculatedPartitionSource : PartitionSource
    {
        public string Expression { get; set; }
    }

    /// <summary>A database the model reads, by its connection string.</summary>
    public class ProviderDataSource : NamedMetadataObject
    {
        public string ConnectionString { get; set; }
    }

    public abstract class Relationship : NamedMetadataObject
    {
        public bool IsActive { get; set; } = true;
    }

    /// <summary>A relationship from a column of one table to a column of another.</summary>
    public class SingleColumnRelationship : Relationship
    {
        public Column FromColumn { get; set; }
        public Column ToColumn { get; set; }
    }
}
