using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;

namespace TellJiraBitBucketBuildIsDone {
    //--------------------------------------------------------------------------------
    public class SQL : IDisposable {
        // ---------------------------------------------------------------------------
        // some givens.
        // 1) I have one or more commands that are part of a transaction.
        // 2) Each command does: cmd.CommandText, cmd.Connection, cmd.CommandType, and zero or more parameters.
        //--------------------------------------------------------------------------------
        private string _usr = "autob";
        /// <summary>
        /// An empty user name switches the connection to integrated security; the default user is
        /// "autob".
        /// </summary>
        private string _pwd = String.Empty;
        private string _db = String.Empty;
        private string _srvr = String.Empty;
        SqlTransaction transaction = null;
        SqlConnection conn = null;
        /// <summary>
        /// All connection settings are locked once a connection object exists. The parameterless
        /// constructor creates one at once; otherwise the Connection getter creates it on first use.
        /// </summary>
        public string Usr { get { return _usr; } set { if (conn != null) throw new InvalidOperationException("Connection user may not change after the connection is open."); _usr = value; } }
        public string Pwd { set { if (conn != null) throw new InvalidOperationException("Connection password may not change after the connection is open."); _pwd = value; } }
        public string Db { get { return _db; } set { if (conn != null) throw new InvalidOperationException("Connection db name may not change after the connection is open."); _db = value; } }
        public string Srvr { get { return _srvr; } set { if (conn != null) throw new InvalidOperationException("Connection server may not change after the connection is open."); _srvr = value; } }
        public SqlConnection Connection {
            get {
                if (conn == null) {
                    conn=new SqlConnection(GetConnStr());
                }
                return conn;
            }
        }
        // --------------------------------------------------------------------------------
        // use this one if you want to do your own connection negotiations
        public SQL() {
            conn = new SqlConnection();
            conn.ConnectionString = GetConnStr();
        }
        //--------------------------------------------------------------------------------
        // use one of these for full automatic connection negotiations
        public SQL(string srv, string db, string usr, string pwd) {
            // The settings are assigned before the connection is created, because the setters
            // throw once conn is set.
            Srvr = srv;
            Db = db;
            Usr = usr;
            Pwd = pwd;
        }
        //--------------------------------------------------------------------------------
        string GetConnStr() {
            var builder = new SqlConnectionStringBuilder {
                DataSource = _srvr ?? string.Empty,
                InitialCatalog = _db ?? string.Empty
            };
            if (string.IsNullOrEmpty(_usr)) {
                builder.IntegratedSecurity = true;
            } else {
                builder.UserID = _usr;
                builder.Password = _pwd ?? string.Empty;
            }
            return builder.ConnectionString;
        }
        //--------------------------------------------------------------------------------
        public void DoNonQuery(SqlCommand cmd) {
            CheckConnection(cmd);
            DumpDiagnostic(cmd);
            HandleTransaction(cmd);
            cmd.ExecuteNonQuery();
        }
        //--------------------------------------------------------------------------------
        // query returns a datareader
        public SqlDataReader DoQuery(SqlCommand cmd) {
            CheckConnection(cmd);
            DumpDiagnostic(cmd);
            HandleTransaction(cmd);
            return cmd.ExecuteReader();
        }
        //--------------------------------------------------------------------------------
        // scalar returns the first value of the result set
        public object DoScalar(SqlCommand cmd) {
            CheckConnection(cmd);
            DumpDiagnostic(cmd);
            HandleTransaction(cmd);
            return cmd.ExecuteScalar();
        }
        //--------------------------------------------------------------------------------
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this); //Take this object off the finalization queue and prevent finalization code for this object from executing a second time.
        }
        bool disposed = false;
        /// <summary>
        /// Disposing without a commit rolls back any open transaction, so every change is dropped
        /// unless CommitTransaction is called first.
        /// </summary>
        private void Dispose(bool disposing) {
            // Check to see if Dispose has already been called.
            if (!this.disposed) {
                // If disposing equals true, dispose all managed and unmanaged resources.
                if (disposing) {
                    RollbackTransaction();
                    conn?.Dispose();
                }
                // Note disposing has been done.
                disposed = true;
            }
        }
        // ---------------------------------------------
        void DumpDiagnostic(SqlCommand cmd) {
            if (!Program.Verbose) return;
            Console.WriteLine("  SQL Command: " + cmd.CommandText);
            for (int i = 0; i < cmd.Parameters.Count; ++i) {
                Console.WriteLine(string.Format("    Parm {0}", i));
                SqlParameter parm = cmd.Parameters[i];
                if (parm == null) Console.WriteLine("      unreadable.");
                else {
                    Console.WriteLine(parm.ParameterName == null ? "      No Name" : "      Name: " + parm.ParameterName);
                    if (parm.Direction == ParameterDirection.Output) {
                        Console.WriteLine("      Out Parm");
                    } else {
                        if (parm.SqlDbType == SqlDbType.Structured) {
                            // Structured parameters are assumed to hold a DataTable, and only the
                            // first column of each row is printed.
                            foreach (DataRow row in ((DataTable)parm.Value).Rows) {
                                object value = row[0];
                                Console.WriteLine(value == null ? "      null...," : value == DBNull.Value ? "      DBNull...," : string.Format("      {0}...,", value));
                            }
                        } else Console.WriteLine(parm.Value == null ? "      Null Value" : string.Format("      Value: {0}", parm.Value));
                    }
                }
            }
        }
        //--------------------------------------------------------------------------------
        void HandleTransaction(SqlCommand cmd) {
            // The first command opens one transaction and every later command joins it, until a
            // commit or rollback clears it.
            if (transaction == null) transaction = cmd.Connection.BeginTransaction();
            cmd.Transaction = transaction;
        }
        //--------------------------------------------------------------------------------
        void CheckConnection(SqlCommand cmd) {
            if (cmd == null) throw new ArgumentNullException("cmd");
            Debug.Assert(cmd.Connection == conn);
            // The connection is opened lazily on the first command and then stays open until
            // disposal.
            if (conn.State == ConnectionState.Closed) conn.Open();
        }
        //--------------------------------------------------------------------------------
        public void RollbackTransaction() {
            if (transaction != null) {
                // A transaction that the server already ended has no connection and needs no rollback.
                if (transaction.Connection != null) transaction.Rollback();
                transaction = null;
            }
        }
        //--------------------------------------------------------------------------------
        public void CommitTransaction() {
            if (transaction != null) {
                transaction.Commit();
                transaction = null;
            }
        }
        //--------------------------------------------------------------------------------
    }
}
