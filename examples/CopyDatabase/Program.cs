// Copies a small source database's structure into a partly filled destination, in the SMO stand-in.
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using Microsoft.SqlServer.Management.Smo;
using MLCore;

class Program
{
    static unsafe void Main()
    {
        Server server = new Server("local");
        Database source = new Database(server, "Source");
        Database dest = new Database(server, "Dest");
        // The statements run in order because each one refers to earlier ones: the type, both
        // tables, a check, a default, a foreign key, a plain view and an encrypted view.
        Run(source,
            "CREATE TYPE [dbo].[Phone] FROM varchar(20) NOT NULL",
            "CREATE TABLE [dbo].[Customer] ([Id] int IDENTITY(1, 1) NOT NULL, [Phone] [dbo].[Phone] NULL, CONSTRAINT [PK_Customer] PRIMARY KEY ([Id]), INDEX [IX_Phone] ([Phone]))",
            "CREATE TABLE [dbo].[Order] ([CustomerId] int NOT NULL, [Total] decimal(10, 2) NULL)",
            "ALTER TABLE [dbo].[Order] ADD CONSTRAINT [CK_Total] CHECK ([Total] >= 0)",
            "ALTER TABLE [dbo].[Order] ADD CONSTRAINT [DF_Total] DEFAULT ((0)) FOR [Total]",
            "ALTER TABLE [dbo].[Order] ADD CONSTRAINT [FK_Customer] FOREIGN KEY ([CustomerId]) REFERENCES [dbo].[Customer] ([Id])",
            "CREATE VIEW [dbo].[Orders] AS SELECT [Phone], [Total] FROM [dbo].[Order] JOIN [dbo].[Customer] ON [CustomerId] = [Id]",
            "CREATE VIEW [dbo].[Secret] WITH ENCRYPTION AS SELECT [Phone] FROM [dbo].[Customer]");
        // The destination already has its own [dbo].[Order], with only a Note column, so the copy
        // meets a table that already stands there.
        Run(dest, "CREATE TABLE [dbo].[Order] ([Note] text NULL)");
        // Makes the Trace warnings written during the copy appear on the console.
        Trace.Listeners.Add(new ConsoleTraceListener());

        // Code 0 and an empty message; these stay as they are when the copy succeeds, because
        // CopyDatabase writes pFail only on its failure paths.
        FAILINFO fail = default;
        bool done;
        using (CCOPYDATABASE copy = new CCOPYDATABASE(server, source, dest))
        {
            done = copy.CopyDatabase(&fail);
        }
        // Adds primary keys and inline indexes to table scripts so the printout shows them.
        ScriptingOptions options = new ScriptingOptions { DriPrimaryKey = true, DriIndexes = true };
        // Prints types, tables and views, then each table's checks, foreign keys and defaults; the
        // Where drops the nulls from columns that have no default.
        foreach (SmoObject item in dest.UserDefinedDataTypes.Concat<SmoObject>(dest.Tables).Concat(dest.Views)
            .Concat(dest.Tables.SelectMany(t => t.Checks.Concat<SmoObject>(t.ForeignKeys).Concat(t.Columns.Select(c => c.DefaultConstraint))))
            .Where(o => o != null))
        {
            Console.WriteLine(item.Script(options)[0]);
        }
        // new string on the char buffer reads up to the first null character, which SetErrorMsg
        // always writes.
        Console.WriteLine("CopyDatabase: " + done + " " + new string(fail.szMessage));
    }

    static void Run(Database database, params string[] statements)
    {
        StringCollection script = new StringCollection();
        script.AddRange(statements);
        database.ExecuteNonQuery(script);
    }
}
