// Stand-in for a drive, not part of the product: runs SimulatedDrive on a serial port until Ctrl+C.
using DriveSimulator;
using Inverter.Core.Connections;

if (args.Length < 2 || args[1] is not ("legacy" or "modbus"))
{
    Console.Error.WriteLine(
        "usage: DriveSimulator <port> <legacy|modbus> [--baud 19200] [--station 1] " +
        "[--product N] [--model N] [--power N] [--firmware N]");
    return 2;
}

var options = new Dictionary<string, int> { ["--baud"] = 19200, ["--station"] = 1 };
for (var index = 2; index + 1 < args.Length; index += 2)
{
    options[args[index]] = int.Parse(args[index + 1]);
}

var protocol = args[1] == "modbus" ? DeviceProtocolKind.ModbusRtu : DeviceProtocolKind.LegacyInverter;
var identity = new DriveIdentity(
    (ushort)options.GetValueOrDefault("--product"),
    (ushort)options.GetValueOrDefault("--model"),
    (ushort)options.GetValueOrDefault("--power"),
    (ushort)options.GetValueOrDefault("--firmware"));
using var drive = new SimulatedDrive(args[0], protocol, options["--baud"], (byte)options["--station"], identity);
drive.Start();
Console.WriteLine($"Simulated {args[1]} drive on {args[0]}, {identity}. Ctrl+C stops it.");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, eventArgs) =>
{
    eventArgs.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
return 0;
