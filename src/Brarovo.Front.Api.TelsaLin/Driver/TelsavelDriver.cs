using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brarovo.Front.Api.Exceptions;
using static Brarovo.Front.Api.TelsaLin.Driver.TelsavelProtocol;
using Brarovo.Front.Api.TelsaLin.Resources;

namespace Brarovo.Front.Api.TelsaLin.Driver
{
    /// <summary>
    /// Класс драйвера.
    /// </summary>
    internal class TelsavelDriver
    {
        /// <summary>
        /// Коды ошибок драйвера ФР.
        /// </summary>
        public enum DeviceErrorCodes
        {
            /// <summary>
            /// Ошибка таймаута.
            /// </summary>
            Timeout = -1,
            /// <summary>
            /// Непредвиденная ошибка.
            /// </summary>
            UnexpectedError = -2,
            /// <summary>
            /// Ошибка настройки подключения.
            /// </summary>
            ErrorConnectionSettings = -3,
            /// <summary>
            /// Ошибочный тип оплаты.
            /// </summary>
            ErrorWrongPaymentId = -4,
            /// <summary>
            /// Ошибка настройки ФР.
            /// </summary>
            ErrorInSettings = -5,
            /// <summary>
            /// Ошибка считывания серийного номера.
            /// </summary>
            ErrorReadSerialNumber = -6,
            /// <summary>
            /// Отмена.
            /// </summary>
            Cancelled = -7,
            /// <summary>
            /// Ошибка оплаты кредитом при наличии сдачи.
            /// </summary>
            ErrorMixedCreditPayment = -8
        }

        /// <summary>
        /// Конструктор драйвера.
        /// </summary>
        /// <param name="settings">Настройки подключения.</param>
        public TelsavelDriver(IConnectionSettings settings)
        {
            // Only the settings are stored. Until Start runs there is no connection: Connected is
            // false, and a command sent directly fails as a DeviceException with UnexpectedError.
            connectionSettings = settings;
        }

        /// <summary>
        /// Запускает драйвер.
        /// </summary>
        public void Start()
        {
            // Each call builds and opens a new connection from the same settings and replaces the
            // field.
            connection = ConnectionFactory.CreateConnection(connectionSettings);
            connection.Open(connectionSettings);
        }

        /// <summary>
        /// Завершает работу драйвера.
        /// </summary>
        public void Stop()
        {
            // The null checks make Stop do nothing when Start never ran. Close runs before
            // Dispose.
            connection?.Close();
            connection?.Dispose();
        }

        /// <summary>
        /// Начинает печать нефискальной части чека.
        /// </summary>
        public void BeginNonFiscal()
        {
            PluginContext.Log.Info("TelsavelDriver: BeginNonFiscal");
            Execute(new BeginNonFiscalCommand());
        }

        /// <summary>
        /// Заканчивает печать нефискальной части чека.
        /// </summary>
        public void EndNonFiscal()
        {
            PluginContext.Log.Info("TelsavelDriver: EndNonFiscal");
            Execute(new EndNonFiscalCommand());
        }

        /// <summary>
        /// Печатает произвольный текст.
        /// </summary>
        /// <param name="text">Текст для печати.</param>
        /// <param name="doubleHeight">Выполнять печать двойной высоты.</param>
        public void PrintText(string text, bool doubleHeight = false)
        {
            PluginContext.Log.Info($"TelsavelDriver: PrintText text:{text}, doubleHeight:{doubleHeight}");
            Execute(new PrintTextCommand(text, doubleHeight));
        }

        /// <summary>
        /// Печатает произвольный текст.
        /// </summary>
        /// <param name="text">Текст для печати.</param>
        public void PrintText(string text)
        {
            // A call with only text binds to this overload, which sends no H parameter. The
            // two-argument overload always sends H0 or H1.
            PluginContext.Log.Info("TelsavelDriver: PrintText text:" + text);
            Execute(new PrintTextCommand(text));
        }

        /// <summary>
        /// Печатает штрикод.
        /// </summary>
        /// <param name="barcodeType">Тип штрихкода.</param>
        /// <param name="barcode">Штрихкод.</param>
        public void PrintBarcode(BarcodeType barcodeType, string barcode)
        {
            PluginContext.Log.Info($"TelsavelDriver: PrintBarcode barcodeType:{barcodeType}, barcode:{barcode}");
            // The print style is fixed at NotPrint, which packs as H0.
            Execute(new PrintBarcodeCommand(barcodeType, barcode, BarcodePrintType.NotPrint));
        }

        /// <summary>
        /// Печатает qr код.
        /// </summary>
        /// <param name="qrCode"> Сообщение для печати в Qr-коде.</param>
        /// <param name="width">Ширина</param>
        /// <param name="correction">Уровень коррекции: Допустимое значение - 0..2</param>
        public void PrintQrCode(string qrCode, int width, int correction)
        {
            PluginContext.Log.Info($"TelsavelDriver: PrintQrCode qrCode:{qrCode}, width:{width}, correction:{correction}");
            Execute(new PrintQrCodeCommand(qrCode, width, correction));
        }

        /// <summary>
        /// Выполняет внесение денег в кассу.
        /// </summary>
        /// <param name="sum">Сумма внесения.</param>
        public void PayIn(decimal sum)
        {
            PluginContext.Log.Info($"TelsavelDriver: PayIn sum:{sum}");
            // Amounts go to the device as an int in hundredths. The decimal-to-int cast truncates
            // toward zero, so 12.345 becomes 1234. A value beyond int range throws
            // OverflowException here, before Execute can wrap it. A currency of -1 leaves out the
            // H parameter, so 10.00 packs as "DEPO,V1000,T1;".
            Execute(new PayInCommand((int)(sum * 100), ClosureType.Cash, -1));
        }

        /// <summary>
        /// Выполняет выплату денег из кассы.
        /// </summary>
        /// <param name="sum">Сумма выплаты.</param>
        public void PayOut(decimal sum)
        {
            PluginContext.Log.Info($"TelsavelDriver: PayOut sum:{sum}");
            // Same conversion as PayIn: 5.50 packs as "PREL,V550,T1;".
            Execute(new PayOutCommand((int)(sum * 100), ClosureType.Cash, -1));
        }

        /// <summary>
        /// Открывает денежный ящик.
        /// </summary>
        public void OpenDrawer(int drawerNumber = 1)
        {
            PluginContext.Log.Info($"TelsavelDriver: OpenDrawer drawerNumber:{drawerNumber}");
            Execute(new OpenDrawerCommand(drawerNumber));
        }

        /// <summary>
        /// Печатает текст на дисплее покупателя.
        /// </summary>
        /// <param name="text">Текст для дисплея покупателя.</param>
        public void DisplayText(string text)
        {
            PluginContext.Log.Info("TelsavelDriver: OpenDrawer");
            // Null or empty text sends nothing, and the display keeps its previous content.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // "\r" and "\n" split separately with empty entries dropped, so "A\r\nB" gives two
            // lines, not three.
            string[] strParts = text.Split(new[]{"\r", "\n"}, StringSplitOptions.RemoveEmptyEntries);
            if (strParts.Length == 0)
            {
                return;
            }

            Execute(new DisplayCommand(1, DisplayType.Customer, strParts[0]));
            if (strParts.Length > 1)
            {
                Execute(new DisplayCommand(2, DisplayType.Customer, strParts[1]));
            }
        }

        /// <summary>
        /// Добавляет продажу товара.
        /// </summary>
        /// <param name="itemCode">Код товара.</param>
        /// <param name="department">Отдел товара.</param>
        /// <param name="price">Цена товара.</param>
        /// <param name="name">Наименование товара.</param>
        /// <param name="quantity">Количество товара.</param>
        /// <param name="isReturn">Возврат ли товар.</param>
        public void AddSale(string itemCode, int department, decimal price, string name, decimal quantity, bool isReturn = false)
        {
            PluginContext.Log.Info($"TelsavelDriver: AddSale itemCode:{itemCode}, department:{department}, price:{price}, name:{name}, quantity:{quantity}, isReturn:{isReturn}");
            // The price is converted the same way, so 2.50 becomes P250. Quantity stays decimal
            // and is formatted by the protocol.
            Execute(new SaleCommand(itemCode, department, (int)(price * 100), name, quantity, isReturn, false));
        }

        /// <summary>
        /// Добавляет продажу товара с полной скидкой.
        /// </summary>
        /// <param name="itemCode">Код товара.</param>
        /// <param name="department">Отдел товара.</param>
        /// <param name="price">Цена товара.</param>
        /// <param name="name">Наименование товара.</param>
        /// <param name="quantity">Количество товара.</param>
        /// <param name="isReturn">Возврат ли товар.</param>
        public void AddFullDiscountSale(string itemCode, int department, decimal price, string name, decimal quantity, bool isReturn = false)
        {
            PluginContext.Log.Info($"TelsavelDriver: AddFullDiscountSale itemCode:{itemCode}, department:{department}, price:{price}, name:{name}, quantity:{quantity}, isReturn:{isReturn}");
            // Same packing as AddSale, with the S3 parameter appended last.
            Execute(new SaleCommand(itemCode, department, (int)(price * 100), name, quantity, isReturn, true));
        }

        /// <summary>
        /// Предоставляет скидку на сумму.
        /// </summary>
        /// <param name="discountSum">Сумма скидки.</param>
        public void AddDiscount(decimal discountSum)
        {
            PluginContext.Log.Info($"TelsavelDriver: AddDiscount discountSum:{discountSum}");
            Execute(new DiscountSumCommand((int)(discountSum * 100)));
        }

        /// <summary>
        /// Предоставляет надбавку на сумму.
        /// </summary>
        /// <param name="increaseSum">Сумма надбавки.</param>
        public void AddIncrease(decimal increaseSum)
        {
            PluginContext.Log.Info($"TelsavelDriver: AddIncrease increaseSum:{increaseSum}");
            Execute(new IncreaseSumCommand((int)(increaseSum * 100)));
        }

        /// <summary>
        /// Предоставляет скидку по подытогу.
        /// </summary>
        /// <param name="discountSum">Сумма скидки.</param>
        public void AddSubtotalDiscount(decimal discountSum)
        {
            PluginContext.Log.Info($"TelsavelDriver: AddSubtotalDiscount discountSum:{discountSum}");
            Execute(new DiscountSumSubtotalCommand((int)(discountSum * 100)));
        }

        /// <summary>
        /// Предоставляет надбавку по подытогу.
        /// </summary>
        /// <param name="increaseSum">Сумма надбавки.</param>
        public void AddSubtotalIncrease(decimal increaseSum)
        {
            PluginContext.Log.Info($"TelsavelDriver: AddSubtotalIncrease increaseSum:{increaseSum}");
            Execute(new IncreaseSumSubtotalCommand((int)(increaseSum * 100)));
        }

        /// <summary>
        /// Добавляет лотерейный код.
        /// </summary>
        /// <param name="lotteryCode">Лотерейный код.</param>
        public void AddLotteryCode(string lotteryCode)
        {
            PluginContext.Log.Info("TelsavelDriver: AddLotteryCode lotteryCode:" + lotteryCode);
            Execute(new AddLotteryCodeCommand(lotteryCode));
        }

        /// <summary>
        /// Добавляет расчет наличными.
        /// </summary>
        /// <param name="cashPayment">Сумма оплаты наличными.</param>
        public void AddCashPayment(decimal cashPayment)
        {
            PluginContext.Log.Info($"TelsavelDriver: AddCashPayment cashPayment:{cashPayment}");
            Execute(new PayByCashCommand((int)(cashPayment * 100)));
        }

        /// <summary>
        /// Добавляет расчет картой.
        /// </summary>
        /// <param name="cardPayment">Сумма оплаты картой.</param>
        public void AddCardPayment(decimal cardPayment)
        {
            PluginContext.Log.Info($"TelsavelDriver: AddCardPayment cardPayment:{cardPayment}");
            Execute(new PayByCardCommand((int)(cardPayment * 100)));
        }

        /// <summary>
        /// Добавляет расчет картой.
        /// </summary>
        /// <param name="sum">Сумма оплаты картой.</param>
        public void AddAtmPayment(decimal sum)
        {
            PluginContext.Log.Info($"TelsavelDriver: AddAtmPayment cardPayment:{sum}");
            Execute(new PayByAtmCommand((int)(sum * 100)));
        }

        /// <summary>
        /// Добавляет расчёт кредитом, через интернет магазин, с указанием кода покупателя. 
        /// </summary>
        /// <param name="sum">Сумма оплаты.</param>
        /// <param name="customerCode">Код покупателя.</param>
        /// <param name="paymentType">Способ оплаты.</param>
        public void AddCreditPayment(decimal sum, string customerCode, int paymentType)
        {
            PluginContext.Log.Info("TelsavelDriver: AddCreditPayment clientCode:" + customerCode);
            // A null or empty customer code leaves out the C parameter. The payment type is always
            // sent.
            Execute(new PayByCredCommand((int)(sum * 100), customerCode, paymentType));
        }

        /// <summary>
        /// Добавляет расчет чеком.
        /// </summary>
        /// <param name="sum">Сумма оплаты чеком.</param>
        public void AddChequePayment(decimal sum)
        {
            PluginContext.Log.Info($"TelsavelDriver: AddChequePayment chequePayment:{sum}");
            Execute(new PayByChequeCommand((int)(sum * 100)));
        }

        /// <summary>
        /// Добавляет расчет талоном.
        /// </summary>
        /// <param name="sum">Сумма оплаты талоном.</param>
        /// <param name="voucherCount">Количество талонов.</param>
        /// <param name="type">Тип.</param>
        public void AddVoucherPayment(decimal sum, int voucherCount, int type)
        {
            PluginContext.Log.Info($"TelsavelDriver: AddVoucherPayment sum:{sum}");
            Execute(new PayByVoucherCommand((int)(sum * 100), voucherCount, type));
        }

        /// <summary>
        /// Печатает комментарий к чеку.
        /// </summary>
        /// <param name="lineNumber">Номер строки комментария.</param>
        /// <param name="text">Текст комментария.</param>
        public void PrintFooter(int lineNumber, string text)
        {
            PluginContext.Log.Info($"TelsavelDriver: PrintFooter lineNumber: {lineNumber}, text:{text}");
            Execute(new  PrintFooterCommand(lineNumber, text, false));
        }

        /// <summary>
        /// Открывает чек возврата.
        /// </summary>
        /// <param name="textHeader">Заголовок чека.</param>
        /// <param name="receiptNumber">Номер чека.</param>
        /// <param name="dateTime">Время фискализации.</param>
        /// <param name="serialNumber">Серийный номер принтера.</param>
        public void OpenReturn(string textHeader, int receiptNumber, string dateTime, string serialNumber)
        {
            PluginContext.Log.Info($"TelsavelDriver: OpenReturn textHeader:{textHeader}, receiptNumber:{receiptNumber}, dateTime:{dateTime}, serialNumber:{serialNumber}");
            Execute(new CreditNoteCommand(textHeader, receiptNumber, dateTime, serialNumber));
        }

        /// <summary>
        /// Выполняет печать подытога чека.
        /// </summary>
        public void PrintSubtotal()
        {
            PluginContext.Log.Info("TelsavelDriver: PrintSubtotal");
            Execute(new SubtotalCommand());
        }

        /// <summary>
        /// Отменяет текущую транзакцию.
        /// </summary>
        public void CancelTransaction()
        {
            PluginContext.Log.Info("TelsavelDriver: CancelCheque");
            executeAsSingleTransaction = false;
            // Queued commands are dropped without being sent, and later commands go out one by one
            // again.
            commandsTransaction.Clear();
        }

        /// <summary>
        /// Сбразывает соединение с фискальным принтером.
        /// </summary>
        public void Reset()
        {
            PluginContext.Log.Info("TelsavelDriver: Reset");
            // This packs as "FUNC,N25;", the same as Func(25).
            Execute(new GeneralFuncCommand(25));
        }

        /// <summary>
        /// Выполняет команду с заданным номером.
        /// </summary>
        /// <param name="param">Номер команды.</param>
        public void Func(int param)
        {
            PluginContext.Log.Info($"TelsavelDriver: Func, param={param}");
            Execute(new GeneralFuncCommand(param));
        }

        /// <summary>
        /// Печатает х-отчёт.
        /// </summary>
        public void PrintXReport()
        {
            PluginContext.Log.Info("TelsavelDriver: PrintXReport");
            Execute(new XReportCommand(ZReportType.DailyFinancialReport));
        }

        /// <summary>
        /// Печатает z-отчет.
        /// </summary>
        public void PrintZReport()
        {
            PluginContext.Log.Info("TelsavelDriver: PrintZReport");
            Execute(new ZReportCommand(ZReportType.DailyTaxClose));
        }

        /// <summary>
        /// Получает статус подключения к принтеру.
        /// </summary>
        public bool Connected => connection?.Connected ?? false;

        /// <summary>
        /// Получает серийный номер фискального регистратора.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                if (connection == null || !connection.Connected)
                {
                    return null;
                }

                // The serial number is read only from a live connection. Before Start, or when
                // disconnected, the result is null.
                return connection.SerialNumber;
            }
        }

        /// <summary>
        /// Начинает транзакцию.
        /// </summary>
        public void StartTransaction()
        {
            PluginContext.Log.Info("TelsavelDriver: Start transaction execution");
            // From here on, Execute queues commands instead of sending them.
            executeAsSingleTransaction = true;
        }

        /// <summary>
        /// Завершает транзакцию.
        /// </summary>
        public ResponseData EndTransaction()
        {
            PluginContext.Log.Info("TelsavelDriver: End transaction execution");
            // The mode is switched off before sending, so commands issued after this call go out
            // one by one even if this send fails.
            executeAsSingleTransaction = false;
            // Each command is followed by Environment.NewLine, so the batch is one
            // newline-separated text. With nothing queued, an empty buffer is still sent.
            var transactionCommands = commandsTransaction.Select(command => command.Value + Environment.NewLine).ToArray();
            PluginContext.Log.Info("TelsavelDriver: Transactions list: " + string.Join(string.Empty, transactionCommands));
            // Each command is encoded separately and the parts are concatenated. UTF-8 GetBytes
            // writes no BOM, so the parts join without markers. Cyrillic characters take two bytes
            // each.
            var transactionCommandBytes = Combine(transactionCommands.Select(command => defaultEncoding.GetBytes(command)).ToArray());
            ResponseData response;
            try
            {
                response = ExecuteWithRetry(transactionCommandBytes);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"TelsavelDriver: Execute failed with exception: {e}");
                if (!(e is DeviceException)) //Пробрасываем ошибку драйвера дальше как есть
                {
                    throw new DeviceException((int)DeviceErrorCodes.UnexpectedError, TelsavelResources.UnexpectedError, e);
                }

                throw;
            }
            finally
            {
                // The buffer is cleared in finally, so a failed batch is never carried into the
                // next transaction.
                commandsTransaction.Clear();
            }

            if (!response.Success)
            {
                PluginContext.Log.Error($"TelsavelDriver: Execute completed with error: {response.ErrorCode}, {response.ErrorMessage}");
                throw new DeviceException(response.ErrorCode, response.ErrorMessage);
            }

            return response;
        }

        /// <summary>
        /// Выполняет команду.
        /// </summary>
        /// <param name="command">Команда для выполнения.</param>
        private ResponseData Execute(Command command)
        {
            // A queued command gets a placeholder success response with code 0 and empty texts. It
            // says nothing about whether the device will accept the command; device errors surface
            // only at EndTransaction.
            if (!executeAsSingleTransaction)
            {
                return ExecuteSingle(command);
            }

            commandsTransaction.Add(command);
            return new ResponseData(0, string.Empty, string.Empty);
        }

        /// <summary>
        /// Выполняет команду.
        /// </summary>
        /// <param name="command">Команда для выполнения.</param>
        private ResponseData ExecuteSingle(Command command)
        {
            PluginContext.Log.Info("TelsavelDriver: Execute command: " + command.Value);
            ResponseData response;
            try
            {
                response = ExecuteWithRetry(defaultEncoding.GetBytes(command.Value));
            }
            catch (Exception e)
            {
                // A DeviceException from the connection is rethrown with its stack intact. Any
                // other exception becomes a DeviceException with UnexpectedError and keeps the
                // original as its inner exception. This includes the null connection before Start.
                PluginContext.Log.Error($"TelsavelDriver: Execute failed with exception: {e}");
                if (!(e is DeviceException)) //Пробрасываем ошибку драйвера дальше как есть
                {
                    throw new DeviceException((int)DeviceErrorCodes.UnexpectedError, TelsavelResources.UnexpectedError, e);
                }

                throw;
            }

            // A reply that arrives but reports failure becomes a DeviceException carrying the
            // device's own code and message.
            if (!response.Success)
            {
                PluginContext.Log.Error($"TelsavelDriver: Execute completed with error: {response.ErrorCode}, {response.ErrorMessage}");
                throw new DeviceException(response.ErrorCode, response.ErrorMessage);
            }

            return response;
        }

        /// <summary>
        /// Выполняет команду несколько раз при неудачной попытке.
        /// </summary>
        /// <param name="command">Команда для выполнения.</param>
        private ResponseData ExecuteWithRetry(byte[] command)
        {
            // timeoutRetryCount is the total number of attempts, not the number of extra retries.
            // With 2, a first timeout is logged and the command is sent again, and a second
            // timeout is thrown. A DeviceException with any other code, and any other exception
            // type, fails at once. In transaction mode the whole batch is sent again.
            var retryCounter = 0;
            while (true)
            {
                retryCounter++;

                try
                {
                    return connection.ExecuteCommand(command);
                }
                catch (DeviceException e)
                {
                    if (e.InternalErrorCode != (long)DeviceErrorCodes.Timeout || retryCounter >= timeoutRetryCount)
                    {
                        throw;
                    }

                    PluginContext.Log.Error($"TelsavelDriver ExecuteWithRetry failed with exception: {e}; retryCounter:{retryCounter}");
                }
            }
        }

        /// <summary>
        /// Объединяет массивы в один массив.
        /// </summary>
        /// <param name="arrays">Массивы для объединения.</param>
        private byte[] Combine(params byte[][] arrays)
        {
            // The result is sized to the total length up front. The offset advances by each
            // array's length, so the parts land back to back in argument order.
            byte[] rv = new byte[arrays.Sum(a => a.Length)];
            int offset = 0;
            foreach (byte[] array in arrays)
            {
                Buffer.BlockCopy(array, 0, rv, offset, array.Length);
                offset += array.Length;
            }

            return rv;
        }

        /// <summary>
        /// Текущее соединение с РТС-ФР.
        /// </summary>
        private IConnection connection;

        /// <summary>
        /// Настройки соединения с РТС-ФР.
        /// </summary>
        private readonly IConnectionSettings connectionSettings;
        
        /// <summary>
        /// Режим выполнения в рамках одной транзакции.
        /// </summary>
        private bool executeAsSingleTransaction;

        /// <summary>
        /// Кодировка, используемая для отправки команд по умолчанию.
        /// </summary>
        private readonly Encoding defaultEncoding = Encoding.UTF8;

        /// <summary>
        /// Количество попыток для повторного выполнения команды при таймауте.
        /// </summary>
        private readonly int timeoutRetryCount = 2;

        /// <summary>
        /// Список команд в транзакции.
        /// </summary>
        private readonly List<Command> commandsTransaction = new List<Command>();
    }
}
