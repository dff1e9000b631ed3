/*
 * Wraps a SQLite database file for two styles of use: one-shot calls that open, use and close
 * their own connection, and a transaction that spans several calls. gfnc_getDataTable reads a
 * query into a DataTable, and gfnc_blnTransaction runs one statement in its own transaction. The
 * multi-call path keeps a connection, transaction and command in fields, so
 * gfnc_blnBeginTransaction must succeed before gfnc_blnExecute or gfnc_blnEndTransaction are
 * called. Most failures are caught and passed to msub_ShowMessage, and the caller then gets null
 * or false.
 */
using System;
using System.Data;
using System.Data.SQLite;
using Microsoft.VisualBasic;

namespace ZenvaVex.Database
{
    public class conSQLite
    {
        /// <summary>
        /// Builds the connection string by putting the file name in place of the [DBN] token, and
        /// appends a PASSWORD setting only when the password is not blank after trimming; for
        /// example "data.db" with "pw" gives "Version=3;Data
        /// Source=data.db;New=True;Compress=True;PASSWORD=pw;".
        /// </summary>
        public conSQLite(string strFNM, string strPWD, bool blnShowError = false)
        {
            m_strConnectString = "Version=3;Data Source=[DBN];New=True;Compress=True;";
            string strConnect = m_strConnectString;
            strConnect = strConnect.Replace("[DBN]", strFNM);
            if (strPWD.Trim() != "")
            {
                strConnect = strConnect + "PASSWORD=" + strPWD + ";";
            }

            m_strConnectString = strConnect;
            m_blnShowError = blnShowError;
        }

        /// <summary>
        /// Produces the same string as the other constructor, but no password setting is ever
        /// appended.
        /// </summary>
        public conSQLite(string strFNM, bool blnShowError = false)
        {
            m_strConnectString = "Version=3;Data Source=[DBN];New=True;Compress=True;";
            string strConnect = m_strConnectString;
            strConnect = strConnect.Replace("[DBN]", strFNM);
            m_strConnectString = strConnect;
            m_blnShowError = blnShowError;
        }

        /// <summary>
        /// Returns the first table the query fills, or null when that table has no rows or any step
        /// throws, so the return value alone does not tell an empty result from an error.
        /// </summary>
        public DataTable gfnc_getDataTable(string strSQL)
        {
            SQLiteDataAdapter objSQLDA;
            SQLiteCommand objSQLComm;
            SQLiteConnection objSQLcon;
            DataTable dttData;
            var dstData = new DataSet();
            dttData = new DataTable();
            try
            {
                objSQLcon = new SQLiteConnection(m_strConnectString);
                objSQLcon.Open();
                try
                {
                    objSQLComm = new SQLiteCommand(strSQL, objSQLcon);
                    objSQLDA = new SQLiteDataAdapter(objSQLComm);
                    try
                    {
                        objSQLDA.Fill(dstData);
                        // A statement that returns no result set leaves the DataSet without
                        // tables, so indexing Tables[0] throws and the catch below turns that into
                        // null.
                        if (dstData.Tables[0].Rows.Count > 0)
                        {
                            dttData = dstData.Tables[0];
                        }
                        else
                        {
                            dttData = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        msub_ShowMessage(ex);
                        dttData = null;
                    }
                }
                catch (Exception ex)
                {
                    msub_ShowMessage(ex);
                    dttData = null;
                }

                // Reached after either inner catch as well, so once the connection has opened it
                // is closed whether or not the query succeeded.
                objSQLcon.Close();
            }
            catch (Exception ex)
            {
                msub_ShowMessage(ex);
                dttData = null;
            }

            return dttData;
        }

        /// <summary>
        /// Returns true only when the connection, the transaction and the command were all created.
        /// </summary>
        public bool gfnc_blnBeginTransaction()
        {
            bool blnResult = false;
            try
            {
                // Opens a connection that stays open until gfnc_blnEndTransaction closes it.
                // Calling this again before ending the previous transaction rolls back what it had
                // not committed and closes the earlier connection.
                if (m_objTra != null)
                {
                    m_objTra.Dispose();
                    m_objCon.Close();
                }

                m_objCon = new SQLiteConnection(m_strConnectString);
                try
                {
                    m_objCon.Open();
                    try
                    {
                        m_objTra = m_objCon.BeginTransaction();
                        try
                        {
                            // The command starts with empty text and is reused by every
                            // gfnc_blnExecute call, which only swaps its CommandText; binding it
                            // to m_objTra makes each statement part of the open transaction.
                            m_objCmd = new SQLiteCommand("", m_objCon);
                            m_objCmd.Transaction = m_objTra;
                            blnResult = true;
                        }
                        catch (Exception ex)
                        {
                            msub_ShowMessage(ex);
                        }
                    }
                    catch (Exception ex)
                    {
                        msub_ShowMessage(ex);
                    }

                    // When the transaction or the command could not be created, the connection
                    // that did open is closed here and false is returned.
                    if (!blnResult)
                    {
                        m_objCon.Close();
                    }
                }
                catch (Exception ex)
                {
                    msub_ShowMessage(ex);
                }
            }
            catch (Exception ex)
            {
                msub_ShowMessage(ex);
            }

            return blnResult;
        }

        /// <summary>
        /// Runs one statement on the shared command inside the transaction begun earlier; nothing
        /// is committed here. If no transaction was begun, m_objCmd is null, and the outer catch
        /// reports the resulting exception and returns false.
        /// </summary>
        public bool gfnc_blnExecute(string strSQL)
        {
            bool blnSuccess = false;
            try
            {
                m_objCmd.CommandText = strSQL;
                try
                {
                    m_objCmd.ExecuteNonQuery();
                    blnSuccess = true;
                }
                catch (Exception ex)
                {
                    msub_ShowMessage(ex);
                }
            }
            catch (Exception ex)
            {
                msub_ShowMessage(ex);
            }

            return blnSuccess;
        }

        /// <summary>
        /// Pass true to commit and false to roll back. Only a commit returns true. Unlike the other
        /// methods, this one does not catch exceptions, so a failed commit or a missing transaction
        /// throws to the caller; the connection is closed either way.
        /// </summary>
        public bool gfnc_blnEndTransaction(bool blnSuccess)
        {
            bool blnResult = false;
            try
            {
                if (blnSuccess)
                {
                    m_objTra.Commit();
                    blnResult = true;
                }
                else
                {
                    m_objTra.Rollback();
                }
            }
            finally
            {
                // Disposing rolls back a transaction that a failed commit left pending.
                m_objTra.Dispose();
                // m_objCmd was created on m_objCon, so both of these lines close the same
                // connection object.
                m_objCmd.Connection.Close();
                m_objCon.Close();
            }

            return blnResult;
        }

        /// <summary>
        /// Runs strSQL as a single unit on a connection of its own, committing when execution
        /// succeeds and rolling back when it throws. It neither reads nor changes the fields used
        /// by the begin, execute and end methods.
        /// </summary>
        public bool gfnc_blnTransaction(string strSQL)
        {
            bool blnResult = false;
            try
            {
                var objSQLcon = new SQLiteConnection(m_strConnectString);
                try
                {
                    objSQLcon.Open();
                    try
                    {
                        var objTran = objSQLcon.BeginTransaction();
                        try
                        {
                            var objSQLComm = new SQLiteCommand("", objSQLcon);
                            try
                            {
                                objSQLComm.CommandText = strSQL;
                                try
                                {
                                    objSQLComm.ExecuteNonQuery();
                                    objTran.Commit();
                                    blnResult = true;
                                }
                                catch (Exception ex)
                                {
                                    msub_ShowMessage(ex);
                                    objTran.Rollback();
                                }
                            }
                            catch (Exception ex)
                            {
                                msub_ShowMessage(ex);
                            }

                            // This is the same connection as objSQLcon, so the Close after the
                            // catch blocks repeats it.
                            objSQLComm.Connection.Close();
                        }
                        catch (Exception ex)
                        {
                            msub_ShowMessage(ex);
                        }
                    }
                    catch (Exception ex)
                    {
                        msub_ShowMessage(ex);
                    }
                }
                catch (Exception ex)
                {
                    msub_ShowMessage(ex);
                }

                objSQLcon.Close();
            }
            catch (Exception ex)
            {
                msub_ShowMessage(ex);
            }

            return blnResult;
        }

        /// <summary>
        /// Shows the exception text in a critical message box only when m_blnShowError is true;
        /// otherwise the error is dropped, and only the caller's null or false result signals it.
        /// </summary>
        private void msub_ShowMessage(Exception ex)
        {
            if (m_blnShowError)
            {
                Interaction.MsgBox(ex.Message, MsgBoxStyle.Critical, mcst_strMessageTitle);
            }
        }

        private const string mcst_strMessageTitle = "SQLite System Error Message";
        private string m_strConnectString;
        private bool m_blnShowError;
        /// <summary>
        /// State for the multi-call transaction: set by gfnc_blnBeginTransaction, used by
        /// gfnc_blnExecute and closed by gfnc_blnEndTransaction. These fields are not cleared
        /// afterwards, so a later begin finds m_objTra non-null and disposes it again before
        /// opening a new connection.
        /// </summary>
        private SQLiteConnection m_objCon;
        private SQLiteCommand m_objCmd;
        private SQLiteTransaction m_objTra;
    }
}
