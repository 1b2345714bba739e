// Stand-in for the OLE DB provider (System.Data.OleDb) that the directory code uses to read the
// workspace server's sashelp views. Mono has no OLE DB; the main project references only these types.
using System;

namespace System.Data
{
    public enum CommandBehavior
    {
        Default = 0,
        CloseConnection = 32
    }
}

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : IDisposable
    {
        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; private set; }

        public void Open() { throw new NotImplementedException("issue 6: OleDbConnection.Open"); }
        public void Close() { }
        public void Dispose() { Close(); }
    }

    public sealed class OleDbCommand : IDisposable
    {
        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; private set; }
        public OleDbConnection Connection { get; private set; }

        public OleDbDataReader ExecuteReader(CommandBehavior behavior)
        {
            throw new NotImplementedException("issue 6: OleDbCommand.ExecuteReader");
        }

        public void Dispose() { }
    }

    public sealed class OleDbDataReader : IDisposable
    {
        public object this[string name] { get { throw new NotImplementedException("issue 6: OleDbDataReader"); } }
        public bool Read() { throw new NotImplementedException("issue 6: OleDbDataReader.Read"); }
        public void Close() { }
        public void Dispose() { Close(); }
    }
}
