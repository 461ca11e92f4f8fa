// Stand-in for the tag reader service (another program, reading badge readers through the
// PcProxApi and AcsApi reader APIs): serves the TagReader proto, answering reads with the tag ids
// queued in TagIds and GetStatus with the readers it was given.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Grpc.Core;
using TagReaderGRPC;

namespace TagReaderStandIn
{
    public class TagReaderService : TagReader.TagReaderBase
    {
        /// <summary>The tag ids waiting to be read, oldest first.</summary>
        public ConcurrentQueue<string> TagIds { get; } = new ConcurrentQueue<string>();

        /// <summary>The connected readers: API name with its device names.</summary>
        public Dictionary<string, List<string>> Readers { get; } = new Dictionary<string, List<string>>();

        public override Task<ReadResponse> Read(Empty request, ServerCallContext context)
        {
            return Task.FromResult(NextTagId());
        }

        public override Task<ReadResponse> ReadFromAPI(ReadApiRequest request, ServerCallContext context)
        {
            if (!Readers.ContainsKey(request.ApiName))
            {
                return Task.FromResult(new ReadResponse { Success = false, Message = $"No reader of {request.ApiName} is connected." });
            }
            return Task.FromResult(NextTagId());
        }

        public override Task<StatusResponse> GetStatus(Empty request, ServerCallContext context)
        {
            var response = new StatusResponse();
            foreach (var reader in Readers)
            {
                var device = new ConnectedDevice { ApiName = reader.Key };
                device.Devices.AddRange(reader.Value);
                response.ConnectedDevices.Add(device);
            }
            return Task.FromResult(response);
        }

        private ReadResponse NextTagId()
        {
            return TagIds.TryDequeue(out string tagId)
                ? new ReadResponse { Success = true, Message = tagId }
                : new ReadResponse { Success = false, Message = "No tag was presented." };
        }

        public Server Start(int port = 8337)
        {
            var server = new Server
            {
                Services = { TagReader.BindService(this) },
                Ports = { new ServerPort("127.0.0.1", port, ServerCredentials.Insecure) }
            };
            server.Start();
            return server;
        }
    }
}
