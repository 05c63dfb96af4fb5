// Stand-in for Topshelf (Windows service host). There is no service manager here, so Run always
// runs the service in the console: it builds the service, calls its start action, waits until the
// process is told to stop (Ctrl+C or process exit) and then calls its stop action.
using System;
using System.Threading;

namespace Topshelf
{
    public static class HostFactory
    {
        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            if (host.Runner == null)
            {
                Console.Error.WriteLine("Topshelf: no service configured");
                return TopshelfExitCode.ServiceNotConfigured;
            }
            // Unlike Topshelf, which reads command-line verbs such as install, uninstall or start,
            // this stub reads no arguments, so every call runs the service in this console.
            return host.Runner.RunInConsole(new HostSettings(host.ServiceName, host.DisplayName, host.Description));
        }
    }

    public enum TopshelfExitCode
    {
        Ok = 0,
        ServiceNotConfigured = 1,
        StartServiceFailed = 2,
    }

    public class HostSettings
    {
        public HostSettings(string serviceName, string displayName, string description)
        {
            ServiceName = serviceName;
            DisplayName = displayName;
            Description = description;
        }

        public string ServiceName { get; private set; }
        public string DisplayName { get; private set; }
        public string Description { get; private set; }
    }

    public class HostConfigurator
    {
        internal IServiceRunner Runner { get; private set; }
        internal string ServiceName { get; private set; }
        internal string DisplayName { get; private set; }
        internal string Description { get; private set; }

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            Runner = service;
        }

        /// <summary>The account matters only to a service manager; in the console it is the current user.</summary>
        public void RunAsLocalSystem()
        {
        }

        public void SetServiceName(string name)
        {
            ServiceName = name;
        }

        public void SetDisplayName(string name)
        {
            DisplayName = name;
        }

        public void SetDescription(string description)
        {
            Description = description;
        }
    }

    internal interface IServiceRunner
    {
        TopshelfExitCode RunInConsole(HostSettings settings);
    }

    public class ServiceConfigurator<T> : IServiceRunner where T : class
    {
        private Func<HostSettings, T> _factory;
        private Action<T> _start;
        private Action<T> _stop;

        public void ConstructUsing(Func<HostSettings, T> factory)
        {
            _factory = factory;
        }

        public void WhenStarted(Action<T> start)
        {
            _start = start;
        }

        public void WhenStopped(Action<T> stop)
        {
            _stop = stop;
        }

        TopshelfExitCode IServiceRunner.RunInConsole(HostSettings settings)
        {
            var stopRequested = new ManualResetEvent(false);
            var stopped = new ManualResetEvent(false);
            ConsoleCancelEventHandler onCancel = (sender, e) =>
            {
                e.Cancel = true;
                stopRequested.Set();
            };
            EventHandler onExit = (sender, e) =>
            {
                stopRequested.Set();
                stopped.WaitOne(TimeSpan.FromSeconds(30));
            };

            T service = _factory(settings);
            Console.WriteLine("{0}: starting", settings.ServiceName ?? typeof(T).Name);
            try
            {
                if (_start != null)
                {
                    _start(service);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("{0}: start failed: {1}", settings.ServiceName, ex);
                return TopshelfExitCode.StartServiceFailed;
            }

            Console.CancelKeyPress += onCancel;
            AppDomain.CurrentDomain.ProcessExit += onExit;
            Console.WriteLine("{0}: running, press Ctrl+C to stop", settings.ServiceName ?? typeof(T).Name);

            stopRequested.WaitOne();
            Console.WriteLine("{0}: stopping", settings.ServiceName ?? typeof(T).Name);
            try
            {
                if (_stop != null)
                {
                    _stop(service);
                }
            }
            finally
            {
                stopped.Set();
                Console.CancelKeyPress -= onCancel;
            }
            return TopshelfExitCode.Ok;
        }
    }
}
