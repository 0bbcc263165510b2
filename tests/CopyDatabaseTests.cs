/*
 * Tests CCOPYDATABASE, which copies schema objects from a source database to a destination through
 * SMO: tables, columns, keys, indexes, checks, defaults, user-defined types, foreign keys and
 * views. Each test runs T-SQL on one or both databases, runs the copy through Copy, and compares
 * SMO scripts of the destination's objects with the expected statements. Copy captures what the
 * copy traced as warnings and asserts success. It reports a failure through the message in the
 * FAILINFO it passed in.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Management.Smo;
using MLCore;
using Xunit;

// Trace's listeners are shared: the CCOPYDATABASE tests stay in this one class.
public class CopyDatabaseTests
{
    /// <summary>
    /// The same text is both the statement that creates the table and the script SMO is expected to
    /// produce for the copy, including the identity seed 1 and step 2.
    /// </summary>
    private const string CUSTOMER = "CREATE TABLE [dbo].[Customer] ([Id] int IDENTITY(1, 2) NOT NULL, [Name] nvarchar(50) NULL, CONSTRAINT [PK_Customer] PRIMARY KEY ([Id]), INDEX [IX_Name] ([Name], [Id]))";
    private readonly Server mServer = new Server("local");
    private readonly Database mSource;
    private readonly Database mDest;

    public CopyDatabaseTests()
    {
        mSource = new Database(mServer, "Source");
        mDest = new Database(mServer, "Dest");
    }

    private static void Run(Database pDatabase, params string[] sStatements)
    {
        StringCollection statements = new StringCollection();
        statements.AddRange(sStatements);
        pDatabase.ExecuteNonQuery(statements);
    }

    private static string Script(SmoObject pObject)
    {
        // The primary key and index options make the script include them, so it can match
        // CUSTOMER's layout.
        return pObject.Script(new ScriptingOptions { DriPrimaryKey = true, DriIndexes = true })[0];
    }

    // Runs the copy as a caller does; answers the warnings it traced.
    private unsafe string Copy()
    {
        StringWriter warnings = new StringWriter();
        TextWriterTraceListener listener = new TextWriterTraceListener(warnings);
        // The struct starts zeroed, and its message is only turned into a string for the assertion
        // text.
        FAILINFO fail = default;
        Trace.Listeners.Add(listener);
        try
        {
            // The copier is disposed before the listener is removed, so anything traced while it
            // is disposed is still captured.
            using (CCOPYDATABASE copy = new CCOPYDATABASE(mServer, mSource, mDest))
            {
                Assert.True(copy.CopyDatabase(&fail), new string(fail.szMessage));
            }
        }
        finally
        {
            // Removing the listener in finally keeps a failed assertion from leaving it attached
            // to the shared Trace listeners for later tests.
            Trace.Listeners.Remove(listener);
        }
        // Flushing after removal pushes any buffered text into the StringWriter before it is read.
        listener.Flush();
        return warnings.ToString();
    }

    [Fact]
    public void CreatesAMissingTable_WithItsColumnsPrimaryKeyAndIndexes()
    {
        Run(mSource, CUSTOMER);
        Copy();
        Assert.Equal(CUSTOMER, Script(mDest.Tables["Customer", "dbo"]));
    }

    [Fact]
    public void AddsTheMissingColumnsToATableAlreadyThere_AndKeepsItsOwn()
    {
        Run(mSource, CUSTOMER);
        Run(mDest, "CREATE TABLE [dbo].[Customer] ([Id] bigint NOT NULL, [Note] text NULL)");
        Copy();
        // The existing bigint Id and Note are kept. Name and IX_Name are added, but no primary key
        // or identity, because Id already existed.
        Assert.Equal("CREATE TABLE [dbo].[Customer] ([Id] bigint NOT NULL, [Note] text NULL, [Name] nvarchar(50) NULL, INDEX [IX_Name] ([Name], [Id]))", Script(mDest.Tables["Customer", "dbo"]));
    }

    [Fact]
    public void CopiesUserDefinedDataTypes()
    {
        string phone = "CREATE TYPE [dbo].[Phone] FROM varchar(20) NOT NULL";
        Run(mSource, phone, "CREATE TABLE [dbo].[Customer] ([Phone] [dbo].[Phone] NULL)");
        Copy();
        Assert.Equal(phone, Script(mDest.UserDefinedDataTypes["Phone"]));
    }

    [Fact]
    public void CopiesChecksAndDefaults_AndKeepsADefaultThatHasText()
    {
        string check = "ALTER TABLE [dbo].[Order] ADD CONSTRAINT [CK_Total] CHECK ([Total] >= 0)";
        Run(mSource, "CREATE TABLE [dbo].[Order] ([Total] int NULL, [Status] char(1) NULL)", check,
            "ALTER TABLE [dbo].[Order] ADD CONSTRAINT [DF_Total] DEFAULT ((0)) FOR [Total]",
            "ALTER TABLE [dbo].[Order] ADD CONSTRAINT [DF_Status] DEFAULT ('N') FOR [Status]");
        Run(mDest, "CREATE TABLE [dbo].[Order] ([Status] char(1) NULL)",
            "ALTER TABLE [dbo].[Order] ADD CONSTRAINT [DF_Order_Status] DEFAULT ('O') FOR [Status]");
        Copy();
        Table order = mDest.Tables["Order", "dbo"];
        Assert.Equal(check, Script(order.Checks["CK_Total"]));
        // The missing Total column gets the source's default. Status keeps the destination's 'O'
        // and not the source's 'N'.
        Assert.Equal("(0)", order.Columns["Total"].DefaultConstraint.Text);
        Assert.Equal("'O'", order.Columns["Status"].DefaultConstraint.Text);
    }

    [Fact]
    public void AddsMissingIndexesAndForeignKeys_NoneTwice()
    {
        string index = "CREATE INDEX [IX_Customer] ON [dbo].[Order] ([CustomerId])";
        string foreignKey = "ALTER TABLE [dbo].[Order] ADD CONSTRAINT [FK_Customer] FOREIGN KEY ([CustomerId]) REFERENCES [dbo].[Customer] ([Id])";
        string[] tables = { CUSTOMER, "CREATE TABLE [dbo].[Order] ([CustomerId] int NOT NULL)" };
        Run(mSource, tables);
        Run(mSource, index, foreignKey);
        Run(mDest, tables);
        Copy();
        // A second copy must add nothing, and Single throws if an index or foreign key appears
        // twice.
        Copy();
        Table order = mDest.Tables["Order", "dbo"];
        Assert.Equal(index, Script(order.Indexes.Single()));
        Assert.Equal(foreignKey, Script(order.ForeignKeys.Single()));
    }

    [Fact]
    public void CopiesViewsAfterWhatTheyName_AndWarnsOfAnEncryptedView()
    {
        string totals = "CREATE VIEW [dbo].[Totals] AS SELECT SUM([Total]) AS [Sum] FROM [dbo].[Orders]";
        Run(mSource, "CREATE TABLE [dbo].[Order] ([Total] int NULL)", "CREATE VIEW [dbo].[Orders] AS SELECT [Total] FROM [dbo].[Order]", totals,
            "CREATE VIEW [dbo].[Secret] WITH ENCRYPTION AS SELECT [Total] FROM [dbo].[Order]");
        string warnings = Copy();
        // Totals selects from Orders, so it can only be created after it. The encrypted Secret is
        // left out.
        Assert.Equal(new[] { "Orders", "Totals" }, mDest.Views.Select(v => v.Name));
        Assert.Equal(totals, Script(mDest.Views["Totals", "dbo"]));
        Assert.Contains("Secret is encrypted and was not copied.", warnings);
    }

    [Fact]
    public void LeavesSystemTablesAndTablesNamedCb()
    {
        Run(mSource, "CREATE TABLE [sys].[Internal] ([Id] int NULL)", "CREATE TABLE [dbo].[cbCache] ([Id] int NULL)",
            "CREATE TABLE [dbo].[CBOrder] ([Id] int NULL)");
        Copy();
        // cbCache is left while CBOrder is copied, so the cb match depends on case. The sys schema
        // table is skipped.
        Assert.Equal(new[] { "CBOrder" }, mDest.Tables.Select(t => t.Name));
    }

    [Fact]
    public void WarnsOfATableThatCannotBeCreated_AndGoesOn()
    {
        Run(mSource, CUSTOMER, "CREATE TABLE [dbo].[Order] ([Id] int NULL)");
        // A view already named Customer in the destination blocks creating that table. The copy
        // warns and still creates Order.
        Run(mDest, "CREATE TABLE [dbo].[Client] ([Id] int NULL)", "CREATE VIEW [dbo].[Customer] AS SELECT [Id] FROM [dbo].[Client]");
        Assert.Contains("Customer could not be copied.", Copy());
        Assert.NotNull(mDest.Tables["Order", "dbo"]);
    }

    [Fact]
    public unsafe void FillsTheCallersFailInfo_WhenTheCopyFails()
    {
        FAILINFO fail = default;
        Assert.False(new CCOPYDATABASE(mServer, mSource, null).CopyDatabase(&fail));
        // A null destination fails before anything is copied and sets this code.
        Assert.Equal(CCOPYDATABASE.ERROR_NO_DATABASE, fail.nCode);
        // Constraint names are unique in a schema: the source's check clashes with another table's.
        Run(mSource, "CREATE TABLE [dbo].[Order] ([Total] int NULL)", "ALTER TABLE [dbo].[Order] ADD CONSTRAINT [CK_Positive] CHECK ([Total] > 0)");
        Run(mDest, "CREATE TABLE [dbo].[Item] ([Price] int NULL)", "ALTER TABLE [dbo].[Item] ADD CONSTRAINT [CK_Positive] CHECK ([Price] > 0)");
        // The same fail struct is reused, so its code and message are overwritten by this second
        // failure.
        Assert.False(new CCOPYDATABASE(mServer, mSource, mDest).CopyDatabase(&fail));
        Assert.Equal(CCOPYDATABASE.ERROR_COPY, fail.nCode);
        Assert.Contains("[CK_Positive]", new string(fail.szMessage));
    }
}
