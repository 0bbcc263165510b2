/*
 * Copies schema objects from a source SQL Server database into a destination database through SMO.
 * A table missing at the destination is scripted from the source and executed there. A table that
 * already exists only gets the source columns it lacks. Indexes and foreign keys are found by
 * walking every non-system source table and are handed one at a time to CopyElemIndex and
 * CopyElemForeignKey. User-defined data types, check constraints and default constraints are
 * scripted from the source and run against mpDatabaseDest, and a URN list can be expanded into
 * dependency order before it is scripted. Dispose(true) delegates cleanup to ReleaseResources.
 */
using MLCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using Microsoft.SqlServer.Management.Smo;

public partial class CCOPYDATABASE : IDisposable
{
    /// <summary>
    /// Either creates the destination copy of a source table or, if one already exists, adds the
    /// source columns it is missing. Existing destination columns are never changed or dropped.
    /// </summary>
    private void CopyElemTable(Table pTableSrc)
    {
        // System tables are never copied.
        if (pTableSrc.IsSystemObject)
        {
            return;
        }
        // The lookup is by both name and schema, so a table with the same name under another
        // schema counts as absent.
        Table tableDest = mpDatabaseDest.Tables[pTableSrc.Name, pTableSrc.Schema];
        if (tableDest == null)
        {
            // IncludeIfNotExists guards each scripted statement, so objects pulled in by
            // WithDependencies that already exist at the destination do not make the batch fail.
            // Primary keys and indexes are scripted together with the table.
            ScriptingOptions options = new ScriptingOptions();

            options.NoCollation = true;
            options.WithDependencies = true;
            options.IncludeIfNotExists = true;
            options.ExtendedProperties = false;
            options.ContinueScriptingOnError = true;
            options.ChangeTracking = true;
            options.DriPrimaryKey = true;
            options.DriIndexes = true;
            StringCollection creationTableScript = pTableSrc.Script(options);
            mpDatabaseDest.ExecuteNonQuery(creationTableScript);
            // The collection is read again to confirm the script really created the table. Because
            // ContinueScriptingOnError is set, a bad script may finish without throwing. Only
            // confirmed tables are added to mpTables.
            if (mpDatabaseDest.Tables[pTableSrc.Name, pTableSrc.Schema] == null)
            {
                SetWarningMsg(pTableSrc.Name, false);
            }
            else
            {
                this.mpTables.Add(pTableSrc);
            }
        }
        else
        {
            // This loop is the expanded form of a foreach over the source columns, with explicit
            // disposal of the enumerator.
            IEnumerator enumerator;
            Table tableToAlter;
            Column sourceColumn;
            enumerator = pTableSrc.Columns.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    sourceColumn = (Column)enumerator.Current;
                    tableToAlter = mpDatabaseDest.Tables[pTableSrc.Name, pTableSrc.Schema];
                    // Column names are compared with ordinal, case-sensitive string equality. A
                    // source column "Id" therefore does not match an existing destination column
                    // "ID".
                    if (this.ExistColumn(sourceColumn.Name, tableToAlter.Columns) == 0)
                    {
                        // The new column gets the source's data type and the identity, computed,
                        // default, rule and nullability settings. Other column properties keep
                        // their SMO defaults.
                        Column newColumn = new Column(tableToAlter, sourceColumn.Name, sourceColumn.DataType);
                        newColumn.Collation = sourceColumn.Collation;
                        newColumn.Computed = sourceColumn.Computed;
                        newColumn.ComputedText = sourceColumn.ComputedText;
                        newColumn.Identity = sourceColumn.Identity;
                        newColumn.Default = sourceColumn.Default;
                        newColumn.DefaultSchema = sourceColumn.DefaultSchema;
                        newColumn.IdentityIncrement = sourceColumn.IdentityIncrement;
                        newColumn.IdentitySeed = sourceColumn.IdentitySeed;
                        newColumn.IsPersisted = sourceColumn.IsPersisted;
                        newColumn.NotForReplication = sourceColumn.NotForReplication;
                        newColumn.Nullable = sourceColumn.Nullable;
                        newColumn.RowGuidCol = sourceColumn.RowGuidCol;
                        newColumn.Rule = sourceColumn.Rule;
                        newColumn.RuleSchema = sourceColumn.RuleSchema;
                        tableToAlter.Columns.Add(newColumn);
                        // Alter runs once per added column, so each column goes out as its own
                        // ALTER. If one fails, the exception leaves the loop, and the columns
                        // added before it stay applied.
                        tableToAlter.Alter();
                    }
                }
            }
            finally
            {
                IDisposable disposable = enumerator as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Scripts one user-defined data type from the source by name and runs the script on the
    /// destination. Bindings adds any rule or default bound to the type.
    /// </summary>
    private void CopyElemDataType(string pName)
    {
        ScriptingOptions options;
        UserDefinedDataType sourceObject = mpDatabaseSrc.UserDefinedDataTypes[pName];
        StringCollection creationScript = null;
        options = new ScriptingOptions();
        options.Bindings = true;
        options.IncludeIfNotExists = true;
        options.WithDependencies = true;
        options.ExtendedProperties = false;
        options.ContinueScriptingOnError = true;
        creationScript = sourceObject.Script(options);
        mpDatabaseDest.ExecuteNonQuery(creationScript);
    }

    /// <summary>
    /// Walks every index of every non-system source table. Each index is passed with its source
    /// table, so the destination table can be located by name and schema.
    /// </summary>
    private void CopyIndexes()
    {
        TableCollection tables = mpDatabaseSrc.Tables;
        IEnumerator enumerator;
        IEnumerator enumerator2 = tables.GetEnumerator();
        try
        {
            while (enumerator2.MoveNext())
            {
                Table current = (Table)enumerator2.Current;
                if (!current.IsSystemObject)
                {
                    enumerator = current.Indexes.GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            Microsoft.SqlServer.Management.Smo.Index index;
                            index = (Microsoft.SqlServer.Management.Smo.Index)enumerator.Current;
                            CopyElemIndex(index, current);
                        }
                    }
                    finally
                    {
                        IDisposable disposable = enumerator as IDisposable;
                        if (disposable != null)
                        {
                            disposable.Dispose();
                        }
                    }
                }
            }
        }
        finally
        {
            IDisposable disposable2 = enumerator2 as IDisposable;
            if (disposable2 != null)
            {
                disposable2.Dispose();
            }
        }
    }

    /// <summary>
    /// Walks every foreign key of every non-system source table. The referenced tables must already
    /// exist at the destination for the scripts to succeed.
    /// </summary>
    private void CopyForeignKeys()
    {
        TableCollection tables = mpDatabaseSrc.Tables;
        IEnumerator enumerator;
        IEnumerator enumerator2 = tables.GetEnumerator();
        try
        {
            while (enumerator2.MoveNext())
            {
                Table current = (Table)enumerator2.Current;
                if (!current.IsSystemObject)
                {
                    enumerator = current.ForeignKeys.GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            ForeignKey foreignKey;
                            foreignKey = (ForeignKey)enumerator.Current;
                            CopyElemForeignKey(foreignKey, current);
                        }
                    }
                    finally
                    {
                        IDisposable disposable = enumerator as IDisposable;
                        if (disposable != null)
                        {
                            disposable.Dispose();
                        }
                    }
                }
            }
        }
        finally
        {
            IDisposable disposable2 = enumerator2 as IDisposable;
            if (disposable2 != null)
            {
                disposable2.Dispose();
            }
        }
    }

    /// <summary>
    /// Creates the check constraint only if the destination table has none with the same name. The
    /// destination table must exist, because the indexer result is dereferenced directly. The
    /// script uses default options, without an IF NOT EXISTS guard.
    /// </summary>
    private void CopyElemCheck(Check pCheckSrc, Table pTableSrc)
    {
        StringCollection creationScript = null;
        if (mpDatabaseDest.Tables[pTableSrc.Name, pTableSrc.Schema].Checks[pCheckSrc.Name] == null)
        {
            creationScript = pCheckSrc.Script();
            mpDatabaseDest.ExecuteNonQuery(creationScript);
        }
    }

    /// <summary>
    /// True only for names of at least two characters that begin with lowercase "cb". For example,
    /// "cbUsers" gives true and "CbUsers" gives false. The length test keeps Substring from
    /// throwing on a name such as "c".
    /// </summary>
    private bool IsSystemTable(string sNameTable)
    {
        return sNameTable.Length >= 2 && sNameTable.Substring(0, 2) == "cb";
    }

    /// <summary>
    /// An empty collection does nothing. Otherwise the scripter, bound to the source server,
    /// discovers the parent dependencies of the given URNs. The walker flattens them into creation
    /// order, and the whole ordered list is scripted and executed on the destination in one call.
    /// </summary>
    private void ExecuteScriptWithDependencies(UrnCollection oUrnCol)
    {
        Scripter scripter = null;
        DependencyTree tree;
        DependencyWalker walker = null;
        DependencyCollection dependencies = null;
        UrnCollection urns = null;
        IEnumerator enumerator = null;
        DependencyCollectionNode current;
        StringCollection commandCol = null;
        if (oUrnCol.Count > 0)
        {
            scripter = new Scripter(mpServerSrc);
            scripter.Options = new ScriptingOptions();
            scripter.Options.IncludeIfNotExists = true;
            scripter.Options.ExtendedProperties = false;
            scripter.Options.ContinueScriptingOnError = true;
            // Passing true discovers parents, the objects the given URNs depend on, so those are
            // created first.
            tree = scripter.DiscoverDependencies(oUrnCol, true);
            walker = new DependencyWalker();
            dependencies = walker.WalkDependencies(tree);
            urns = new UrnCollection();
            enumerator = dependencies.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    current = (DependencyCollectionNode)enumerator.Current;
                    urns.Add(current.Urn);
                }
            }
            finally
            {
                IDisposable disposable = enumerator as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
            commandCol = scripter.Script(urns);
            mpDatabaseDest.ExecuteNonQuery(commandCol);
        }
    }

    /// <summary>
    /// Copies a default constraint onto the named destination column. Nothing happens if the column
    /// does not exist.
    /// </summary>
    private void CopyElemDefaultConstraint(DefaultConstraint pDefaultConstraintSrc, Table pTableDest, string pColumnName)
    {
        ScriptingOptions options = null;
        DefaultConstraint constraint;
        StringCollection creationScript = null;
        Column column = pTableDest.Columns[pColumnName];
        if (column != null)
        {
            constraint = column.DefaultConstraint;
            // A destination default that already has text is kept. An empty one is replaced by the
            // source script.
            if ((constraint != null) && (constraint.Text.Length != 0))
            {
                return;
            }
            options = new ScriptingOptions();
            options.IncludeIfNotExists = true;
            options.ExtendedProperties = false;
            options.ContinueScriptingOnError = true;
            creationScript = pDefaultConstraintSrc.Script(options);
            mpDatabaseDest.ExecuteNonQuery(creationScript);
        }
    }

    /// <summary>
    /// Raises a warning with the flag set to true for each name in the collection.
    /// </summary>
    private void SetWarningsCryptedObjects(StringCollection oCryptedCol)
    {
        StringEnumerator enumerator = oCryptedCol.GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                string current;
                current = enumerator.Current;
                SetWarningMsg(current, true);
            }
        }
        finally
        {
            IDisposable disposable = enumerator as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns 1 when a column named pName is in the collection and 0 otherwise, using a linear
    /// scan with ordinal comparison. An empty collection returns 0.
    /// </summary>
    private int ExistColumn(string pName, ColumnCollection pColumns)
    {
        IEnumerator enumerator = null;
        IDisposable disposable;
        Column current = null;
        enumerator = pColumns.GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                current = (Column)enumerator.Current;
                if (current.Name == pName)
                {
                    return 1;
                }
            }
        }
        finally
        {
            disposable = enumerator as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Forwards to the three-argument overload with an empty string as the extra text.
    /// </summary>
    private unsafe void SetErrorMsg(short nCode, FAILINFO* pFail)
    {
        SetErrorMsg(nCode, pFail, "");
    }

    /// <summary>
    /// Managed resources are released only on an explicit Dispose, not from a finalizer path.
    /// </summary>
    protected virtual void Dispose(bool bDisposing)
    {
        if (bDisposing)
        {
            ReleaseResources();
        }
    }

    /// <summary>
    /// Finalization is suppressed because the cleanup has already run.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The server that ExecuteScriptWithDependencies scripts against. Its output is executed on
    /// mpDatabaseDest.
    /// </summary>
    private Server mpServerSrc;
    private Database mpDatabaseSrc;
    private Database mpDatabaseDest;
    /// <summary>
    /// Holds the source tables whose creation at the destination was confirmed by CopyElemTable.
    /// </summary>
    private List<Table> mpTables;
    private unsafe CSYNCMEMORYPROCESS* mpSyncMemoryProcess;
}
