// Stand-in for NsqSharp.Producer: publishing writes the message body as a file into each channel
// folder of the topic under the spool folder (see Spool.cs), or into the topic's pending folder
// while no channel exists. The nsqd address is kept only for messages.
using System;
using System.IO;
using System.Text;

namespace NsqSharp
{
    public class Producer
    {
        private readonly string _nsqdAddress;
        private bool _stopped;

        public Producer(string nsqdAddress)
        {
            _nsqdAddress = nsqdAddress;
        }

        public void Publish(string topic, string message)
        {
            Publish(topic, Encoding.UTF8.GetBytes(message ?? string.Empty));
        }

        public void Publish(string topic, byte[] message)
        {
            if (_stopped)
            {
                throw new InvalidOperationException("producer for " + _nsqdAddress + " is stopped");
            }

            string topicDir = Spool.TopicDir(topic);
            string tempDir = Path.Combine(topicDir, Spool.TempDir);
            Directory.CreateDirectory(tempDir);

            string[] targets = Spool.Channels(topicDir);
            if (targets.Length == 0)
            {
                targets = new[] { Path.Combine(topicDir, Spool.PendingDir) };
            }

            string name = Spool.NewFileName();
            foreach (string target in targets)
            {
                Directory.CreateDirectory(target);
                string temp = Path.Combine(tempDir, Guid.NewGuid().ToString("N"));
                File.WriteAllBytes(temp, message);
                File.Move(temp, Path.Combine(target, name));
            }
        }

        public void Stop()
        {
            _stopped = true;
        }
    }
}
