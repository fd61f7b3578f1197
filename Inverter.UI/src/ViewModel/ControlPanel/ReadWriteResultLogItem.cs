/*
 * Immutable record pairing a read/write log message with its foreground value as text.
 */
namespace Inverter.UI.ViewModel.ControlPanel;

public sealed record ReadWriteResultLogItem(string Message, string Foreground);
