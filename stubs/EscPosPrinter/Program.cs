// Stand-in for a network ESC/POS receipt printer: see EscPosPrinterStandIn.
// Usage: EscPosPrinter [port=9100] [folder=./received]
using AlsaNor.Stubs.EscPosPrinter;

var port = args.Length > 0 ? int.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : 9100;
var folder = args.Length > 1 ? args[1] : Path.Combine(Environment.CurrentDirectory, "received");

await using var printer = EscPosPrinterStandIn.Start(port, folder);
Console.WriteLine($"ESC/POS printer stand-in on 127.0.0.1:{printer.Port}, saving to {folder}. Ctrl+C stops it.");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
