// Stand-in for NsqSharp.Consumer: takes the messages of one topic and channel from the spool folder
// (see Spool.cs). Connecting creates the channel folder (taking over the topic's pending messages
// when it is the first channel), then worker threads poll it; a message is claimed by moving its
// file into .inflight, so several consumer processes on one channel each get different messages.
// A handler that throws gets the message again up to MaxAttempts times, then LogFailedMessage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace NsqSharp
{
    public class Consumer
    {
        private const int MaxAttempts = 5;
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

        private readonly string _topic;
        private readonly string _channel;
        private readonly List<KeyValuePair<IHandler, int>> _handlers = new List<KeyValuePair<IHandler, int>>();
        private readonly List<Thread> _threads = new List<Thread>();
        /// <summary>
        /// Attempts are counted in this process only, so a retried file claimed by another consumer
        /// process starts again at 1; in NSQ the count travels with the message from nsqd.
        /// </summary>
        private readonly Dictionary<string, int> _attempts = new Dictionary<string, int>();
        private volatile bool _stopped;

        public Consumer(string topic, string channel)
        {
            _topic = topic;
            _channel = channel;
        }

        public void AddHandler(IHandler handler, int threads = 1)
        {
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }
            _handlers.Add(new KeyValuePair<IHandler, int>(handler, Math.Max(1, threads)));
        }

        /// <summary>The lookup address names no folder here; the spool folder is found from NSQ_SPOOL_DIR.</summary>
        public void ConnectToNsqLookupd(string nsqLookupdAddress)
        {
            if (_handlers.Count == 0)
            {
                throw new InvalidOperationException("no handler added for " + _topic + "/" + _channel);
            }

            string topicDir = Spool.TopicDir(_topic);
            string channelDir = Path.Combine(topicDir, _channel);
            string inflightDir = Path.Combine(channelDir, Spool.InflightDir);
            Directory.CreateDirectory(inflightDir);

            // Messages left in flight by a consumer of this channel that stopped are handled again.
            foreach (string file in Directory.GetFiles(inflightDir))
            {
                Spool.TryMove(file, Path.Combine(channelDir, Path.GetFileName(file)));
            }

            string pendingDir = Path.Combine(topicDir, Spool.PendingDir);
            if (Directory.Exists(pendingDir))
            {
                foreach (string file in Directory.GetFiles(pendingDir))
                {
                    Spool.TryMove(file, Path.Combine(channelDir, Path.GetFileName(file)));
                }
            }

            foreach (var handler in _handlers)
            {
                for (int i = 0; i < handler.Value; i++)
                {
                    var h = handler.Key;
                    var thread = new Thread(() => Poll(h, channelDir, inflightDir));
                    thread.IsBackground = true;
                    thread.Name = "nsq " + _topic + "/" + _channel;
                    _threads.Add(thread);
                    thread.Start();
                }
            }
        }

        public void Stop()
        {
            _stopped = true;
            foreach (var thread in _threads)
            {
                thread.Join(TimeSpan.FromSeconds(30));
            }
        }

        private void Poll(IHandler handler, string channelDir, string inflightDir)
        {
            while (!_stopped)
            {
                string claimed = null;
                try
                {
                    foreach (string file in Directory.GetFiles(channelDir, "*.msg").OrderBy(f => f, StringComparer.Ordinal))
                    {
                        string target = Path.Combine(inflightDir, Path.GetFileName(file));
                        if (Spool.TryMove(file, target))
                        {
                            claimed = target;
                            break;
                        }
                    }
                }
                catch (IOException)
                {
                }

                if (claimed == null)
                {
                    Thread.Sleep(PollInterval);
                    continue;
                }

                Deliver(handler, claimed, channelDir);
            }
        }

        private void Deliver(IHandler handler, string file, string channelDir)
        {
            string name = Path.GetFileName(file);
            int attempts;
            lock (_attempts)
            {
                _attempts.TryGetValue(name, out attempts);
                attempts++;
                _attempts[name] = attempts;
            }

            var message = new SpoolMessage(Path.GetFileNameWithoutExtension(name), File.ReadAllBytes(file),
                attempts, File.GetCreationTimeUtc(file));
            try
            {
                handler.HandleMessage(message);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("NsqSharp: handler failed on {0}/{1} message {2} (attempt {3}): {4}",
                    _topic, _channel, message.Id, attempts, ex.Message);
                if (attempts < MaxAttempts)
                {
                    // The file goes straight back into the channel folder and can be claimed again
                    // on the next poll, with no requeue delay or backoff such as NsqSharp applies.
                    Spool.TryMove(file, Path.Combine(channelDir, name));
                    return;
                }
                handler.LogFailedMessage(message);
            }

            lock (_attempts)
            {
                _attempts.Remove(name);
            }
            File.Delete(file);
        }
    }
}
