// Stand-in for SQL Server on machines where it can't run (see README): the error that
// Microsoft.Data.SqlClient raises, here raised for what fails on the SQLite files behind it.
using System.Data.Common;

namespace Microsoft.Data.SqlClient;

/// <summary>A failure reported by the (stand-in) server; <see cref="Number"/> is its error number.</summary>
public sealed class SqlException : DbException
{
    internal SqlException(string message, int number, Exception? innerException = null)
        : base(message, innerException)
    {
        Number = number;
    }

    public int Number { get; }
}
