// Stand-in for SQL Server Compact 3.5 (Windows-only native code): the one type KrlReader calls,
// handing every member on to Mono.Data.Sqlite. A stand-in .wvs is an SQLite file with a table
// FileObjects(Name, Folder, Attributes, Data).
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe {
  public sealed class SqlCeConnection : DbConnection {
    private readonly SqliteConnection _inner;

    public SqlCeConnection(string connectionString) {
      _inner = new SqliteConnection(connectionString);
    }

    public override string ConnectionString {
      get { return _inner.ConnectionString; }
      set { _inner.ConnectionString = value; }
    }
    public override string Database { get { return _inner.Database; } }
    public override string DataSource { get { return _inner.DataSource; } }
    public override string ServerVersion { get { return _inner.ServerVersion; } }
    public override ConnectionState State { get { return _inner.State; } }

    public override void ChangeDatabase(string databaseName) { _inner.ChangeDatabase(databaseName); }
    public override void Open() { _inner.Open(); }
    public override void Close() { _inner.Close(); }
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return _inner.BeginTransaction(isolationLevel); }
    protected override DbCommand CreateDbCommand() { return _inner.CreateCommand(); }

    protected override void Dispose(bool disposing) {
      if (disposing) _inner.Dispose();
      base.Dispose(disposing);
    }
  }
}
