using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using Fido.CTAP;
using FidoDriver;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The service as its Main joins it, started once: the pairing server stand-in, a config.xml
    /// pointing at it, the cmd/devcon stand-ins on PATH and the virtual driver stand-in.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string ServerAddress = "http://127.0.0.1:5090";
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", ".."));

        private readonly Process _server;
        public VirtualDriver Driver { get; }
        /// <summary>What the pairing server stand-in printed, such as each request it relayed.</summary>
        public ConcurrentQueue<string> ServerLog { get; } = new ConcurrentQueue<string>();

        public ServiceFixture()
        {
            Environment.CurrentDirectory = Bin;
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "windows-shell") + ":" + Environment.GetEnvironmentVariable("PATH"));
            File.Delete(Path.Combine(Bin, "Scripts", "devcon.state"));
            File.WriteAllText(Path.Combine(Bin, "config.xml"),
                $"<?xml version=\"1.0\"?><Config><Dev><ServerAddress>{ServerAddress}</ServerAddress><Offline>false</Offline></Dev></Config>");

            var listening = new ManualResetEventSlim();
            _server = new Process { StartInfo = new ProcessStartInfo("node", $"\"{Path.Combine(Root, "stubs", "pairing-server", "server.js")}\" 5090 2.0.0 xunit.runner.json") { UseShellExecute = false, RedirectStandardOutput = true } };
            _server.OutputDataReceived += (sender, e) => { ServerLog.Enqueue(e.Data); listening.Set(); };
            _server.Start();
            _server.BeginOutputReadLine();
            listening.Wait(10000);

            Driver = new VirtualDriver(Path.Combine(Bin, "Scripts", "devcon.state"));
            Driver.Start();

            Service.ServiceManager.Service.Init();
            new Thread(Service.ServiceManager.Service.Start) { IsBackground = true }.Start();
            Until(() => GrpcReady());
        }

        public void Dispose()
        {
            _server.Kill();
            Driver.RemovePipeEntries();
        }

        private static bool GrpcReady()
        {
            try
            {
                GrpcClients.ServiceManagerGrpcApi.GetConfig();
                return true;
            }
            catch (Grpc.Core.RpcException)
            {
                return false;
            }
        }

        public static void Until(Func<bool> condition, int timeoutMs = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>A call of the server stand-in that the run makes, such as the phone's scan.</summary>
        public static Dictionary<string, string> Post(string path, object body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                string answer = client.UploadString(ServerAddress + path, JsonSerializer.Serialize(body));
                return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(answer).ToDictionary(p => p.Key, p => p.Value.ToString());
            }
        }

        /// <summary>The phone scans a new pairing link of the service's app; its device id.</summary>
        public static string PairPhone(string model)
        {
            var api = new ServerApi.Api(ServerAddress, Service.ServiceManager.Service.GlobalConfig.Token, false, null);
            return Post("/phone/scan", new { Link = api.GetNewQrCode(), Model = model, Name = model + " of Ann" })["DeviceID"];
        }

        /// <summary>The next message the service wrote to the driver, keepalives skipped; null after the timeout.</summary>
        public CtapHid NextAnswer(int timeoutMs = 3000)
        {
            var watch = Stopwatch.StartNew();
            while (Driver.Received.TryTake(out CtapHid answer, Math.Max(0, timeoutMs - (int)watch.ElapsedMilliseconds)))
            {
                if (!CtapHidUtils.IsKeepAlivePacket(answer))
                {
                    return answer;
                }
            }
            return null;
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>Runs a class's tests in the order they are declared.</summary>
    public class DeclarationOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.ToRuntimeMethod().MetadataToken);
        }
    }
}
