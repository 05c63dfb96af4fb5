// Stand-in for NsqSharp's IHandler and IMessage: the handler a Consumer calls per message, and the
// message it is given (the spool file's body).
using System;

namespace NsqSharp
{
    public interface IHandler
    {
        void HandleMessage(IMessage message);

        /// <summary>Called when a message failed MaxAttempts times and is given up.</summary>
        void LogFailedMessage(IMessage message);
    }

    public interface IMessage
    {
        byte[] Body { get; }
        string Id { get; }
        int Attempts { get; }
        DateTime Timestamp { get; }
    }

    internal sealed class SpoolMessage : IMessage
    {
        public SpoolMessage(string id, byte[] body, int attempts, DateTime timestamp)
        {
            Id = id;
            Body = body;
            Attempts = attempts;
            Timestamp = timestamp;
        }

        public byte[] Body { get; private set; }
        public string Id { get; private set; }
        public int Attempts { get; private set; }
        public DateTime Timestamp { get; private set; }
    }
}
