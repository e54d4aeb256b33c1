/*
 * Keeps order and prepayment records in a SQL Server Compact file placed in a subfolder, named
 * after this assembly, of the plugin data directory. The constructor builds the path and
 * connection string and creates the folders. For an existing file it then adds listed columns
 * missing from the Prepayments table; when no file exists it creates a fresh database. Each public
 * read or write opens its own DataContext and disposes it after that one call.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SqlCeConnection = System.Data.SqlServerCe.SqlCeConnection;
// ReSharper disable TooManyChainedReferences

namespace Brarovo.Front.Api.TelsaLin.Storage
{
    public sealed class Storage
    {
        private static readonly ILog Log = PluginContext.Log;

        /// <summary>
        /// Columns an existing database may lack, keyed by column name, with the CLR type mapped
        /// through SqlHelper and default text inserted verbatim into the ALTER statement.
        /// </summary>
        private static readonly Dictionary<string, (Type, string)> AddedFields = new Dictionary<string, (Type, string)>
        {
            {"HasEInvoice", (typeof(Boolean), "'0'")},
        };

        private string DbFileName
        {
            get { return DbName + DbExtension; }
        }

        private string DatabaseFileFullPath { get; set; }

        /// <summary>
        /// Slot {0} receives the full database file path; the lock timeout is in milliseconds, so
        /// 300000 waits up to five minutes, and the size cap is in megabytes.
        /// </summary>
        private const String ConnectionStringFormat =
            "Persist Security Info = False; Data Source = {0}; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1";

        private const String DbExtension = ".sdf";

        private string connectionString;
        private string storageFolderPath;

        /// <summary>
        /// The path must be set before the connection string is formatted, and both before
        /// CheckStorageFolder, which uses them.
        /// </summary>
        private void PrepareEnvironment()
        {
            DatabaseFileFullPath = Path.Combine(StorageFolderPath, DbFileName);
            Log.InfoFormat("Path to db: {0}", DatabaseFileFullPath);
            // ReSharper disable once AssignNullToNotNullAttribute
            connectionString = String.Format(ConnectionStringFormat, DatabaseFileFullPath);
            Log.InfoFormat("Connection string: {0}", connectionString);
            Log.Info("Check and open db..");
            CheckStorageFolder();
            Log.Info("Db opened");
        }

        private static string DbName
        {
            get { return "OrderStorage"; }
        }

        private static string RootFolderName
        {
            get { return PluginContext.Integration.GetDataStorageDirectoryPath(); }
        }

        /// <summary>
        /// The simple name of the assembly that contains this class.
        /// </summary>
        private string SubFolderName
        {
            get { return GetType().Assembly.GetName().Name; }
        }

        /// <summary>
        /// Built from the root and subfolder names on first read and cached in storageFolderPath
        /// afterwards.
        /// </summary>
        private string StorageFolderPath
        {
            get
            {
                return string.IsNullOrEmpty(storageFolderPath)
                    ? storageFolderPath = Path.Combine(RootFolderName, SubFolderName)
                    : storageFolderPath;
            }
        }

        public Storage()
        {
            PrepareEnvironment();
        }

        private DataContext GetDataContext()
        {
            return new DataContext(new SqlCeConnection(connectionString));
        }

        /// <summary>
        /// Rejects a null connection with ArgumentNullException instead of building a context
        /// without one.
        /// </summary>
        private DataContext GetDataContext(SqlCeConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }

            return new DataContext(connection);
        }

        /// <summary>
        /// A new connection and context are made per call, so no state is shared between calls.
        /// </summary>
        public void InsertOrUpdate(OrderEntity orderState)
        {
            using (var dataContext = GetDataContext())
            {
                dataContext.InsertOrUpdate(orderState);
            }
        }

        public OrderEntity TryGetOrderState(Guid orderId)
        {
            using (var dataContext = GetDataContext())
            {
                return dataContext.TryGetOrderState(orderId);
            }
        }

        public void InsertOrUpdate(PrepaymentEntity prepaymentEntity)
        {
            using (var dataContext = GetDataContext())
            {
                dataContext.InsertOrUpdate(prepaymentEntity);
            }
        }

        public PrepaymentEntity TryGetPrepayment(Guid prepaymentId)
        {
            using (var dataContext = GetDataContext())
            {
                return dataContext.TryGetPrepaymentState(prepaymentId);
            }
        }

        private void CheckStorageFolder()
        {
            // CreateDirectory does nothing when the folder exists, so repeated start-ups are
            // harmless.
            Directory.CreateDirectory(RootFolderName);
            Directory.CreateDirectory(StorageFolderPath);
            // An existing file only gets missing columns added; a missing file leads to a new
            // database.
            if (File.Exists(DatabaseFileFullPath))
            {
                ResolveColumns();
            }
            else
            {
                RecreateDatabaseAndTryRestoreDatabaseData();
            }
        }

        /// <summary>
        /// Reached only when the database file is missing; it creates a new database file, and no
        /// earlier data is brought back.
        /// </summary>
        private void RecreateDatabaseAndTryRestoreDatabaseData()
        {
            Log.Info("Started restoring DB");
            using (var tempDataContext = GetDataContext(new SqlCeConnection(connectionString)))
            {
                Log.Info("Creating clean DB");
                // The connection is closed first, so it holds no open handle on the file during
                // delete and create.
                tempDataContext.Connection.Close();
                tempDataContext.DeleteDatabase();
                tempDataContext.CreateDatabase();
            }
        }

        #region Add Missing Columns

        private void ResolveColumns()
        {
            using (var context = GetDataContext())
            {
                foreach (var addedField in AddedFields)
                {
                    ResolveAddedColumn(context, addedField.Key, SqlHelper.GetDbType(addedField.Value.Item1), addedField.Value.Item2);
                }
            }
        }

        private void ResolveAddedColumn(System.Data.Linq.DataContext context, string columnName, System.Data.SqlDbType sqlType, string defaultValue)
        {
            // Counts the INFORMATION_SCHEMA rows for this column in Prepayments; the column name
            // goes in as the {0} query parameter.
            var count =
                context.ExecuteQuery<int>(
                    "SELECT COUNT(COLUMN_NAME) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Prepayments' AND COLUMN_NAME = {0}", columnName).First();

            if (count == 0)
            {
                // For HasEInvoice this runs "ALTER TABLE Prepayments ADD COLUMN [HasEInvoice] Bit
                // NOT NULL DEFAULT '0'", so existing rows get the default. An NText column gets no
                // NOT NULL or default, and its default text is ignored.
                context.ExecuteCommand(
                    "ALTER TABLE Prepayments ADD COLUMN [" + columnName + "] " + sqlType +
                    (sqlType == System.Data.SqlDbType.NText ? string.Empty : " NOT NULL DEFAULT " + defaultValue));
            }
        }
        #endregion
    }
}
