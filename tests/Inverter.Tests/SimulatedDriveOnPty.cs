using System.Diagnostics;
using DriveSimulator;
using Inverter.Core.Connections;

namespace Inverter.Tests;

/// <summary>
/// Joins a simulated drive to the library through a socat pseudo-terminal pair of its own: the
/// drive holds one end, the code under test opens <see cref="HostPort"/>. Without socat the
/// constructor throws, so the test fails.
/// </summary>
internal sealed class SimulatedDriveOnPty : IDisposable
{
    private readonly Process _socat;
    private readonly string _stem;

    public SimulatedDriveOnPty(DeviceProtocolKind protocol, DriveIdentity identity, byte station = 1)
    {
        var stem = _stem = Path.Combine(Path.GetTempPath(), "inverter-sim-" + Guid.NewGuid().ToString("N"));
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={stem}-drive pty,raw,echo=0,link={stem}-host");
        var deadline = Environment.TickCount64 + 5000;
        while (!File.Exists(stem + "-drive") || !File.Exists(stem + "-host"))
        {
            if (_socat.HasExited || Environment.TickCount64 > deadline)
            {
                Dispose();
                throw new InvalidOperationException("socat did not create the pseudo-terminal pair.");
            }

            Thread.Sleep(20);
        }

        Drive = new SimulatedDrive(stem + "-drive", protocol, 19200, station, identity);
        Drive.Start();
        HostPort = stem + "-host";
    }

    public SimulatedDrive Drive { get; } = null!;

    public string HostPort { get; } = string.Empty;

    public void Dispose()
    {
        Drive?.Dispose();
        if (!_socat.HasExited)
        {
            _socat.Kill();
        }

        _socat.WaitForExit(2000);
        _socat.Dispose();
        // A killed socat leaves its links behind.
        File.Delete(_stem + "-drive");
        File.Delete(_stem + "-host");
    }
}
