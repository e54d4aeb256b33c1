/*
 * Builds text commands for a device protocol as plain strings. Each nested Command subclass
 * supplies a short code and, in its constructor, appends typed Parameter objects in the order they
 * must appear. Reading Command.Value joins the code, a comma before each parameter's packed text
 * and a closing semicolon, so the string is rebuilt from the parameter list on every read. Each
 * Parameter packs as a letter code, optional brackets and its value, with numbers formatted
 * through one shared culture set up in the static constructor. Optional parameters are left out by
 * checks in the constructors, with -1, zero, false, None or an empty string marking an absent
 * value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brarovo.Front.Api.TelsaLin.Driver
{
    public abstract class TelsavelProtocol
    {
        // ReSharper disable once InconsistentNaming
        private static readonly CultureInfo DefaultCultureInfo;

        /// <summary>
        /// CultureInfo.InvariantCulture is read-only, so it is cloned before its NumberFormat is
        /// changed; the copy keeps "." as the decimal separator and has an empty group separator,
        /// and every numeric parameter below formats through it.
        /// </summary>
        static TelsavelProtocol()
        {
            DefaultCultureInfo = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            DefaultCultureInfo.NumberFormat.NumberGroupSeparator = string.Empty;
        }

        #region Common elements

        /// <summary>Команды.</summary>
        public abstract class Command
        {
            private const string DefaultSeparator = ",";

            private const string DefaultEndSuffix = ";";

            /// <summary>
            /// Marker for an omitted optional int argument: constructors compare against it and
            /// skip the parameter, so a real value of -1 can never be sent.
            /// </summary>
            protected const int defaultLackOfValue = -1;
            
            /// <summary>Текст команды.</summary>
            public string Value
            {
                // Example: a command with code "DISC" and one parameter packed as "%10.00" gives
                // "DISC,%10.00;"; with no parameters the result is just the code plus ";".
                get
                {
                    return Code + string.Concat(Parameters.Select(parameter => Separator + parameter.PackedValue)) + EndSuffix;
                }
            }

            /// <summary>
            /// Text written before the parameters; ZReportCommand and XReportCommand put a whole
            /// extra command and a line break in it, and CancelReceiptCommand puts a parameter in
            /// it.
            /// </summary>
            protected abstract string Code { get; }

            /// <summary>Параметры команды.</summary>
            protected IList<Parameter> Parameters { get; private set; }

            /// <summary>Разделитель между кодом и первым параметром команды.</summary>
            protected virtual string Separator
            {
                // Despite the summary, Value puts this before every parameter, not only the first.
                get { return DefaultSeparator; }
            }

            /// <summary>Окончание команды (обычно ";").</summary>
            protected virtual string EndSuffix
            {
                get { return DefaultEndSuffix; }
            }

            /// <summary>
            /// The base constructor runs before the subclass constructor body, so the list already
            /// exists when subclasses add to it.
            /// </summary>
            protected Command()
            {
                Parameters = new List<Parameter>();
            }
        }

        #endregion

        #region Commands

        public sealed class SaleCommand : Command
        {
            protected override string Code
            {
                get { return "PLUD"; }
            }

            /// <summary>
            /// Parameters go out in the order C, N, P and ":" and then any of Q, R and S3;
            /// SaleCommand("12", 1, 250, "Tea", 2, true) gives "PLUD,C[12],N1,P250,:Tea,Q2,R;".
            /// </summary>
            public SaleCommand(string pluCode, int department, int price, string description, decimal quantity = 1, bool isReturn = false, bool isFullDiscount = false)
            {
                Parameters.Add(new PluCodeParameter(pluCode));
                Parameters.Add(new DepartmentParameter(department));
                Parameters.Add(new PriceParameter(price));
                Parameters.Add(new DescriptionParameter(description));
                // Decimal equality ignores scale, so 1.0m and 1.000m are also treated as the
                // default and no Q is sent.
                if (quantity != 1) Parameters.Add(new QuantityParameter(quantity));
                if (isReturn) Parameters.Add(new ReturnParameter());
                if (isFullDiscount) Parameters.Add(new FullDiscountParameter());
            }
        }

        public sealed class DiscountCommand : Command
        {
            protected override string Code
            {
                get { return "DISC"; }
            }

            /// <summary>
            /// DiscountCommand(10) gives "DISC,%10.00;"; the percent is always sent with two
            /// decimals.
            /// </summary>
            public DiscountCommand(decimal discountPercent)
            {
                Parameters.Add(new PercentModifierParameter(discountPercent));
            }
        }

        public sealed class IncreaseCommand : Command
        {
            protected override string Code
            {
                get { return "MAGG"; }
            }

            public IncreaseCommand(decimal increasePercent)
            {
                Parameters.Add(new PercentModifierParameter(increasePercent));
            }
        }

        public sealed class SubtotalDiscountCommand : Command
        {
            protected override string Code
            {
                get { return "DOST"; }
            }

            /// <summary>
            /// Same single-percent layout as DiscountCommand, only the code differs; 5.5 gives
            /// "DOST,%5.50;".
            /// </summary>
            public SubtotalDiscountCommand(decimal discountPercent)
            {
                Parameters.Add(new PercentModifierParameter(discountPercent));
            }
        }

        public sealed class SubtotalIncreaseCommand : Command
        {
            protected override string Code
            {
                get { return "MOST"; }
            }

            public SubtotalIncreaseCommand(decimal increasePercent)
            {
                Parameters.Add(new PercentModifierParameter(increasePercent));
            }
        }

        public sealed class DiscountSumCommand : Command
        {
            protected override string Code
            {
                get { return "COUP"; }
            }

            /// <summary>
            /// The sum is an integer in minor currency units, as CommonSumParameter documents;
            /// DiscountSumCommand(150) gives "COUP,V150;".
            /// </summary>
            public DiscountSumCommand(int sum)
            {
                Parameters.Add(new CommonSumParameter(sum));
            }
        }

        public sealed class IncreaseSumCommand : Command
        {
            protected override string Code
            {
                get { return "ADDI"; }
            }

            public IncreaseSumCommand(int sum)
            {
                Parameters.Add(new CommonSumParameter(sum));
            }
        }

        public sealed class DiscountSumSubtotalCommand : Command
        {
            protected override string Code
            {
                get { return "COST"; }
            }

            public DiscountSumSubtotalCommand(int sum)
            {
                Parameters.Add(new CommonSumParameter(sum));
            }
        }

        public sealed class IncreaseSumSubtotalCommand : Command
        {
            protected override string Code
            {
                get { return "ADDS"; }
            }

            public IncreaseSumSubtotalCommand(int sum)
            {
                Parameters.Add(new CommonSumParameter(sum));
            }
        }

        public sealed class AddLotteryCodeCommand : Command
        {
            protected override string Code
            {
                get { return "LOTT"; }
            }

            public AddLotteryCodeCommand(string lotteryCode)
            {
                Parameters.Add(new CommonCodeParameter(lotteryCode));
            }
        }

        public sealed class PayByCashCommand : Command
        {
            protected override string Code
            {
                get { return "CASH"; }
            }

            /// <summary>
            /// A sum of zero or less sends no amount at all, giving "CASH;"; the same rule holds
            /// for cheque and card payments below.
            /// </summary>
            public PayByCashCommand(int sum)
            {
                if (sum > 0) Parameters.Add(new CommonSumParameter(sum));
            }
        }

        public sealed class PayByChequeCommand : Command
        {
            protected override string Code
            {
                get { return "CHEQ"; }
            }

            public PayByChequeCommand(int sum)
            {
                if (sum > 0) Parameters.Add(new CommonSumParameter(sum));
            }
        }

        public sealed class PayByCardCommand : Command
        {
            protected override string Code
            {
                get { return "CARD"; }
            }

            public PayByCardCommand(int sum)
            {
                if (sum > 0) Parameters.Add(new CommonSumParameter(sum));
            }
        }

        public sealed class PayByAtmCommand : Command
        {
            protected override string Code
            {
                get { return "BANC"; }
            }

            /// <summary>
            /// Unlike cash, cheque and card, the amount is always sent here, even when it is zero
            /// or negative.
            /// </summary>
            public PayByAtmCommand(int sum)
            {
                Parameters.Add(new CommonSumParameter(sum));
            }
        }

        public sealed class PayByCredCommand : Command
        {
            protected override string Code
            {
                get { return "CRED"; }
            }

            /// <summary>
            /// Output is V, then C only when customerCode is non-empty, then T; (1000, "42", 1)
            /// gives "CRED,V1000,C42,T1;" and (1000, null, 1) gives "CRED,V1000,T1;".
            /// </summary>
            public PayByCredCommand(int sum, string customerCode, int paymentType)
            {
                Parameters.Add(new CommonSumParameter(sum));
                if (!string.IsNullOrEmpty(customerCode))
                    Parameters.Add(new CommonCodeParameter(customerCode));
                Parameters.Add(new CommonTypeParameter(paymentType));
            }
        }

        public sealed class PayByVoucherCommand : Command
        {
            protected override string Code
            {
                get { return "TICK"; }
            }

            /// <summary>
            /// The int quantity converts to decimal for QuantityParameter, so 3 is written as "Q3".
            /// </summary>
            public PayByVoucherCommand(int sum, int quantity, int type)
            {
                Parameters.Add(new CommonSumParameter(sum));
                Parameters.Add(new QuantityParameter(quantity));
                Parameters.Add(new CommonTypeParameter(type));
            }
        }

        public sealed class CancelReceiptCommand : Command
        {
            protected override string Code
            {
                // No parameters are added, so Value returns this text plus ";", which is "FUNC,
                // N25;" with the space kept as written.
                get { return "FUNC, N25"; }
            }
        }

        /// <summary>
        /// Sent as its integer value through ClosureTypeParameter, so Cash becomes "T1".
        /// </summary>
        public enum ClosureType
        {
            None = 0,
            Cash = 1,
            Check = 2,
            CreditCard = 3,
        }

        public abstract class PayInOutCommand : Command
        {
            /// <summary>
            /// Order is V, then H only if a currency was given, then T always; here
            /// ClosureType.None is still sent as "T0", unlike in CreditRecoveryCommand.
            /// </summary>
            public PayInOutCommand(int value, int currencyType, ClosureType closureType)
            {
                Parameters.Add(new CommonSumParameter(value));
                if (currencyType != defaultLackOfValue) Parameters.Add(new CurrencyTypeParameter(currencyType));
                Parameters.Add(new ClosureTypeParameter((int)closureType));
            }
        }
        
        public sealed class PayInCommand : PayInOutCommand
        {
            protected override string Code
            {
                get { return "DEPO"; }
            }

            /// <summary>
            /// Argument order differs from the base constructor, but output order is fixed by the
            /// base: PayInCommand(500, ClosureType.Cash, 2) gives "DEPO,V500,H2,T1;".
            /// </summary>
            public PayInCommand(int value, ClosureType closureType, int currencyType = defaultLackOfValue)
                : base(value, currencyType, closureType)
            {
            }
        }

        public sealed class PayOutCommand : PayInOutCommand
        {
            protected override string Code
            {
                get { return "PREL"; }
            }

            public PayOutCommand(int value, ClosureType closureType, int currencyType = defaultLackOfValue)
                : base(value, currencyType, closureType)
            {
            }
        }

        public sealed class BeginNonFiscalCommand : Command
        {
            protected override string Code
            {
                get { return "OPNF"; }
            }
        }

        public sealed class EndNonFiscalCommand : Command
        {
            protected override string Code
            {
                get { return "CLNF"; }
            }
        }

        public sealed class PrintTextCommand : Command
        {
            protected override string Code
            {
                get { return "PRNT"; }
            }

            /// <summary>
            /// This overload always sends H, as "H0" or "H1"; by C# overload rules a call with only
            /// text binds to the one-argument constructor below, so this one runs only when
            /// doubleHeight is passed explicitly.
            /// </summary>
            public PrintTextCommand(string text, bool doubleHeight = false)
            {
                Parameters.Add(new DescriptionParameter(text));
                Parameters.Add(new DoubleHeightParameter(doubleHeight));
            }

            /// <summary>
            /// Sends only the text, giving "PRNT,:text;" with no H parameter.
            /// </summary>
            public PrintTextCommand(string text)
            {
                Parameters.Add(new DescriptionParameter(text));
            }
        }

        public sealed class SubtotalCommand : Command
        {
            protected override string Code
            {
                get { return "SUBT"; }
            }
        }

        public sealed class GeneralFuncCommand : Command
        {
            protected override string Code
            {
                get { return "FUNC"; }
            }

            /// <summary>
            /// GeneralFuncCommand(5) gives "FUNC,N5;".
            /// </summary>
            public GeneralFuncCommand(int number)
            {
                Parameters.Add(new CommonNumberParameter(number));
            }
        }
        
        /// <summary>
        /// The numeric value is sent as the N parameter of the report commands.
        /// </summary>
        public enum ZReportType
        {
            DailyTaxClose = 1, // Ежедневный отчёт с гашением
            DailyFinancialReport = 3, // Ежедневный финансовый отчёт
        }

        public sealed class ZReportCommand : Command
        {
            protected override string Code
            {
                get
                {
                    // Two commands are packed into one string, separated by Environment.NewLine,
                    // which depends on the platform; with DailyTaxClose Value becomes "ZKEY;" +
                    // newline + "FUNC,N1;".
                    return "ZKEY;" + Environment.NewLine + "FUNC";
                }
            }

            public ZReportCommand(ZReportType reportType)
            {
                Parameters.Add(new ZReportTypeParameter((int)reportType));
            }
        }

        public sealed class XReportCommand : Command
        {
            protected override string Code
            {
                get
                {
                    return "XKEY;" + Environment.NewLine + "FUNC";
                }
            }

            /// <summary>
            /// Reuses ZReportType for its number; only the leading "XKEY;" differs from
            /// ZReportCommand.
            /// </summary>
            public XReportCommand(ZReportType reportType)
            {
                Parameters.Add(new ZReportTypeParameter((int)reportType));
            }
        }

        /// <summary>
        /// Produces the same text "OPNF;" as BeginNonFiscalCommand; CloseNonfiscalReceiptCommand
        /// likewise matches EndNonFiscalCommand with "CLNF;".
        /// </summary>
        public sealed class OpenNonfiscalReceiptCommand : Command
        {
            protected override string Code
            {
                get { return "OPNF"; }
            }
        }

        public sealed class CloseNonfiscalReceiptCommand : Command
        {
            protected override string Code
            {
                get { return "CLNF"; }
            }
        }

        public sealed class SetOperatorCommand : Command
        {
            protected override string Code
            {
                get { return "OPER"; }
            }

            public SetOperatorCommand(int operatorCode)
            {
                // SetOperatorCommand(3) gives "OPER,C3;".
                Parameters.Add(new CommonCodeParameter(operatorCode));
            }
        }

        public sealed class CreditRecoveryCommand : Command
        {
            protected override string Code
            {
                get { return "RECO"; }
            }

            /// <summary>
            /// V and C are always sent; H is added only when currencyType is not -1 and T only when
            /// closureType is not None, so (700, 12) gives "RECO,V700,C12;".
            /// </summary>
            public CreditRecoveryCommand(int value, int clientCode, int currencyType = defaultLackOfValue, ClosureType closureType = ClosureType.None)
            {
                Parameters.Add(new CommonSumParameter(value));
                Parameters.Add(new CommonCodeParameter(clientCode));
                if (currencyType != defaultLackOfValue) Parameters.Add(new CurrencyTypeParameter(currencyType));
                if (closureType != ClosureType.None) Parameters.Add(new ClosureTypeParameter((int)closureType));
            }
        }

        public sealed class CreditNoteCommand : Command
        {
            protected override string Code
            {
                get
                {
                    return "NDCR";
                }
            }

            /// <summary>
            /// The header is sent only when non-empty; the remaining three parameters are always
            /// sent, in the order N, D and "&gt;".
            /// </summary>
            public CreditNoteCommand(string textHeader, int receiptNumber, string date, string serialNumber)
            {
                if (!string.IsNullOrEmpty(textHeader)) Parameters.Add(new DescriptionParameter(textHeader));

                // Left-pads with zeros to at least eight characters: 123 becomes "00000123", while
                // a number already longer than eight digits is left unchanged.
                string fullReceiptNumber = receiptNumber.ToString(CultureInfo.InstalledUICulture);
                while (fullReceiptNumber.Length < 8)
                {
                    fullReceiptNumber = "0" + fullReceiptNumber;
                }
                Parameters.Add(new CommonNumberParameter(fullReceiptNumber));

                // date must not be null, since reading Length on it would throw; a five-character
                // "90616" is padded to "090616", and longer strings pass unchanged.
                string fullDate = date;// e.g. 090616
                while (fullDate.Length < 6)
                {
                    fullDate = "0" + fullDate;
                }
                Parameters.Add(new DateParameter(fullDate));

                // The serial number is sent verbatim after the ">" code.
                Parameters.Add(new SerialNumberParameter(serialNumber));
            }
        }

        public sealed class PrintFooterCommand : Command
        {
            protected override string Code
            {
                get
                {
                    return "EXTL";
                }
            }

            /// <summary>
            /// H is added only when doubleHeight is true, so (2, "Thanks") gives "EXTL,N2,:Thanks;"
            /// and with true it ends ",H1;".
            /// </summary>
            public PrintFooterCommand(int lineNumber , string description, bool doubleHeight = false)
            {
                Parameters.Add(new CommonNumberParameter(lineNumber));
                Parameters.Add(new DescriptionParameter(description));
                if (doubleHeight) Parameters.Add(new DoubleHeightParameter(doubleHeight));
            }
        }

        public enum DisplayType
        {
            Operator = 1,
            Customer = 2,
        }

        public sealed class DisplayCommand : Command
        {
            protected override string Code
            {
                get { return "DISP"; }
            }

            /// <summary>
            /// The display type travels as a C parameter holding its number: (1,
            /// DisplayType.Customer, "Hi") gives "DISP,N1,C2,:Hi;".
            /// </summary>
            public DisplayCommand(int lineNumber, DisplayType displayType, string message)
            {
                Parameters.Add(new CommonNumberParameter(lineNumber));
                Parameters.Add(new CommonCodeParameter((int)displayType));
                Parameters.Add(new DescriptionParameter(message));
            }
        }

        public sealed class OpenDrawerCommand : Command
        {
            protected override string Code
            {
                get { return "OPEN"; }
            }

            /// <summary>
            /// OpenDrawerCommand(1) gives "OPEN,N1;".
            /// </summary>
            public OpenDrawerCommand(int drawerNumber)
            {
                Parameters.Add(new CommonNumberParameter(drawerNumber));
            }
        }

        /// <summary>
        /// Sent as its integer value through BarcodeTypeParameter, so Ean8 becomes "T2".
        /// </summary>
        public enum BarcodeType
        {
            Ean13 = 1,
            Ean8 = 2,
            Code39 = 3,
            Code128 = 4,
            UpcA = 5,
            UpcE = 6, //'UPC-E0 (11-ти значный, первая цифра 0)
            Itf = 7,
            Codabar = 8,
            Code93 = 9,
            Code32 = 10,
            Code128C = 11,
            Code128B = 12,
            Code39Nochkdig = 13,
            Interleaved2Su5 = 14,
        }

        public enum BarcodePrintType
        {
            NotPrint = 0,
            PrintAbove = 1,
            PrintBelow = 2,
            PrintAboveandBelow = 3,
        }

        public sealed class PrintBarcodeCommand : Command
        {
            protected override string Code
            {
                get { return "BARC"; }
            }

            /// <summary>
            /// Order is T, ":" and H: (BarcodeType.Ean13, "123", BarcodePrintType.PrintBelow) gives
            /// "BARC,T1,:123,H2;".
            /// </summary>
            public PrintBarcodeCommand(BarcodeType barcodeType, string code, BarcodePrintType printType)
            {
                Parameters.Add(new BarcodeTypeParameter((int)barcodeType));
                Parameters.Add(new DescriptionParameter(code));
                Parameters.Add(new BarcodePrintingStyleParameter((int)printType));
            }
        }

        public sealed class PrintQrCodeCommand : Command
        {
            protected override string Code
            {
                get { return "QRCO"; }
            }

            /// <summary>
            /// Order is ":" text, W and E, each integer passed through unchecked: ("abc", 4, 1)
            /// gives "QRCO,:abc,W4,E1;".
            /// </summary>
            public PrintQrCodeCommand(string code, int width, int correction)
            {
                Parameters.Add(new DescriptionParameter(code));
                Parameters.Add(new QrCodeWidthParameter(width));
                Parameters.Add(new QrCodeCorrectionParameter(correction));
            }
        }

        #endregion

        #region Parameters

        /// <summary>Параметры команд.</summary>
        public abstract class Parameter
        {
            /// <summary>Код параметра.</summary>
            protected abstract string Code { get; }

            /// <summary>
            /// Empty by default, so most parameters pack as code followed directly by value;
            /// PluCodeParameter overrides both separators.
            /// </summary>
            protected virtual string StartSeparator
            {
                get
                {
                    return "";
                }
            }

            protected virtual string EndSeparator
            {
                get
                {
                    return "";
                }
            }

            /// <summary>
            /// Flag parameters such as ReturnParameter never set this, leaving it null; string
            /// concatenation treats null as empty, so they pack as their bare code.
            /// </summary>
            protected string Value { get; set; }

            /// <summary>Значение параметра с кодом.</summary>
            public virtual string PackedValue
            {
                // Example: a price of 250 packs as "P250" and ReturnParameter as "R".
                get { return Code + StartSeparator + Value + EndSeparator; }
            }
        }
        
        /// <summary>Код позиции меню (PLU).</summary>
        private sealed class PluCodeParameter : Parameter
        {
            protected override string Code
            {
                get { return "C"; }
            }

            /// <summary>
            /// A value longer than one character is wrapped in brackets, so "12" packs as "C[12]"
            /// and "5" as "C5"; an empty value packs as just "C".
            /// </summary>
            protected override string StartSeparator
            {
                get
                {
                    return Value.Length > 1 ? "[" : string.Empty;
                }
            }

            protected override string EndSeparator
            {
                get
                {
                    return Value.Length > 1 ? "]" : string.Empty;
                }
            }

            /// <summary>
            /// A null code throws when packed, because both separators read Value.Length.
            /// </summary>
            public PluCodeParameter(string pluCode)
            {
                Value = pluCode;
            }
        }

        /// <summary>Номер отдела.</summary>
        private sealed class DepartmentParameter : Parameter
        {
            protected override string Code
            {
                get { return "N"; }
            }

            public DepartmentParameter(int departmentCode)
            {
                Value = departmentCode.ToString(DefaultCultureInfo);
            }
        }

        /// <summary>Цена позиции (PLU).</summary>
        private sealed class PriceParameter : Parameter
        {
            protected override string Code
            {
                get { return "P"; }
            }

            public PriceParameter(int price)
            {
                Value = price.ToString(DefaultCultureInfo);
            }
        }

        /// <summary>Описание позиции (PLU).</summary>
        private sealed class DescriptionParameter : Parameter
        {
            /// <summary>
            /// The ":" code is followed by the text as given, with no escaping of "," or ";" inside
            /// it.
            /// </summary>
            protected override string Code
            {
                get { return ":"; }
            }

            public DescriptionParameter(string description)
            {
                Value = description;
            }
        }

        /// <summary>Дата.</summary>
        private sealed class DateParameter : Parameter
        {
            protected override string Code
            {
                get { return "D"; }
            }

            public DateParameter(string date)
            {
                Value = date;
            }
        }

        /// <summary>Количество позиций (PLU).</summary>
        private sealed class QuantityParameter : Parameter
        {
            protected override string Code
            {
                get { return "Q"; }
            }

            public QuantityParameter(decimal quantity)
            {
                // Up to three decimals with trailing zeros dropped: 2 gives "2", 1.5 gives "1.5"
                // and 1.25 gives "1.25"; further digits are rounded away.
                Value = quantity.ToString("0.###", DefaultCultureInfo);
            }
        }

        private sealed class CommonTypeParameter : Parameter
        {
            protected override string Code
            {
                get { return "T"; }
            }

            public CommonTypeParameter(int type)
            {
                Value = type.ToString(DefaultCultureInfo);
            }
        }

        /// <summary>Наценка или скидка в процентах.</summary>
        private sealed class PercentModifierParameter : Parameter
        {
            protected override string Code
            {
                get { return "%"; }
            }

            public PercentModifierParameter(decimal percent)
            {
                // Always two decimals and at least one integer digit: 10 gives "10.00", 0.5 gives
                // "0.50" and 123.456 gives "123.46".
                Value = percent.ToString("##0.00", DefaultCultureInfo);
            }
        }

        /// <summary>Сумма.</summary>
        private sealed class CommonSumParameter : Parameter
        {
            protected override string Code
            {
                get { return "V"; }
            }

            /// <param name="sum">Сумма в копейках</param>
            public CommonSumParameter(int sum)
            {
                // Written as a plain integer with no grouping, so 150000 stays "150000".
                Value = sum.ToString(DefaultCultureInfo);
            }
        }

        private sealed class SerialNumberParameter : Parameter
        {
            protected override string Code
            {
                get
                {
                    return ">";
                }
            }

            public SerialNumberParameter(string serialNumber)
            {
                Value = serialNumber;
            }
        }


        /// <summary>Код.</summary>
        private sealed class CommonCodeParameter : Parameter
        {
            protected override string Code
            {
                get { return "C"; }
            }

            public CommonCodeParameter(int code)
            {
                Value = code.ToString(DefaultCultureInfo);
            }

            /// <summary>
            /// String codes are sent unchanged, without the brackets PluCodeParameter adds,
            /// although both use the letter C.
            /// </summary>
            public CommonCodeParameter(string code)
            {
                Value = code;
            }
        }

        /// <summary>Number parameter. Serves to set operator number, tax group number and so on.</summary>
        private sealed class CommonNumberParameter : Parameter
        {
            protected override string Code
            {
                get { return "N"; }
            }

            public CommonNumberParameter(int number)
            {
                Value = number.ToString(DefaultCultureInfo);
            }

            /// <summary>
            /// Lets CreditNoteCommand keep its leading zeros, which the int overload would drop.
            /// </summary>
            public CommonNumberParameter(string numberAsString)
            {
                Value = numberAsString;
            }
        }

        private sealed class ReturnParameter : Parameter
        {
            protected override string Code
            {
                get { return "R"; }
            }
        }

        private sealed class FullDiscountParameter : Parameter
        {
            protected override string Code
            {
                // Pure flag: packs as "S3" with no value.
                get { return "S3"; }
            }
        }

        private sealed class DoubleHeightParameter : Parameter
        {
            protected override string Code
            {
                get { return "H"; }
            }

            public DoubleHeightParameter(bool doubleHeight)
            {
                // The flag is always written as a digit, "1" or "0", after H.
                Value = doubleHeight ? "1" : "0";
            }
        }

        private sealed class ZReportTypeParameter : Parameter
        {
            protected override string Code
            {
                get { return "N"; }
            }

            public ZReportTypeParameter(int reportNumber)
            {
                Value = reportNumber.ToString(DefaultCultureInfo);
            }
        }

        private sealed class CurrencyTypeParameter : Parameter
        {
            protected override string Code
            {
                // The letter H also serves DoubleHeightParameter and
                // BarcodePrintingStyleParameter; which meaning applies depends only on the command
                // it sits in.
                get { return "H"; }
            }

            public CurrencyTypeParameter(int currencyType)
            {
                Value = currencyType.ToString(DefaultCultureInfo);
            }
        }

        private sealed class ClosureTypeParameter : Parameter
        {
            protected override string Code
            {
                // Shares the letter T with CommonTypeParameter and BarcodeTypeParameter.
                get { return "T"; }
            }

            public ClosureTypeParameter(int closureType)
            {
                Value = closureType.ToString(DefaultCultureInfo);
            }
        }

        private sealed class BarcodeTypeParameter : Parameter
        {
            protected override string Code
            {
                get { return "T"; }
            }

            public BarcodeTypeParameter(int barcodeType)
            {
                Value = barcodeType.ToString(DefaultCultureInfo);
            }
        }

        private sealed class BarcodePrintingStyleParameter : Parameter
        {
            protected override string Code
            {
                get { return "H"; }
            }

            public BarcodePrintingStyleParameter(int printType)
            {
                Value = printType.ToString(DefaultCultureInfo);
            }
        }

        private sealed class QrCodeWidthParameter : Parameter
        {
            protected override string Code
            {
                get { return "W"; }
            }

            public QrCodeWidthParameter(int width)
            {
                Value = width.ToString(DefaultCultureInfo);
            }
        }

        private sealed class QrCodeCorrectionParameter : Parameter
        {
            protected override string Code
            {
                get { return "E"; }
            }

            public QrCodeCorrectionParameter(int correction)
            {
                // The correction level is written as a plain integer with no range check.
                Value = correction.ToString(DefaultCultureInfo);
            }
        }

        #endregion
    }
}
