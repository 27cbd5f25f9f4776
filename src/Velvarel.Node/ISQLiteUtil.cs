/*
 * Wraps opening a SQLite connection and running reader and non-query commands behind one
 * interface.
 */
using System.Data.SQLite;

namespace Velvarel.Node
{
    internal interface ISQLiteUtil
    {
        void OpenConnection(SQLiteConnection conn);
        SQLiteDataReader ExecuteReader(SQLiteCommand command);
        int ExecuteNonQuery(SQLiteCommand command);
    }
}
