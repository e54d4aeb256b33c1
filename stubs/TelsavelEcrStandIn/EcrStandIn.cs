// Stand-in for the TELSAVEL ECR (an Italian fiscal printer), which is a device and is not here.
// It answers the files that the plug-in's FileConnection writes in the working folder: for port N it
// waits for SR_START.00N, runs the command lines of SR_DATI.00N, and answers with SR_OUT.00N (the
// printout) and then FINESCO.00N, or with SR_ERR.00N holding "E<code>: <message>" for a command it
// refuses. It keeps its own state (open document, totals, receipt and Z counters, the last kept in
// a file so that they go on from run to run) and writes SR_STATUS.xml with its serial number.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Telsavel.EcrStandIn
{
    public sealed class EcrStandIn : IDisposable
    {
        public const string DefaultSerialNumber = "99MEX000001";

        private const string StateFileName = "TELSAVEL_STANDIN.txt";
        private const int Width = 40;

        private readonly string folder;
        private readonly string suffix;
        private readonly string serialNumber;
        private readonly List<string> received = new List<string>();
        private readonly List<string> printouts = new List<string>();
        private Thread thread;
        private volatile bool stopping;

        // state kept from run to run
        private int zReports;
        private int documents;
        private long dayTotal;

        // state of the current run
        private Receipt receipt;
        private bool nonFiscalOpen;
        private string key = "REG";
        private readonly SortedDictionary<int, string> footer = new SortedDictionary<int, string>();
        private StringBuilder printout;

        public EcrStandIn(string folder, int port, string serialNumber = DefaultSerialNumber)
        {
            this.folder = folder;
            this.serialNumber = serialNumber;
            suffix = ".00" + port;
            var state = Path.Combine(folder, StateFileName);
            if (File.Exists(state))
            {
                var values = File.ReadAllText(state).Split(' ').Select(v => long.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                (zReports, documents, dayTotal) = ((int)values[0], (int)values[1], values[2]);
            }
        }

        /// <summary>Where the command lines and printouts are also written, when set.</summary>
        public TextWriter Output { get; set; }

        public IReadOnlyList<string> Received
        {
            get { lock (received) return received.ToList(); }
        }

        public IReadOnlyList<string> Printouts
        {
            get { lock (received) return printouts.ToList(); }
        }

        public string[] Display { get; } = new string[2];

        public int DrawerOpenings { get; private set; }

        public void Start()
        {
            Directory.CreateDirectory(Path.Combine(folder, "pending"));
            File.WriteAllText(Path.Combine(folder, "SR_STATUS.xml"),
                $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Status>\n  <Matricola>{serialNumber}</Matricola>\n</Status>\n");
            thread = new Thread(Run) { IsBackground = true, Name = "TELSAVEL ECR stand-in" };
            thread.Start();
        }

        public void Dispose()
        {
            stopping = true;
            thread?.Join();
        }

        private void Run()
        {
            var start = Path.Combine(folder, "SR_START" + suffix);
            while (!stopping)
            {
                if (!File.Exists(start))
                {
                    Thread.Sleep(10);
                    continue;
                }
                var commands = File.ReadAllText(Path.Combine(folder, "SR_DATI" + suffix));
                File.Delete(start);
                Answer(commands);
            }
        }

        private void Answer(string commands)
        {
            printout = new StringBuilder();
            try
            {
                foreach (var line in commands.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    lock (received) received.Add(line);
                    Output?.WriteLine("> " + line);
                    Execute(line);
                }
            }
            catch (EcrException e)
            {
                SaveState();
                Output?.WriteLine($"E{e.Code:00}: {e.Message}");
                Publish("SR_ERR" + suffix, $"E{e.Code:00}: {e.Message}");
                return;
            }
            SaveState();
            lock (received) printouts.Add(printout.ToString());
            Output?.Write(printout);
            File.WriteAllText(Path.Combine(folder, "SR_OUT" + suffix), printout.ToString());
            Publish("FINESCO" + suffix, string.Empty);
        }

        /// <summary>Writes a file elsewhere and moves it in, so that it appears whole.</summary>
        private void Publish(string fileName, string text)
        {
            var pending = Path.Combine(folder, "pending", fileName);
            File.WriteAllText(pending, text);
            File.Move(pending, Path.Combine(folder, fileName));
        }

        private void SaveState()
        {
            File.WriteAllText(Path.Combine(folder, StateFileName), $"{zReports} {documents} {dayTotal}");
        }

        private void Execute(string line)
        {
            if (!line.EndsWith(";")) throw Malformed(line);
            var parts = line.Substring(0, line.Length - 1).Split(',');
            var p = new Dictionary<char, string>();
            foreach (var part in parts.Skip(1))
            {
                if (part.Length == 0 || p.ContainsKey(part[0])) throw Malformed(line);
                p[part[0]] = part.Substring(1);
            }

            switch (parts[0])
            {
                case "PLUD":
                    Sale(p);
                    break;
                case "COUP":
                    Modify("SCONTO", -Amount(p, 'V'));
                    break;
                case "ADDI":
                    Modify("MAGGIORAZIONE", Amount(p, 'V'));
                    break;
                case "COST":
                    Modify("SCONTO SUBTOTALE", -Amount(p, 'V'));
                    break;
                case "ADDS":
                    Modify("MAGG. SUBTOTALE", Amount(p, 'V'));
                    break;
                case "SUBT":
                    Print(Row("SUBTOTALE", OpenReceipt().Total));
                    break;
                case "LOTT":
                    OpenReceipt().LotteryCode = Required(p, 'C');
                    break;
                case "CASH":
                    Pay("CONTANTI", p, true);
                    break;
                case "CARD":
                    Pay("CARTA DI CREDITO", p, false);
                    break;
                case "CHEQ":
                    Pay("ASSEGNO", p, false);
                    break;
                case "BANC":
                    Pay("BANCOMAT", p, false);
                    break;
                case "CRED":
                    Pay(CreditName(Number(p, 'T'), p.TryGetValue('C', out var customer) ? customer : null), p, false);
                    break;
                case "TICK":
                    Pay($"BUONI PASTO T{Number(p, 'T')} N.{Required(p, 'Q')}", p, false, Decimal(p, 'Q'));
                    break;
                case "NDCR":
                    Refund(p);
                    break;
                case "EXTL":
                    footer[Number(p, 'N')] = Required(p, ':');
                    break;
                case "PRNT":
                    Print(p.TryGetValue('H', out var height) && height == "1" ? Required(p, ':').ToUpperInvariant() : Required(p, ':'));
                    break;
                case "BARC":
                    Print($"[BARCODE T{Number(p, 'T')} {Required(p, ':')}]");
                    break;
                case "QRCO":
                    Print($"[QRCODE W{Number(p, 'W')} E{Number(p, 'E')} {Required(p, ':')}]");
                    break;
                case "OPNF":
                    NoDocumentOpen();
                    nonFiscalOpen = true;
                    Print(Center("DOCUMENTO NON FISCALE"));
                    break;
                case "CLNF":
                    if (!nonFiscalOpen) throw new EcrException(5, "DOCUMENTO NON FISCALE NON APERTO");
                    nonFiscalOpen = false;
                    Print(Center("FINE DOCUMENTO NON FISCALE"));
                    break;
                case "DEPO":
                case "PREL":
                    NoDocumentOpen();
                    Print(Row(parts[0] == "DEPO" ? "VERSAMENTO" : "PRELIEVO", Amount(p, 'V')));
                    break;
                case "DISP":
                    var displayLine = Number(p, 'N');
                    if (displayLine < 1 || displayLine > 2) throw Malformed(line);
                    Display[displayLine - 1] = Required(p, ':');
                    break;
                case "OPEN":
                    Number(p, 'N');
                    DrawerOpenings++;
                    break;
                case "ZKEY":
                case "XKEY":
                    NoDocumentOpen();
                    key = parts[0].Substring(0, 1);
                    break;
                case "FUNC":
                    Function(Number(p, 'N'), line);
                    break;
                default:
                    throw new EcrException(1, "COMANDO SCONOSCIUTO " + parts[0]);
            }
        }

        private void Sale(Dictionary<char, string> p)
        {
            if (nonFiscalOpen) throw new EcrException(4, "DOCUMENTO GIA APERTO");
            var department = Number(p, 'N');
            var price = Amount(p, 'P');
            var quantity = p.ContainsKey('Q') ? Decimal(p, 'Q') : 1m;
            var code = Required(p, 'C');
            if (department < 1 || department > 99 || quantity <= 0 || code.Length == 0) throw Malformed("PLUD");
            if (receipt == null) OpenReceipt(new Receipt());
            var amount = (long)Math.Round(price * quantity, MidpointRounding.AwayFromZero);
            if (quantity != 1) Print($"{quantity.ToString("0.###", CultureInfo.InvariantCulture)} x {Money(price)}");
            if (p.TryGetValue('S', out var style))
            {
                if (style != "3") throw Malformed("PLUD");
                Modify("OMAGGIO " + Required(p, ':'), -amount);
                return;
            }
            Print(Row((p.ContainsKey('R') ? "RESO " : string.Empty) + Required(p, ':') + $" R{department}", amount));
            receipt.Total += amount;
        }

        private void Refund(Dictionary<char, string> p)
        {
            var number = Required(p, 'N');
            var date = Required(p, 'D');
            var serial = Required(p, '>');
            if (number.Length != 8 || date.Length != 6 || !(number + date).All(char.IsDigit) || serial.Length == 0) throw Malformed("NDCR");
            if (nonFiscalOpen || receipt != null) throw new EcrException(4, "DOCUMENTO GIA APERTO");
            OpenReceipt(new Receipt { IsRefund = true });
            Print(Center("DOCUMENTO DI RESO"));
            if (p.TryGetValue(':', out var header)) Print(header);
            Print($"RIF. {number.Substring(0, 4)}-{number.Substring(4)} DEL {date.Substring(0, 2)}-{date.Substring(2, 2)}-{date.Substring(4)}");
            Print("RT " + serial);
        }

        private void Function(int number, string line)
        {
            var mode = key;
            key = "REG";
            if (mode == "Z" && number == 1)
            {
                Report("CHIUSURA GIORNALIERA");
                zReports++;
                documents = 0;
                dayTotal = 0;
            }
            else if (mode == "X" && number == 3)
            {
                Report("LETTURA GIORNALIERA");
            }
            else if (mode == "REG" && number == 25)
            {
                if (receipt != null || nonFiscalOpen) Print(Center("DOCUMENTO ANNULLATO"));
                receipt = null;
                nonFiscalOpen = false;
                footer.Clear();
            }
            else if (mode == "REG" && number == 39)
            {
                OpenReceipt().Invoice = true;
            }
            else
            {
                throw new EcrException(1, "FUNZIONE SCONOSCIUTA " + line);
            }
        }

        private void Report(string title)
        {
            Print(Center(title));
            Print($"AZZERAMENTO N. {zReports + 1:0000}");
            Print(Row("DOCUMENTI COMMERCIALI N. " + documents, dayTotal));
            Print($"{DateTime.Now:dd-MM-yyyy HH:mm}    RT {serialNumber}");
        }

        private void Modify(string description, long amount)
        {
            Print(Row(description, amount));
            OpenReceipt().Total += amount;
        }

        private void Pay(string name, Dictionary<char, string> p, bool givesChange, decimal count = 1)
        {
            var current = OpenReceipt();
            var due = current.Total - current.Paid;
            var amount = p.ContainsKey('V') ? (long)(Amount(p, 'V') * count) : due;
            if (amount < 0) throw Malformed(name);
            Print(Row(name, amount));
            current.Paid += amount;
            if (current.Paid < current.Total) return;

            if (givesChange && current.Paid > current.Total) Print(Row("RESTO", current.Paid - current.Total));
            Print(Row(current.IsRefund ? "TOTALE RESO" : "TOTALE COMPLESSIVO", current.Total));
            if (current.LotteryCode != null) Print("CODICE LOTTERIA " + current.LotteryCode);
            if (current.Invoice) Print("FATTURA / INVITO");
            foreach (var text in footer.Values) Print(text);
            documents++;
            dayTotal += current.IsRefund ? -current.Total : current.Total;
            Print($"{DateTime.Now:dd-MM-yyyy HH:mm}  SCONTR. N. {zReports + 1:0000} - {documents:0000}");
            Print("RT " + serialNumber);
            receipt = null;
            footer.Clear();
        }

        private static string CreditName(int type, string customer)
        {
            if (type != 4 && type != 6) throw Malformed("CRED");
            return (type == 4 ? "NON RISCOSSO" : "CARTA REGALO") + (customer == null ? string.Empty : " " + customer);
        }

        private Receipt OpenReceipt(Receipt opened = null)
        {
            if (opened != null)
            {
                receipt = opened;
                Print(Center("TELSAVEL"));
                Print(Center("DOCUMENTO COMMERCIALE"));
            }
            return receipt ?? throw new EcrException(3, "SCONTRINO NON APERTO");
        }

        private void NoDocumentOpen()
        {
            if (receipt != null || nonFiscalOpen) throw new EcrException(4, "DOCUMENTO GIA APERTO");
        }

        private void Print(string text) => printout.AppendLine(text);

        private static string Center(string text) => text.PadLeft((Width + text.Length) / 2);

        private static string Row(string text, long amount)
        {
            var money = Money(amount);
            return text.PadRight(Math.Max(Width - money.Length, text.Length + 1)) + money;
        }

        private static string Money(decimal cents) => (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');

        private static string Required(Dictionary<char, string> p, char name)
        {
            if (!p.TryGetValue(name, out var value)) throw Malformed(name.ToString());
            return name == 'C' && value.StartsWith("[") && value.EndsWith("]") ? value.Substring(1, value.Length - 2) : value;
        }

        private static int Number(Dictionary<char, string> p, char name)
        {
            return int.TryParse(Required(p, name), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : throw Malformed(name.ToString());
        }

        private static long Amount(Dictionary<char, string> p, char name) => Number(p, name);

        private static decimal Decimal(Dictionary<char, string> p, char name)
        {
            return decimal.TryParse(Required(p, name), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) ? value : throw Malformed(name.ToString());
        }

        private static EcrException Malformed(string what) => new EcrException(2, "PARAMETRO NON VALIDO " + what);

        private sealed class Receipt
        {
            public bool IsRefund;
            public long Total;
            public long Paid;
            public string LotteryCode;
            public bool Invoice;
        }

        private sealed class EcrException : Exception
        {
            public EcrException(int code, string message) : base(message) => Code = code;
            public int Code { get; }
        }
    }
}
