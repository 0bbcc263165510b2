// Stand-in for SQL Server Management Objects and the SQL Server behind them, which can't be had here.
// A Database keeps its objects in memory; ExecuteNonQuery runs a small T-SQL subset on them, and
// Script returns statements of that subset. Only the members that CCOPYDATABASE calls are here.
// CREATE TABLE takes its indexes inline (INDEX [i] ([c], ...)), so a table's script is one statement.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.SqlServer.Management.Smo;

// Nothing here asks a server or a database for its name, so neither keeps it.
public class Server
{
    /// <summary>
    /// The name is dropped and nothing connects, whereas SMO's Server(name) stands for the instance
    /// it connects to.
    /// </summary>
    public Server(string name) { }
}

// Options that the stand-in has no use for are plain properties.
public class ScriptingOptions
{
    public bool NoCollation { get; set; }
    public bool WithDependencies { get; set; }
    public bool IncludeIfNotExists { get; set; }
    public bool ExtendedProperties { get; set; }
    public bool ContinueScriptingOnError { get; set; }
    public bool ChangeTracking { get; set; }
    public bool DriPrimaryKey { get; set; }
    public bool DriIndexes { get; set; }
    public bool Bindings { get; set; }
}

// Answers null for a name it doesn't hold, and enumerates in the order the objects were created.
public class SmoCollection<T> : List<T> where T : SmoObject
{
    public T this[string name] => Find(o => SmoObject.Same(o.Name, name));
    public T this[string name, string schema] => Find(o => SmoObject.Same(o.Name, name) && SmoObject.Same(o.Schema, schema));
}

public class TableCollection : SmoCollection<Table> { }

public class ColumnCollection : SmoCollection<Column> { }

public class UrnCollection : List<SmoObject> { }

public class DataType
{
    private readonly string mName;

    internal DataType(string name) => mName = name;

    public override string ToString() => mName;
}

public abstract class SmoObject
{
    internal SmoObject(Database database, string schema, string name) => (Database, Schema, Name) = (database, schema, name);

    internal SmoObject(Table owner, string name) : this(owner.Database, owner.Schema, name) => Owner = owner;

    public string Name { get; }
    public string Schema { get; }
    // An object is its own URN here: the scripter scripts what it is handed.
    public SmoObject Urn => this;
    internal Database Database { get; }
    internal Table Owner { get; }
    internal string Ref => $"[{Schema}].[{Name}]";
    // The function that IncludeIfNotExists's guard asks; null where the object has no such guard.
    internal virtual string Guard => "OBJECT_ID";

    internal abstract string CreateText(ScriptingOptions options);

    internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public StringCollection Script() => Script(new ScriptingOptions());

    public StringCollection Script(ScriptingOptions options)
    {
        if (this is View { IsEncrypted: true })
        {
            throw new InvalidOperationException($"The text of {Ref} is encrypted and can't be scripted.");
        }
        string text = CreateText(options);
        return new StringCollection { options.IncludeIfNotExists && Guard != null ? $"IF {Guard}(N'{Ref}') IS NULL {text}" : text };
    }
}

public class UserDefinedDataType : SmoObject
{
    private readonly string mDefinition;

    internal UserDefinedDataType(Database database, string schema, string name, string definition) : base(database, schema, name) => mDefinition = definition;

    internal override string Guard => "TYPE_ID";

    internal override string CreateText(ScriptingOptions options) => $"CREATE TYPE {Ref} FROM {mDefinition}";
}

public class View : SmoObject
{
    private readonly string mSelect;

    internal View(Database database, string schema, string name, bool encrypted, string select) : base(database, schema, name) => (IsEncrypted, mSelect) = (encrypted, select);

    public bool IsEncrypted { get; }
    /// <summary>
    /// Decided by schema alone, so only [sys] counts, whereas SMO reads IsSystemObject from the
    /// server's metadata.
    /// </summary>
    public bool IsSystemObject => Same(Schema, "sys");

    internal override string CreateText(ScriptingOptions options) => $"CREATE VIEW {Ref}{(IsEncrypted ? " WITH ENCRYPTION" : "")} AS {mSelect}";
}

public class Table : SmoObject
{
    internal Table(Database database, string schema, string name) : base(database, schema, name) { }

    public ColumnCollection Columns { get; } = new ColumnCollection();
    public SmoCollection<Index> Indexes { get; } = new SmoCollection<Index>();
    public SmoCollection<ForeignKey> ForeignKeys { get; } = new SmoCollection<ForeignKey>();
    public SmoCollection<Check> Checks { get; } = new SmoCollection<Check>();
    public bool IsSystemObject => Same(Schema, "sys");
    internal Index PrimaryKey { get; set; }

    internal override string CreateText(ScriptingOptions options)
    {
        List<string> parts = Columns.Select(c => c.Definition).ToList();
        if (options.DriPrimaryKey && PrimaryKey != null)
        {
            parts.Add($"CONSTRAINT [{PrimaryKey.Name}] PRIMARY KEY ({PrimaryKey.ColumnList})");
        }
        if (options.DriIndexes)
        {
            parts.AddRange(Indexes.Select(i => $"INDEX [{i.Name}] ({i.ColumnList})"));
        }
        return $"CREATE TABLE {Ref} ({string.Join(", ", parts)})";
    }

    // Sends the columns added to Columns since the table was read to the server.
    public void Alter()
    {
        // Other changes, such as Nullable on an existing column, are not sent, unlike SMO's Alter,
        // which scripts each pending change.
        StringCollection script = new StringCollection();
        script.AddRange(Columns.Where(c => !c.Existing).Select(c => c.CreateText(null)).ToArray());
        Columns.RemoveAll(c => !c.Existing);
        Database.ExecuteNonQuery(script);
    }
}

public class Column : SmoObject
{
    public Column(Table parent, string name, DataType dataType) : base(parent, name) => DataType = dataType;

    public DataType DataType { get; }
    public bool Nullable { get; set; } = true;
    public bool Identity { get; set; }
    public long IdentitySeed { get; set; }
    public long IdentityIncrement { get; set; }
    public DefaultConstraint DefaultConstraint { get; internal set; }
    public string Collation { get; set; }
    public bool Computed { get; set; }
    public string ComputedText { get; set; }
    public string Default { get; set; }
    public string DefaultSchema { get; set; }
    public bool IsPersisted { get; set; }
    public bool NotForReplication { get; set; }
    public bool RowGuidCol { get; set; }
    public string Rule { get; set; }
    public string RuleSchema { get; set; }
    // True once the server holds the column.
    internal bool Existing { get; set; }
    internal override string Guard => null;
    /// <summary>
    /// Collation, Computed, Default, Rule, RowGuidCol and the other settable properties are left
    /// out of the definition, whereas SMO writes them into a column's script.
    /// </summary>
    internal string Definition => $"[{Name}] {DataType}{(Identity ? $" IDENTITY({IdentitySeed}, {IdentityIncrement})" : "")}{(Nullable ? " NULL" : " NOT NULL")}";

    internal override string CreateText(ScriptingOptions options) => $"ALTER TABLE {Owner.Ref} ADD {Definition}";
}

public class Index : SmoObject
{
    internal Index(Table owner, string name, string columnList) : base(owner, name) => ColumnList = columnList;

    internal string ColumnList { get; }
    internal override string Guard => null;

    internal override string CreateText(ScriptingOptions options) => $"CREATE INDEX [{Name}] ON {Owner.Ref} ({ColumnList})";
}

// What ALTER TABLE ... ADD CONSTRAINT [name] <definition> made.
public abstract class Constraint : SmoObject
{
    private readonly string mDefinition;

    internal Constraint(Table owner, string name, string definition) : base(owner, name) => mDefinition = definition;

    internal override string CreateText(ScriptingOptions options) => $"ALTER TABLE {Owner.Ref} ADD CONSTRAINT [{Name}] {mDefinition}";
}

public class Check : Constraint
{
    internal Check(Table owner, string name, string definition) : base(owner, name, definition) { }
}

public class ForeignKey : Constraint
{
    internal ForeignKey(Table owner, string name, string definition) : base(owner, name, definition) { }
}

public class DefaultConstraint : Constraint
{
    internal DefaultConstraint(Table owner, string name, string definition, string text) : base(owner, name, definition) => Text = text;

    public string Text { get; }
}

public class Database
{
    private const string NamePattern = @"\[([^\]]+)\]", RefPattern = NamePattern + @"\." + NamePattern;
    private const string BuiltInType = @"^(bit|tinyint|smallint|int|bigint|decimal|numeric|money|float|real|date|time|datetime2?|char|varchar|nchar|nvarchar|binary|varbinary|text|ntext|uniqueidentifier|xml)(\((\d+|max)(, ?\d+)?\))?$";

    /// <summary>
    /// Parent and name are ignored and the database starts empty in memory, whereas SMO's
    /// Database(server, name) stands for a database of that name on that server.
    /// </summary>
    public Database(Server parent, string name) { }

    public TableCollection Tables { get; } = new TableCollection();
    public SmoCollection<View> Views { get; } = new SmoCollection<View>();
    public SmoCollection<UserDefinedDataType> UserDefinedDataTypes { get; } = new SmoCollection<UserDefinedDataType>();

    public void ExecuteNonQuery(StringCollection sqlCommands)
    {
        foreach (string sql in sqlCommands)
        {
            Execute(sql.Trim());
        }
    }

    private void Execute(string sql)
    {
        string[] g, e;
        if (Is(sql, $@"^IF (OBJECT|TYPE)_ID\(N'{RefPattern}'\) IS NULL (.+)$", out g))
        {
            if (Find(g[2], g[3], g[1] == "TYPE" ? UserDefinedDataTypes : Objects()) == null)
            {
                Execute(g[4]);
            }
        }
        else if (Is(sql, $@"^CREATE TYPE {RefPattern} FROM (.+?)( NOT NULL)?$", out g))
        {
            UserDefinedDataTypes.Add(New(new UserDefinedDataType(this, g[1], g[2], Type(g[3]) + g[4]), UserDefinedDataTypes));
        }
        else if (Is(sql, $@"^CREATE TABLE {RefPattern} \((.+)\)$", out g))
        {
            Table table = new Table(this, g[1], g[2]);
            foreach (string part in Split(g[3]))
            {
                if (Is(part, $@"^CONSTRAINT {NamePattern} PRIMARY KEY \((.+)\)$", out e))
                {
                    table.PrimaryKey = New(new Index(table, e[1], Columns(table, e[2])), Objects());
                }
                else if (Is(part, $@"^INDEX {NamePattern} \((.+)\)$", out e))
                {
                    table.Indexes.Add(New(new Index(table, e[1], Columns(table, e[2])), table.Indexes));
                }
                else
                {
                    table.Columns.Add(New(ColumnOf(table, part), table.Columns));
                }
            }
            Tables.Add(New(table, Objects()));
        }
        else if (Is(sql, $@"^ALTER TABLE {RefPattern} ADD (.+)$", out g))
        {
            Table table = TableOf(g[1], g[2]);
            if (!Is(g[3], $@"^CONSTRAINT {NamePattern} (CHECK \(.+\)|FOREIGN KEY \((.+?)\) REFERENCES {RefPattern} \((.+)\)|DEFAULT \((.+)\) FOR {NamePattern})$", out e))
            {
                table.Columns.Add(New(ColumnOf(table, g[3]), table.Columns));
            }
            else if (e[3] != "")
            {
                Columns(table, e[3]);
                Columns(TableOf(e[4], e[5]), e[6]);
                table.ForeignKeys.Add(New(new ForeignKey(table, e[1], e[2]), Objects()));
            }
            else if (e[8] != "")
            {
                Column column = table.Columns[e[8]] ?? throw new InvalidOperationException($"Invalid column name [{e[8]}] in {table.Ref}.");
                if (column.DefaultConstraint != null)
                {
                    throw new InvalidOperationException($"Column [{e[8]}] in {table.Ref} already has a DEFAULT bound to it.");
                }
                column.DefaultConstraint = New(new DefaultConstraint(table, e[1], e[2], e[7]), Objects());
            }
            else
            {
                table.Checks.Add(New(new Check(table, e[1], e[2]), Objects()));
            }
        }
        else if (Is(sql, $@"^CREATE INDEX {NamePattern} ON {RefPattern} \((.+)\)$", out g))
        {
            Table table = TableOf(g[2], g[3]);
            table.Indexes.Add(New(new Index(table, g[1], Columns(table, g[4])), table.Indexes));
        }
        else if (Is(sql, $@"^CREATE VIEW {RefPattern}( WITH ENCRYPTION)? AS (.+)$", out g))
        {
            foreach (Match name in Regex.Matches(g[4], RefPattern))
            {
                if (Find(name.Groups[1].Value, name.Groups[2].Value, Tables.Concat<SmoObject>(Views)) == null)
                {
                    throw new InvalidOperationException($"Invalid object name {name.Value}.");
                }
            }
            Views.Add(New(new View(this, g[1], g[2], g[3] != "", g[4]), Objects()));
        }
        else
        {
            throw new InvalidOperationException("Incorrect syntax: " + sql);
        }
    }

    // The tables, types and views that an object's text names as [schema].[name].
    internal IEnumerable<SmoObject> References(SmoObject item)
    {
        IEnumerable<SmoObject> named = Tables.Concat<SmoObject>(Views).Concat(UserDefinedDataTypes);
        return Regex.Matches(item.CreateText(new ScriptingOptions()), RefPattern)
            .Select(m => Find(m.Groups[1].Value, m.Groups[2].Value, named))
            .Where(o => o != null && o != item);
    }

    // What OBJECT_ID finds: tables, views and constraints.
    private IEnumerable<SmoObject> Objects()
    {
        IEnumerable<SmoObject> constraints = Tables.SelectMany(t => t.Checks.Concat<SmoObject>(t.ForeignKeys)
            .Append(t.PrimaryKey).Concat(t.Columns.Select(c => c.DefaultConstraint)));
        return Tables.Concat<SmoObject>(Views).Concat(constraints).Where(o => o != null);
    }

    private static T Find<T>(string schema, string name, IEnumerable<T> objects) where T : SmoObject
    {
        return objects.FirstOrDefault(o => SmoObject.Same(o.Schema, schema) && SmoObject.Same(o.Name, name));
    }

    private static T New<T>(T item, IEnumerable<SmoObject> existing) where T : SmoObject
    {
        if (Find(item.Schema, item.Name, existing) != null)
        {
            throw new InvalidOperationException($"There is already an object named [{item.Name}] in {item.Owner?.Ref ?? "the database"}.");
        }
        return item;
    }

    private Table TableOf(string schema, string name)
    {
        return Tables[name, schema] ?? throw new InvalidOperationException($"Cannot find the table [{schema}].[{name}].");
    }

    private static string Columns(Table table, string list)
    {
        foreach (Match name in Regex.Matches(list, NamePattern))
        {
            if (table.Columns[name.Groups[1].Value] == null)
            {
                throw new InvalidOperationException($"Invalid column name {name.Value} in {table.Ref}.");
            }
        }
        return list;
    }

    private Column ColumnOf(Table table, string definition)
    {
        if (!Is(definition, $@"^{NamePattern} (.+?)( IDENTITY\((\d+), ?(\d+)\))?( NOT NULL| NULL)?$", out string[] g))
        {
            throw new InvalidOperationException("Incorrect syntax: " + definition);
        }
        long.TryParse(g[4], out long seed);
        long.TryParse(g[5], out long increment);
        return new Column(table, g[1], new DataType(Type(g[2])))
        {
            Identity = g[3] != "", IdentitySeed = seed, IdentityIncrement = increment, Nullable = g[6] != " NOT NULL", Existing = true
        };
    }

    // A built-in type, or a user-defined one written [schema].[name].
    private string Type(string type)
    {
        if (Is(type, $"^{RefPattern}$", out string[] g) ? UserDefinedDataTypes[g[2], g[1]] == null : !Regex.IsMatch(type, BuiltInType, RegexOptions.IgnoreCase))
        {
            throw new InvalidOperationException($"Cannot find data type {type}.");
        }
        return type;
    }

    // Splits a list at the commas that stand outside parentheses.
    private static IEnumerable<string> Split(string list)
    {
        int depth = 0, start = 0;
        for (int i = 0; i <= list.Length; i++)
        {
            if (i == list.Length || (list[i] == ',' && depth == 0))
            {
                yield return list.Substring(start, i - start).Trim();
                start = i + 1;
            }
            else if (list[i] == '(')
            {
                depth++;
            }
            else if (list[i] == ')')
            {
                depth--;
            }
        }
    }

    private static bool Is(string text, string pattern, out string[] groups)
    {
        Match match = Regex.Match(text, pattern, RegexOptions.Singleline);
        groups = match.Groups.Cast<Group>().Select(group => group.Value).ToArray();
        return match.Success;
    }
}

public class Scripter
{
    // The objects handed to it are scripted from the database that holds them.
    public Scripter(Server server) { }

    public ScriptingOptions Options { get; set; } = new ScriptingOptions();

    // Each object's dependencies come before it; parents is what CCOPYDATABASE asks for.
    public DependencyTree DiscoverDependencies(UrnCollection urns, bool parents)
    {
        // parents is ignored, so false also gives this references-first order, whereas in SMO
        // false walks the objects that depend on the given ones.
        DependencyTree tree = new DependencyTree();
        foreach (SmoObject urn in urns)
        {
            tree.Add(urn);
        }
        return tree;
    }

    public StringCollection Script(UrnCollection urns)
    {
        StringCollection script = new StringCollection();
        foreach (SmoObject urn in urns)
        {
            script.Add(urn.Script(Options)[0]);
        }
        return script;
    }
}

public class DependencyTree
{
    internal List<SmoObject> Ordered { get; } = new List<SmoObject>();

    internal void Add(SmoObject item)
    {
        if (!Ordered.Contains(item))
        {
            foreach (SmoObject reference in item.Database.References(item))
            {
                Add(reference);
            }
            Ordered.Add(item);
        }
    }
}

public class DependencyWalker
{
    public DependencyCollection WalkDependencies(DependencyTree tree)
    {
        DependencyCollection nodes = new DependencyCollection();
        nodes.AddRange(tree.Ordered.Select(o => new DependencyCollectionNode { Urn = o }));
        return nodes;
    }
}

public class DependencyCollection : List<DependencyCollectionNode> { }

public class DependencyCollectionNode
{
    public SmoObject Urn { get; internal set; }
}
