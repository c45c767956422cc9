// Stand-in device from the shell: OipDevice <host:port> <user> <password> [Name=Value ...]
// The Name=Value pairs set its initial inquiry.cgi variables; Ctrl+C stops it.
using OipDevice;

using var device = new OipDeviceStub(args[0], args[1], args[2]);
foreach (var pair in args.Skip(3).Select(a => a.Split('=', 2)))
{
    device.State[pair[0]] = pair[1];
}

Console.WriteLine($"OipDevice stand-in on http://{device.Address}/");
await Task.Delay(Timeout.Infinite);
