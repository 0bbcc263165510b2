/*
 * Copies the schema of one SMO database into another in a fixed order: user-defined types,
 * non-system tables, checks and defaults, indexes, foreign keys, then views. The source and
 * destination are given once to the constructor and kept in fields that every step reads.
 * CopyDatabase runs the steps in that order, and the first exception from any step stops the rest.
 * It reports that failure as ERROR_COPY with the exception's message in the caller's FAILINFO, and
 * nothing created before it is removed.
 */
using MLCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using Microsoft.SqlServer.Management.Smo;

public partial class CCOPYDATABASE
{
    // Codes that CopyDatabase writes into the caller's FAILINFO.
    public const short ERROR_NO_DATABASE = 1;
    public const short ERROR_COPY = 2;

    /// <summary>
    /// Only stores the references and checks nothing, so null databases come to light later, when
    /// CopyDatabase answers ERROR_NO_DATABASE.
    /// </summary>
    public CCOPYDATABASE(Server pServerSrc, Database pDatabaseSrc, Database pDatabaseDest)
    {
        mpServerSrc = pServerSrc;
        mpDatabaseSrc = pDatabaseSrc;
        mpDatabaseDest = pDatabaseDest;
        // Starts empty; ReleaseResources clears it and sets it to null.
        mpTables = new List<Table>();
    }

    /// <summary>
    /// Copies the source database's structure into the destination. Answers false, with pFail
    /// filled in, when it can't start or fails on the way.
    /// </summary>
    public unsafe bool CopyDatabase(FAILINFO* pFail)
    {
        // Checked before any step, so a missing database leaves the destination untouched and
        // pFail gets code 1.
        if ((mpDatabaseSrc == null) || (mpDatabaseDest == null))
        {
            SetErrorMsg(ERROR_NO_DATABASE, pFail);
            return false;
        }
        try
        {
            // Types go first because columns may use them, as Customer.Phone uses [dbo].[Phone] in
            // the example. Tables come before the constraint and index steps, which look up their
            // destination table by name and schema, and views come last because their SELECT names
            // tables.
            CopyDataTypes();
            CopyTables();
            CopyChecksAndDefaults();
            CopyIndexes();
            CopyForeignKeys();
            CopyViews();
        }
        catch (Exception ex)
        {
            // SetErrorMsg cuts the message to fit FAILINFO and writes the code.
            SetErrorMsg(ERROR_COPY, pFail, ex.Message);
            return false;
        }
        return true;
    }

    private void CopyDataTypes()
    {
        IEnumerator enumerator = mpDatabaseSrc.UserDefinedDataTypes.GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                CopyElemDataType(((UserDefinedDataType)enumerator.Current).Name);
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

    private void CopyTables()
    {
        Table current;
        IEnumerator enumerator = mpDatabaseSrc.Tables.GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                current = (Table)enumerator.Current;
                // IsSystemTable decides by the table's name alone; the tables it accepts are not
                // copied.
                if (!IsSystemTable(current.Name))
                {
                    CopyElemTable(current);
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

    private void CopyChecksAndDefaults()
    {
        Table current;
        Table tableDest;
        Column column;
        IEnumerator enumerator;
        IEnumerator enumerator2 = mpDatabaseSrc.Tables.GetEnumerator();
        try
        {
            while (enumerator2.MoveNext())
            {
                current = (Table)enumerator2.Current;
                tableDest = mpDatabaseDest.Tables[current.Name, current.Schema];
                // Only the source tables that stand in the destination get their checks and defaults.
                if (tableDest != null)
                {
                    // Checks are handed over with the source table, while defaults below get the
                    // destination table and the column name.
                    enumerator = current.Checks.GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            CopyElemCheck((Check)enumerator.Current, current);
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
                    // A default hangs on its column rather than on the table, so the columns are
                    // walked one by one and those without a DefaultConstraint are passed over.
                    enumerator = current.Columns.GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            column = (Column)enumerator.Current;
                            if (column.DefaultConstraint != null)
                            {
                                CopyElemDefaultConstraint(column.DefaultConstraint, tableDest, column.Name);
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

    private void CopyViews()
    {
        View current;
        // URNs of scriptable views are collected so that all views can be scripted in one call;
        // names of encrypted views are gathered for warnings.
        UrnCollection oUrnCol = new UrnCollection();
        StringCollection oCryptedCol = new StringCollection();
        IEnumerator enumerator = mpDatabaseSrc.Views.GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                current = (View)enumerator.Current;
                // System views are skipped outright and appear in neither list.
                if (!current.IsSystemObject)
                {
                    // An encrypted view's text can't be scripted: it is named in a warning instead.
                    if (current.IsEncrypted)
                    {
                        oCryptedCol.Add(current.Name);
                    }
                    else
                    {
                        oUrnCol.Add(current.Urn);
                    }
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
        // Handing every view over at once lets the dependency order be worked out across them, so
        // a view built on another view comes after it.
        ExecuteScriptWithDependencies(oUrnCol);
        SetWarningsCryptedObjects(oCryptedCol);
    }

    private void CopyElemIndex(Microsoft.SqlServer.Management.Smo.Index pIndexSrc, Table pTableSrc)
    {
        StringCollection creationScript = null;
        Table tableDest = mpDatabaseDest.Tables[pTableSrc.Name, pTableSrc.Schema];
        // A table that is not in the destination is passed over; an index of that name is not added twice.
        if ((tableDest != null) && (tableDest.Indexes[pIndexSrc.Name] == null))
        {
            // Scripted with default options; the script names the source table's schema and name,
            // which match tableDest because the lookup above used the same pair.
            creationScript = pIndexSrc.Script();
            mpDatabaseDest.ExecuteNonQuery(creationScript);
        }
    }

    private void CopyElemForeignKey(ForeignKey pForeignKeySrc, Table pTableSrc)
    {
        StringCollection creationScript = null;
        Table tableDest = mpDatabaseDest.Tables[pTableSrc.Name, pTableSrc.Schema];
        // A table that is not in the destination is passed over; a foreign key of that name is not added twice.
        if ((tableDest != null) && (tableDest.ForeignKeys[pForeignKeySrc.Name] == null))
        {
            // The script references another table, so that table must already stand in the
            // destination; CopyTables runs before this step for that reason.
            creationScript = pForeignKeySrc.Script();
            mpDatabaseDest.ExecuteNonQuery(creationScript);
        }
    }

    /// <summary>
    /// Goes through Trace at warning level, so the text is seen only where a listener is added, as
    /// the example adds a ConsoleTraceListener.
    /// </summary>
    private void SetWarningMsg(string sName, bool bCrypted)
    {
        if (bCrypted)
        {
            Trace.TraceWarning(sName + " is encrypted and was not copied.");
        }
        else
        {
            Trace.TraceWarning(sName + " could not be copied.");
        }
    }

    /// <summary>
    /// sMsg must not be null and pFail must point to a FAILINFO. For example, a 600-character
    /// message gives nLength = min(600, 511) = 511; characters 0 to 510 are copied and slot 511,
    /// the last of 512, gets the terminator. An empty message writes only the terminator at slot 0.
    /// </summary>
    private unsafe void SetErrorMsg(short nCode, FAILINFO* pFail, string sMsg)
    {
        // The message is cut to fit, and always ends with a null character.
        int nLength = Math.Min(sMsg.Length, FAILINFO.MESSAGE_SIZE - 1);
        pFail->nCode = nCode;
        for (int i = 0; i < nLength; i++)
        {
            pFail->szMessage[i] = sMsg[i];
        }
        pFail->szMessage[nLength] = '\0';
    }

    /// <summary>
    /// Once this has run, the database fields are null, so a later CopyDatabase answers
    /// ERROR_NO_DATABASE. The null check lets a second call pass without error.
    /// </summary>
    private void ReleaseResources()
    {
        mpServerSrc = null;
        mpDatabaseSrc = null;
        mpDatabaseDest = null;
        if (mpTables != null)
        {
            mpTables.Clear();
            mpTables = null;
        }
    }
}
