// The stand-ins, started from the command line: dotnet run --project stubs -- <mikrotik|asus|ha|telegram|smtp> <port> <state.json>
// Each listens on 127.0.0.1 at the port and answers from the JSON state file (re-read on every request).
using MrezhovaKarta.Stubs;

if (args.Length != 3 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("usage: <mikrotik|asus|ha|telegram|smtp> <port> <state.json>");
    return 2;
}
IDisposable stub = args[0] switch
{
    "mikrotik" => new MikroTikStub(port, args[2]),
    "asus" => new AsusStub(port, args[2]),
    "ha" => new HaStub(port, args[2]),
    "telegram" => new TelegramStub(port, args[2]),
    "smtp" => new SmtpStub(port, args[2]),
    _ => throw new ArgumentException("unknown stand-in: " + args[0]),
};
Console.WriteLine($"{args[0]} stand-in on 127.0.0.1:{port}; Ctrl+C stops it");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
stub.Dispose();
return 0;
