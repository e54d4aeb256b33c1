/*
 * Exercises the plug-in's SQLite storage of orders and prepayments in the per-test data folder,
 * both through Storage and with raw SQL through Sql. The first test covers creating the file and
 * keyed insert-or-update with reads of known and unknown ids. The second test reshapes the table
 * by hand to lack HasEInvoice and checks that opening Storage adds the column once and keeps
 * existing rows.
 */
using System;
using System.IO;
using Brarovo.Front.Api;
using Brarovo.Front.Api.TelsaLin.Storage;
using Mono.Data.Sqlite;
using Xunit;

namespace Brarovo.Front.Api.TelsaLin.Tests
{
    public class StorageTests : HostFixture
    {
        /// <summary>
        /// The database file Storage creates under the host's data storage path, in a
        /// Brarovo.Front.Api.TelsaLin subfolder.
        /// </summary>
        private string DatabaseFile => Path.Combine(PluginContext.Integration.DataStorageDirectoryPath, "Brarovo.Front.Api.TelsaLin", "OrderStorage.sdf");

        [Fact]
        public void NewFolder_GetsNewDatabase_ThatStoresReadsAndUpdatesOrdersAndPrepayments()
        {
            // Constructing Storage is enough to create the database file.
            var storage = new Storage.Storage();
            Assert.True(File.Exists(DatabaseFile));

            var first = new OrderEntity { OrderId = Guid.NewGuid(), FiscalDocumentNumber = 10001, OrderDate = new DateTime(2026, 12, 1, 10, 30, 0) };
            var second = new OrderEntity { OrderId = Guid.NewGuid(), FiscalDocumentNumber = 10002, OrderDate = new DateTime(2026, 12, 2, 11, 0, 0) };
            storage.InsertOrUpdate(first);
            storage.InsertOrUpdate(second);
            // Same OrderId as first, so this replaces that order's number and date instead of
            // adding a row.
            storage.InsertOrUpdate(new OrderEntity { OrderId = first.OrderId, FiscalDocumentNumber = 20005, OrderDate = new DateTime(2026, 12, 3) });

            var updated = storage.TryGetOrderState(first.OrderId);
            Assert.Equal(20005, updated.FiscalDocumentNumber);
            Assert.Equal(new DateTime(2026, 12, 3), updated.OrderDate);
            Assert.Equal(10002, storage.TryGetOrderState(second.OrderId).FiscalDocumentNumber);
            Assert.Equal(new DateTime(2026, 12, 2, 11, 0, 0), storage.TryGetOrderState(second.OrderId).OrderDate);
            // An unknown id gives null rather than an exception.
            Assert.Null(storage.TryGetOrderState(Guid.NewGuid()));

            var orderId = Guid.NewGuid();
            var prepayment = new PrepaymentEntity { PrepaymentId = Guid.NewGuid(), OrderId = orderId, FiscalDocumentNumber = 10003, OperationDate = new DateTime(2026, 12, 4), HasEInvoice = true };
            var other = new PrepaymentEntity { PrepaymentId = Guid.NewGuid(), OrderId = orderId, FiscalDocumentNumber = 10004, OperationDate = new DateTime(2026, 12, 4) };
            storage.InsertOrUpdate(prepayment);
            storage.InsertOrUpdate(other);
            var newOrderId = Guid.NewGuid();
            // Same PrepaymentId as other, so the update can move the prepayment to another order
            // as well as change its number, date and flag.
            storage.InsertOrUpdate(new PrepaymentEntity { PrepaymentId = other.PrepaymentId, OrderId = newOrderId, FiscalDocumentNumber = 10009, OperationDate = new DateTime(2026, 12, 5), HasEInvoice = true });

            var read = storage.TryGetPrepayment(prepayment.PrepaymentId);
            Assert.Equal((orderId, 10003, true), (read.OrderId, read.FiscalDocumentNumber, read.HasEInvoice));
            var readOther = storage.TryGetPrepayment(other.PrepaymentId);
            Assert.Equal((newOrderId, 10009, true, new DateTime(2026, 12, 5)), (readOther.OrderId, readOther.FiscalDocumentNumber, readOther.HasEInvoice, readOther.OperationDate));
            Assert.Null(storage.TryGetPrepayment(Guid.NewGuid()));
        }

        [Fact]
        public void ReopeningOldDatabase_AddsHasEInvoiceColumn_KeepingRows_AndReopeningAgainChangesNothing()
        {
            var prepayment = new PrepaymentEntity { PrepaymentId = Guid.NewGuid(), OrderId = Guid.NewGuid(), FiscalDocumentNumber = 30001, OperationDate = new DateTime(2026, 11, 30) };
            new Storage.Storage().InsertOrUpdate(prepayment);
            // Drops the column so the table has the shape of a database without HasEInvoice,
            // leaving four columns.
            Sql("ALTER TABLE Prepayments DROP COLUMN HasEInvoice");
            Assert.Equal(4L, Sql("SELECT COUNT(*) FROM pragma_table_info('Prepayments')"));

            var storage = new Storage.Storage();
            // Opening Storage adds the column back, and the old row reads it as false.
            Assert.Equal(5L, Sql("SELECT COUNT(*) FROM pragma_table_info('Prepayments')"));
            var read = storage.TryGetPrepayment(prepayment.PrepaymentId);
            Assert.Equal((30001, false), (read.FiscalDocumentNumber, read.HasEInvoice));

            prepayment.HasEInvoice = true;
            // A second row, so the row count below shows that reopening loses nothing.
            storage.InsertOrUpdate(new PrepaymentEntity { PrepaymentId = Guid.NewGuid(), OrderId = Guid.NewGuid(), HasEInvoice = true, OperationDate = DateTime.Today });
            // A further open must not add the column a second time.
            new Storage.Storage();
            Assert.Equal(5L, Sql("SELECT COUNT(*) FROM pragma_table_info('Prepayments')"));
            Assert.Equal(2L, Sql("SELECT COUNT(*) FROM Prepayments"));
            Assert.Equal(30001, new Storage.Storage().TryGetPrepayment(prepayment.PrepaymentId).FiscalDocumentNumber);
        }

        /// <summary>
        /// Runs one statement on its own connection and returns the first column of the first row;
        /// SQLite's COUNT(*) comes back as a long, hence 4L and 5L in the checks.
        /// </summary>
        private object Sql(string text)
        {
            using (var connection = new SqliteConnection("Data Source=" + DatabaseFile))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = text;
                return command.ExecuteScalar();
            }
        }
    }
}
