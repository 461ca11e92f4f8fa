using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Service.Utilities;
using Xunit;

namespace Tests
{
    public class UserInteractionMonitoringTests
    {
        [Fact]
        public void GetUserIdleTimeAsksTheHelperAndSkipsEmptyLines()
        {
            string request = null;
            var helper = Task.Run(() =>
            {
                // The name must match the pipe GetUserIdleTime connects to.
                using (var pipe = new NamedPipeServerStream("DaldaBexUserIneractionMonitoringPipe", PipeDirection.InOut))
                {
                    pipe.WaitForConnection();
                    var writer = new StreamWriter(pipe);
                    // The request is read before anything is written; it must be the line "1".
                    request = new StreamReader(pipe).ReadLine();
                    // The empty line comes first, so the parser must skip it and read 1234.
                    writer.WriteLine();
                    writer.WriteLine("1234");
                    writer.Flush();
                }
            });

            Assert.Equal(1234u, UserInteractionMonitoring.GetUserIdleTime());
            Assert.Equal("1", request);
            // Waiting afterwards surfaces any exception the helper threw.
            helper.Wait();
        }
    }
}
