/*
 * Runs SQL typed on standard input against one conSQLite database, one line at a time until input
 * ends, and prints each call's result. A local flag records whether BEGIN succeeded, and that flag
 * decides how later non-SELECT lines are run.
 */
using System;
using System.Data;
using ZenvaVex.Database;

namespace ZenvaVex.Database.Example
{
    /// <summary>
    /// Reads SQL from standard input, one statement a line, runs each through conSQLite and prints
    /// one line for each. Usage: Example.exe FILE [PASSWORD [SHOWERRORS]]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exit code 2 marks a usage error; past this point the program returns 0 even when
            // statements fail.
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: Example.exe FILE [PASSWORD [SHOWERRORS]]");
                return 2;
            }

            conSQLite objDB;
            if (args.Length == 1)
            {
                objDB = new conSQLite(args[0]);
            }
            else
            {
                // The third argument is parsed only when present, and bool.Parse throws on any
                // text other than true or false.
                objDB = new conSQLite(args[0], args[1], args.Length > 2 && bool.Parse(args[2]));
            }

            bool blnInTransaction = false;
            string strSQL;
            while ((strSQL = Console.ReadLine()) != null)
            {
                strSQL = strSQL.Trim();
                if (strSQL == "")
                {
                    continue;
                }

                // Upper case is used only for matching, so BEGIN, COMMIT or ROLLBACK alone on a
                // line match in any case, while text such as BEGIN TRANSACTION falls to the
                // execute branches.
                string strCommand = strSQL.ToUpperInvariant();
                if (strCommand == "BEGIN")
                {
                    // A failed begin leaves the flag false, so later statements each commit on
                    // their own.
                    blnInTransaction = objDB.gfnc_blnBeginTransaction();
                    Console.WriteLine(blnInTransaction);
                }
                else if (strCommand == "COMMIT" || strCommand == "ROLLBACK")
                {
                    // Cleared whatever the end call returns, so following lines commit one at a
                    // time.
                    blnInTransaction = false;
                    Console.WriteLine(objDB.gfnc_blnEndTransaction(strCommand == "COMMIT"));
                }
                else if (strCommand.StartsWith("SELECT"))
                {
                    DataTable dttData = objDB.gfnc_getDataTable(strSQL);
                    // Null stands for both an empty result and a failed query.
                    if (dttData == null)
                    {
                        Console.WriteLine("(no rows)");
                        continue;
                    }

                    foreach (DataRow objRow in dttData.Rows)
                    {
                        // The row (1, 'one') prints as 1, a tab, then one.
                        Console.WriteLine(string.Join("\t", objRow.ItemArray));
                    }
                }
                else if (blnInTransaction)
                {
                    Console.WriteLine(objDB.gfnc_blnExecute(strSQL));
                }
                else
                {
                    Console.WriteLine(objDB.gfnc_blnTransaction(strSQL));
                }
            }

            return 0;
        }
    }
}
