/*
 * Tests conSQLite against real SQLite files under xUnit, which builds a fresh instance for each
 * test. Each test therefore gets its own temporary path, and Dispose deletes that file afterwards.
 * Most tests start from mfnc_objCreate, which gives a file holding the table tblItem, and then
 * check the single-statement, query and begin/execute/end calls. Connection leaks are measured
 * with process-wide open and close counters, and encryption is judged by the file's first bytes.
 */
using System;
using System.Data;
using System.IO;
using System.Data.SQLite;
using System.Text;
using Xunit;

namespace ZenvaVex.Database.Tests
{
    public class conSQLiteTests : IDisposable
    {
        /// <summary>
        /// A new GUID in the name means the file does not exist when a test starts.
        /// </summary>
        private readonly string m_strFNM = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        private const string mcst_strCreate = "CREATE TABLE tblItem (intID INTEGER PRIMARY KEY, strName TEXT)";

        public void Dispose()
        {
            File.Delete(m_strFNM);
        }

        /// <summary>
        /// Fails the test at once if the table cannot be created, so later assertions only see
        /// behaviour on a valid table.
        /// </summary>
        private conSQLite mfnc_objCreate()
        {
            var objDB = new conSQLite(m_strFNM);
            Assert.True(objDB.gfnc_blnTransaction(mcst_strCreate));
            return objDB;
        }

        [Fact]
        public void OpenCreatesTheFileWhenAbsent()
        {
            Assert.False(File.Exists(m_strFNM));
            mfnc_objCreate();
            Assert.True(File.Exists(m_strFNM));
        }

        [Fact]
        public void TransactionCommitsOrChangesNothing()
        {
            var objDB = mfnc_objCreate();
            Assert.True(objDB.gfnc_blnTransaction("INSERT INTO tblItem VALUES (1, 'one')"));
            Assert.Equal("one", objDB.gfnc_getDataTable("SELECT strName FROM tblItem").Rows[0][0]);
            // Key 1 already exists, so this insert must fail and leave only the first row.
            Assert.False(objDB.gfnc_blnTransaction("INSERT INTO tblItem VALUES (1, 'again')"));
            DataTable dttData = objDB.gfnc_getDataTable("SELECT strName FROM tblItem");
            Assert.Single(dttData.Rows);
            Assert.Equal("one", dttData.Rows[0][0]);
        }

        [Fact]
        public void QueryGivesRowsOrNull()
        {
            var objDB = mfnc_objCreate();
            objDB.gfnc_blnTransaction("INSERT INTO tblItem VALUES (1, 'one')");
            objDB.gfnc_blnTransaction("INSERT INTO tblItem VALUES (2, 'two')");
            DataTable dttData = objDB.gfnc_getDataTable("SELECT intID, strName FROM tblItem ORDER BY intID");
            Assert.Equal(2, dttData.Rows.Count);
            // SQLite integers come back as Int64, so the expected value is 2L; a boxed int 2 would
            // not compare equal.
            Assert.Equal(2L, dttData.Rows[1]["intID"]);
            Assert.Equal("two", dttData.Rows[1]["strName"]);
            // Null is expected both when no row matches and when the table does not exist.
            Assert.Null(objDB.gfnc_getDataTable("SELECT * FROM tblItem WHERE intID = 3"));
            Assert.Null(objDB.gfnc_getDataTable("SELECT * FROM tblMissing"));
        }

        [Fact]
        public void SeveralStatementsCommitTogether()
        {
            var objDB = mfnc_objCreate();
            Assert.True(objDB.gfnc_blnBeginTransaction());
            Assert.True(objDB.gfnc_blnExecute("INSERT INTO tblItem VALUES (1, 'one')"));
            Assert.True(objDB.gfnc_blnExecute("INSERT INTO tblItem VALUES (2, 'two')"));
            Assert.True(objDB.gfnc_blnEndTransaction(true));
            Assert.Equal(2, objDB.gfnc_getDataTable("SELECT * FROM tblItem").Rows.Count);
        }

        [Fact]
        public void SeveralStatementsRollBackOrFailOutsideATransaction()
        {
            var objDB = mfnc_objCreate();
            // Without a begin, execute is expected to return false, and ending is expected to
            // throw.
            Assert.False(objDB.gfnc_blnExecute("INSERT INTO tblItem VALUES (1, 'one')"));
            Assert.ThrowsAny<Exception>(() => objDB.gfnc_blnEndTransaction(true));
            Assert.True(objDB.gfnc_blnBeginTransaction());
            Assert.True(objDB.gfnc_blnExecute("INSERT INTO tblItem VALUES (1, 'one')"));
            Assert.True(objDB.gfnc_blnExecute("INSERT INTO tblItem VALUES (2, 'two')"));
            // A rollback is expected to return false and leave the table empty, which the query
            // reports as null.
            Assert.False(objDB.gfnc_blnEndTransaction(false));
            Assert.Null(objDB.gfnc_getDataTable("SELECT * FROM tblItem"));
        }

        [Fact]
        public void BeginLeavesNoEarlierOrFailedConnectionOpen()
        {
            long lngOpen = mfnc_lngOpenConnections();
            // 1024 bytes of text are not a valid SQLite file, so begin must fail, and the
            // unchanged count shows that the failed attempt left no connection open.
            File.WriteAllText(m_strFNM, new string('x', 1024));
            Assert.False(new conSQLite(m_strFNM).gfnc_blnBeginTransaction());
            Assert.Equal(lngOpen, mfnc_lngOpenConnections());
            File.Delete(m_strFNM);
            var objDB = mfnc_objCreate();
            Assert.True(objDB.gfnc_blnBeginTransaction());
            Assert.True(objDB.gfnc_blnExecute("INSERT INTO tblItem VALUES (1, 'one')"));
            // A second begin during an open transaction is expected to succeed. Because 'two' is
            // the first row after the commit, the earlier uncommitted 'one' did not survive it.
            Assert.True(objDB.gfnc_blnBeginTransaction());
            Assert.True(objDB.gfnc_blnExecute("INSERT INTO tblItem VALUES (2, 'two')"));
            Assert.True(objDB.gfnc_blnEndTransaction(true));
            Assert.Equal("two", objDB.gfnc_getDataTable("SELECT strName FROM tblItem").Rows[0][0]);
            Assert.Equal(lngOpen, mfnc_lngOpenConnections());
        }

        [Fact]
        public void FailedCommitClosesTheConnection()
        {
            var objDB = mfnc_objCreate();
            objDB.gfnc_blnTransaction("INSERT INTO tblItem VALUES (1, 'one')");
            // Taken after the committed setup insert, so only connections opened from here on are
            // counted.
            long lngOpen = mfnc_lngOpenConnections();
            Assert.True(objDB.gfnc_blnBeginTransaction());
            Assert.True(objDB.gfnc_blnExecute("INSERT INTO tblItem VALUES (2, 'two')"));
            // While this reader is open it holds a read lock on the file, which keeps the commit
            // from taking its write lock, so ending the transaction is expected to throw.
            using (var objReader = new SQLiteConnection("Data Source=" + m_strFNM))
            {
                objReader.Open();
                using (var objCmd = new SQLiteCommand("SELECT * FROM tblItem", objReader))
                using (var objRows = objCmd.ExecuteReader())
                {
                    objRows.Read();
                    Assert.ThrowsAny<Exception>(() => objDB.gfnc_blnEndTransaction(true));
                }
            }

            // The reader's own open and close cancel out, so an equal count means the failed
            // commit also closed its connection; the next insert shows the object still works.
            Assert.Equal(lngOpen, mfnc_lngOpenConnections());
            Assert.True(objDB.gfnc_blnTransaction("INSERT INTO tblItem VALUES (3, 'three')"));
        }

        [Fact]
        public void PasswordEncryptsTheFile()
        {
            var objDB = new conSQLite(m_strFNM, "secret");
            Assert.True(objDB.gfnc_blnTransaction(mcst_strCreate));
            Assert.True(objDB.gfnc_blnTransaction("INSERT INTO tblItem VALUES (1, 'one')"));
            // An unencrypted SQLite file starts with the text SQLite format 3, so any other header
            // means the password encrypted the file.
            Assert.NotEqual("SQLite format 3", mfnc_strHeader());
            Assert.Equal("one", new conSQLite(m_strFNM, "secret").gfnc_getDataTable("SELECT strName FROM tblItem").Rows[0][0]);
            var objOther = new conSQLite(m_strFNM, "other");
            // A wrong password gives the usual failure results: null from the query and false from
            // the insert.
            Assert.Null(objOther.gfnc_getDataTable("SELECT strName FROM tblItem"));
            Assert.False(objOther.gfnc_blnTransaction("INSERT INTO tblItem VALUES (2, 'two')"));
        }

        [Fact]
        public void WhitespacePasswordCountsAsNone()
        {
            // A password made only of spaces is expected to act like none: a plain header, and a
            // file that an instance built without a password can read.
            var objDB = new conSQLite(m_strFNM, "   ");
            Assert.True(objDB.gfnc_blnTransaction(mcst_strCreate));
            Assert.True(objDB.gfnc_blnTransaction("INSERT INTO tblItem VALUES (1, 'one')"));
            Assert.Equal("SQLite format 3", mfnc_strHeader());
            Assert.Single(new conSQLite(m_strFNM).gfnc_getDataTable("SELECT * FROM tblItem").Rows);
        }

        private static long mfnc_lngOpenConnections()
        {
            // Both counters are static and count for the whole process, so their difference is the
            // number of connections still open.
            return SQLiteConnection.OpenCount - SQLiteConnection.CloseCount;
        }

        private string mfnc_strHeader()
        {
            // Fifteen bytes cover the header text without its trailing zero byte.
            var bytHeader = new byte[15];
            using (var objFile = File.OpenRead(m_strFNM))
            {
                objFile.Read(bytHeader, 0, bytHeader.Length);
            }

            return Encoding.ASCII.GetString(bytHeader);
        }
    }
}
