/*
 * Event data for a communication log change: one new line, or a clear flagged by IsCleared.
 */
namespace Inverter.Core.Diagnostics;

public sealed class CommunicationLogChangedEventArgs : EventArgs
{
    public CommunicationLogChangedEventArgs(string line, bool isCleared)
    {
        Line = line;
        IsCleared = isCleared;
    }

    public string Line { get; }

    public bool IsCleared { get; }
}
