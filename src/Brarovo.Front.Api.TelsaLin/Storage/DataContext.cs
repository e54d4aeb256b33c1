/*
 * Persists order and prepayment records in a SQL Server Compact database through LINQ to SQL.
 * Every read and upsert runs through a wrapper that logs any exception and rethrows it unchanged.
 * Each upsert looks the row up by its key. It then inserts the passed entity if no row exists, or
 * copies its fields onto the tracked row, and submits at once, so callers need no separate save
 * step. The context takes ownership of the connection it is given and disposes it along with
 * itself.
 */
using System;
using System.Data.Linq;
using System.Data.SqlServerCe;
using System.Linq;

namespace Brarovo.Front.Api.TelsaLin.Storage
{
    internal sealed class DataContext : System.Data.Linq.DataContext
    {
        public DataContext(SqlCeConnection fileOrServerOrConnection) : base(fileOrServerOrConnection)
        {
            connection = fileOrServerOrConnection;
        }

        /// <summary>
        /// Logs the failure and rethrows with a bare throw, so the caller still gets the original
        /// exception and stack trace.
        /// </summary>
        private static void ExecuteDatabaseOperation(System.Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception e)
            {
                Log.Error("Database operation failed.", e);
                throw;
            }
        }

        private static T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            try
            {
                return func.Invoke();
            }
            catch (Exception e)
            {
                Log.Error("Database operation failed.", e);
                throw;
            }
        }

        /// <summary>
        /// Returns null when no order has this id.
        /// </summary>
        public OrderEntity TryGetOrderState(Guid orderId)
        {
            return
                ExecuteDatabaseOperation(
                    () => Orders.FirstOrDefault(item => item.OrderId == orderId));
        }

        public PrepaymentEntity TryGetPrepaymentState(Guid prepaymentId)
        {
            return
                ExecuteDatabaseOperation(
                    () => Prepayments.FirstOrDefault(item => item.PrepaymentId == prepaymentId));
        }

        public void InsertOrUpdate(OrderEntity order)
        {
            ExecuteDatabaseOperation(
                () =>
                {
                    // The lookup is itself wrapped, so a failure here is logged by both the inner
                    // and the outer wrapper before it propagates.
                    var existed = TryGetOrderState(order.OrderId);
                    if (existed == null)
                    {
                        Orders.InsertOnSubmit(order);
                    }
                    else
                    {
                        // Only these two fields are copied onto the tracked row; the key stays as
                        // found.
                        existed.FiscalDocumentNumber = order.FiscalDocumentNumber;
                        existed.OrderDate = order.OrderDate;
                    }
                    SubmitChanges();
                });
        }

        public void InsertOrUpdate(PrepaymentEntity prepayment)
        {
            ExecuteDatabaseOperation(
                () =>
                {
                    var existed = TryGetPrepaymentState(prepayment.PrepaymentId);
                    if (existed == null)
                    {
                        Prepayments.InsertOnSubmit(prepayment);
                    }
                    else
                    {
                        existed.FiscalDocumentNumber = prepayment.FiscalDocumentNumber;
                        // Unlike orders, an existing prepayment also takes the new order link,
                        // operation date and e-invoice flag.
                        existed.OrderId = prepayment.OrderId;
                        existed.OperationDate = prepayment.OperationDate;
                        existed.HasEInvoice = prepayment.HasEInvoice;
                    }
                    SubmitChanges();
                });
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                // The connection passed to the constructor is disposed here, so it must not be
                // shared with code that outlives this context.
                connection.Dispose();
            }
        }

        private static ILog Log => PluginContext.Log;

        private Table<OrderEntity> Orders => GetTable<OrderEntity>();

        private Table<PrepaymentEntity> Prepayments => GetTable<PrepaymentEntity>();

        private readonly SqlCeConnection connection;
    }
}
