// Stand-in for the SimpleSQL engine plug-in (not the plug-in itself): only the members the scripts
// call, handing the work on to sqlite-net-pcl. DateTime values are stored and read as text
// ("yyyy-MM-dd HH:mm:ss"), the form the sample packages' data uses.
using System.Collections.Generic;
using System.Linq;
using SQLite;
using UnityEngine;

namespace SimpleSQL
{
    public class PrimaryKeyAttribute : SQLite.PrimaryKeyAttribute { }

    public class IgnoreAttribute : SQLite.IgnoreAttribute { }

    public class SimpleSQLManager : MonoBehaviour
    {
        /// <summary>Its name is the database's path without the ".bytes" ending.</summary>
        public TextAsset databaseFile = new TextAsset();

        SQLiteConnection _connection;

        /// <summary>Closes any open connection and opens databaseFile.name + ".bytes".</summary>
        public void Initialize(bool forceReinitialize)
        {
            Close();
            var options = new SQLiteConnectionString(databaseFile.name + ".bytes",
                SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex,
                storeDateTimeAsTicks: false, dateTimeStringFormat: "yyyy-MM-dd HH:mm:ss");
            _connection = new SQLiteConnection(options);
        }

        public List<T> Query<T>(string sql, params object[] args) where T : new() => Connection.Query<T>(sql, args);

        public T QueryFirstRecord<T>(out bool recordExists, string sql, params object[] args) where T : new()
        {
            var first = Query<T>(sql, args).FirstOrDefault();
            recordExists = first != null;
            return first;
        }

        public int Execute(string sql, params object[] args) => Connection.Execute(sql, args);

        public void BeginTransaction() => Connection.BeginTransaction();

        public void Commit()
        {
            if (_connection != null && _connection.IsInTransaction) _connection.Commit();
        }

        public void Rollback()
        {
            if (_connection != null && _connection.IsInTransaction) _connection.Rollback();
        }

        public void Close()
        {
            _connection?.Close();
            _connection = null;
        }

        public void Dispose() => Close();

        SQLiteConnection Connection => _connection ?? throw new System.InvalidOperationException("The database is not open; call Initialize first.");
    }
}
