/*
 * Supplies an in-memory NsqSharp IMessage so a handler can be run on a JSON string without a
 * queue. The constructor stores the UTF-8 bytes and fixes the timestamp, attempt counts and id.
 * The response methods only record what the handler did, through HasResponded and RequeuedUntil,
 * for a test to inspect afterwards.
 */
namespace IncidentReporter.NotificationSender.Helpers
{
    using System;
    using System.IO;
    using System.Text;

    using NsqSharp;

    /// <summary>IMessage for test runs only.</summary>
    internal sealed class TestMessage : IMessage
    {
        private readonly byte[] _body;

        public TestMessage(string json)
        {
            // A null json becomes an empty body instead of throwing.
            _body = Encoding.UTF8.GetBytes(json ?? string.Empty);
            Timestamp = DateTime.UtcNow;
            Attempts = 1;
            MaxAttempts = 1;
            NsqdAddress = "test-harness";
            // The "N" format gives 32 hex digits with no dashes; the first 16 are kept.
            Id = Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        public byte[] Body => _body;
        public DateTime Timestamp { get; private set; }
        public int Attempts { get; private set; }
        public int MaxAttempts { get; private set; }
        public string NsqdAddress { get; private set; }
        public bool IsAutoResponseDisabled { get; private set; }
        public bool HasResponded { get; private set; }
        public bool BackoffTriggered { get; private set; }
        public DateTime? RequeuedUntil { get; private set; }
        public string Id { get; private set; }

        public void DisableAutoResponse() { IsAutoResponseDisabled = true; }
        public void Finish() { HasResponded = true; }
        public void Touch() { }
        /// <summary>
        /// Marks the message answered and records the retry time: a 30-second delay sets
        /// RequeuedUntil to now plus 30 seconds, and no delay sets it to now.
        /// </summary>
        public void Requeue(TimeSpan? delay = null) { HasResponded = true; RequeuedUntil = DateTime.UtcNow.Add(delay ?? TimeSpan.Zero); }
        public void RequeueWithoutBackoff(TimeSpan? delay = null) { HasResponded = true; RequeuedUntil = DateTime.UtcNow.Add(delay ?? TimeSpan.Zero); }
        public long WriteTo(Stream w) { w.Write(_body, 0, _body.Length); return _body.Length; }
    }
}
