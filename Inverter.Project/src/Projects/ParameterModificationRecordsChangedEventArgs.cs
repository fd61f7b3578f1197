/*
 * Event data that carries only the session id whose parameter modification records changed.
 */
using System;

namespace Inverter.Project.Projects
{
    public sealed class ParameterModificationRecordsChangedEventArgs : EventArgs
    {
        public ParameterModificationRecordsChangedEventArgs(string sessionId)
        {
            SessionId = sessionId;
        }

        public string SessionId { get; }
    }
}
