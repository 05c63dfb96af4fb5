// Stand-in for the NsqSharp client library (NSQ producer/consumer). nsqd is not to be had here, so a
// message goes from one process to another on this machine through a spool folder:
//   NSQ_SPOOL_DIR (default /tmp/nsq-spool)/<topic>/<channel>/   one file per message for that channel
//   NSQ_SPOOL_DIR/<topic>/.pending/    messages published while the topic has no channel yet;
//                                      the first channel that comes to exist takes them
//   NSQ_SPOOL_DIR/<topic>/.tmp/        files being written (moved into place when whole)
//   NSQ_SPOOL_DIR/<topic>/<channel>/.inflight/  messages a consumer has claimed and is handling
using System;
using System.IO;
using System.Linq;

namespace NsqSharp
{
    internal static class Spool
    {
        internal const string PendingDir = ".pending";
        internal const string TempDir = ".tmp";
        internal const string InflightDir = ".inflight";

        internal static string Root
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR");
                return string.IsNullOrWhiteSpace(dir) ? "/tmp/nsq-spool" : dir;
            }
        }

        internal static string TopicDir(string topic)
        {
            if (string.IsNullOrWhiteSpace(topic))
            {
                throw new ArgumentException("topic is empty", "topic");
            }
            return Path.Combine(Root, topic);
        }

        internal static string[] Channels(string topicDir)
        {
            if (!Directory.Exists(topicDir))
            {
                return new string[0];
            }
            return Directory.GetDirectories(topicDir)
                .Where(d => !Path.GetFileName(d).StartsWith("."))
                .ToArray();
        }

        /// <summary>File names sort in publish order: UTC ticks, then process id and a unique part.</summary>
        internal static string NewFileName()
        {
            return string.Format("{0:D20}-{1}-{2:N}.msg", DateTime.UtcNow.Ticks,
                System.Diagnostics.Process.GetCurrentProcess().Id, Guid.NewGuid());
        }

        /// <summary>Moves a file, giving false when another process moved it first.</summary>
        internal static bool TryMove(string from, string to)
        {
            try
            {
                File.Move(from, to);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
