// Stands in for IIS: Debian's xsp4 does not start under Debian's Mono 6.8, so this small console program
// serves the API's site folder. It makes an ASP.NET application domain on the site folder
// (ApplicationHost.CreateApplicationHost), listens with HttpListener on 127.0.0.1 and hands each request to
// HttpRuntime.ProcessRequest, so the real System.Web pipeline runs (Global.asax, modules, Web API).
// Usage: mono AspNetHost.exe [port=8085] [site folder=current directory]. This assembly must also lie in the
// site's bin/, where the application domain loads the Host type from.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace AspNetHost
{
    [Serializable]
    public class RequestData
    {
        public string Verb;
        public string Path;
        public string Query;
        public string RawUrl;
        public string Protocol;
        public string RemoteAddress;
        public int RemotePort;
        public int LocalPort;
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public byte[] Body;
    }

    [Serializable]
    public class ResponseData
    {
        public int Status = 200;
        public string StatusDescription = "OK";
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public byte[] Body;
    }

    public static class Program
    {
        static Host host;
        static string site;
        static readonly object hostLock = new object();

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8085;
            site = Path.GetFullPath(args.Length > 1 ? args[1] : Directory.GetCurrentDirectory());
            // Each request holds a pool thread here while System.Web runs it on others.
            ThreadPool.SetMinThreads(32, 32);
            GetHost();

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("AspNetHost: serving " + site + " on http://127.0.0.1:" + port + "/");
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        // The application domain may unload (a change in bin/ or Web.config); a new one is made on the next request.
        static Host GetHost(bool renew = false)
        {
            lock (hostLock)
            {
                if (host == null || renew)
                    host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", site);
                return host;
            }
        }

        static void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var request = ReadRequest(context.Request);
                ResponseData result;
                try
                {
                    result = GetHost().Process(request);
                }
                catch (AppDomainUnloadedException)
                {
                    result = GetHost(true).Process(request);
                }
                catch (System.Runtime.Remoting.RemotingException)
                {
                    result = GetHost(true).Process(request);
                }

                response.StatusCode = result.Status;
                response.StatusDescription = result.StatusDescription ?? "";
                foreach (var header in result.Headers)
                {
                    switch (header.Key.ToLowerInvariant())
                    {
                        case "content-type": response.ContentType = header.Value; break;
                        case "content-length": case "transfer-encoding": case "connection": case "keep-alive":
                        case "server": case "date": break;
                        default: response.AppendHeader(header.Key, header.Value); break;
                    }
                }
                var body = result.Body ?? new byte[0];
                response.ContentLength64 = body.Length;
                if (body.Length > 0) response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("AspNetHost: " + ex);
                try { response.StatusCode = 500; } catch { }
            }
            finally
            {
                try { response.Close(); } catch { }
            }
        }

        static RequestData ReadRequest(HttpListenerRequest request)
        {
            var data = new RequestData
            {
                Verb = request.HttpMethod,
                Path = Uri.UnescapeDataString(request.Url.AbsolutePath),
                RawUrl = request.RawUrl,
                Protocol = "HTTP/" + request.ProtocolVersion,
                RemoteAddress = request.RemoteEndPoint.Address.ToString(),
                RemotePort = request.RemoteEndPoint.Port,
                LocalPort = request.LocalEndPoint.Port,
            };
            int q = request.RawUrl.IndexOf('?');
            data.Query = q < 0 ? "" : request.RawUrl.Substring(q + 1);
            foreach (string name in request.Headers.AllKeys)
                foreach (var value in request.Headers.GetValues(name))
                    data.Headers.Add(new KeyValuePair<string, string>(name, value));
            using (var body = new MemoryStream())
            {
                if (request.HasEntityBody) request.InputStream.CopyTo(body);
                data.Body = body.ToArray();
            }
            return data;
        }
    }

    // Lives in the ASP.NET application domain; runs one request through HttpRuntime and waits for its end.
    public class Host : MarshalByRefObject
    {
        public override object InitializeLifetimeService() { return null; }

        // Under CreateApplicationHost Mono's System.Web makes no hosting environment object, which
        // HostingEnvironment.QueueBackgroundWorkItem needs; making its bare application host sets one up.
        static Host() { Activator.CreateInstance(typeof(HttpRuntime).Assembly.GetType("System.Web.Hosting.BareApplicationHost"), true); }

        public ResponseData Process(RequestData request)
        {
            for (int attempt = 0; ; attempt++)
            {
                var worker = new WorkerRequest(request);
                // Mono's System.Web now and then throws from its error path (HttpApplication.ProcessError) after the
                // request has ended; the response it ended with is the answer then, as IIS would send it.
                try { HttpRuntime.ProcessRequest(worker); }
                catch (Exception) when (worker.Done.WaitOne(TimeSpan.FromSeconds(5))) { }
                // The same race (an async handler completing while its Begin call still runs) can also lose the
                // pipeline, so the request never ends: as a proxy does, the host sends a GET once more.
                if (attempt > 0 || request.Verb != "GET" || worker.Done.WaitOne(TimeSpan.FromSeconds(60)))
                {
                    worker.Done.WaitOne();
                    return worker.Response;
                }
                Console.Error.WriteLine("AspNetHost: " + request.RawUrl + " did not end in 60 s; sent once more");
            }
        }
    }

    public class WorkerRequest : SimpleWorkerRequest
    {
        readonly RequestData request;
        readonly MemoryStream body = new MemoryStream();
        public readonly ResponseData Response = new ResponseData();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        public WorkerRequest(RequestData request)
            : base(request.Path.TrimStart('/'), request.Query, TextWriter.Null)
        {
            this.request = request;
        }

        public override string GetHttpVerbName() { return request.Verb; }
        public override string GetHttpVersion() { return request.Protocol; }
        public override string GetUriPath() { return request.Path; }
        public override string GetFilePath() { return request.Path; }
        public override string GetPathInfo() { return ""; }
        public override string GetRawUrl() { return request.RawUrl; }
        public override string GetQueryString() { return request.Query; }
        public override byte[] GetQueryStringRawBytes() { return System.Text.Encoding.UTF8.GetBytes(request.Query); }
        public override string GetRemoteAddress() { return request.RemoteAddress; }
        public override int GetRemotePort() { return request.RemotePort; }
        public override string GetLocalAddress() { return "127.0.0.1"; }
        public override int GetLocalPort() { return request.LocalPort; }
        public override string GetServerName() { return "127.0.0.1"; }

        public override string GetKnownRequestHeader(int index)
        {
            return Header(GetKnownRequestHeaderName(index));
        }

        public override string GetUnknownRequestHeader(string name) { return Header(name); }

        public override string[][] GetUnknownRequestHeaders()
        {
            var unknown = new List<string[]>();
            foreach (var header in request.Headers)
                if (GetKnownRequestHeaderIndex(header.Key) < 0)
                    unknown.Add(new[] { header.Key, header.Value });
            return unknown.ToArray();
        }

        string Header(string name)
        {
            string found = null;
            foreach (var header in request.Headers)
                if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                    found = found == null ? header.Value : found + "," + header.Value;
            return found;
        }

        public override byte[] GetPreloadedEntityBody() { return request.Body; }
        public override int GetPreloadedEntityBodyLength() { return request.Body.Length; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int GetTotalEntityBodyLength() { return request.Body.Length; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Response.Status = statusCode;
            Response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            Response.Headers.Add(new KeyValuePair<string, string>(GetKnownResponseHeaderName(index), value));
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            Response.Headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public override void SendResponseFromMemory(byte[] data, int length) { body.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
            {
                file.Seek(offset, SeekOrigin.Begin);
                var buffer = new byte[length < 0 ? file.Length - offset : length];
                int read = file.Read(buffer, 0, buffer.Length);
                body.Write(buffer, 0, read);
            }
        }

        // A normal request ends with EndOfRequest; System.Web's error paths (an application that fails to start)
        // end with a final FlushResponse and CloseConnection instead.
        public override void FlushResponse(bool finalFlush) { if (finalFlush) Finish(); }
        public override void CloseConnection() { Finish(); }
        public override void EndOfRequest() { Finish(); }

        void Finish()
        {
            lock (body)
            {
                if (Response.Body != null) return;
                Response.Body = body.ToArray();
            }
            Done.Set();
        }
    }
}
