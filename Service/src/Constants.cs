/*
 * Holds the gRPC port and the executing assembly's directory, which is resolved once when the type
 * is first used.
 */
using System.IO;
using System.Reflection;

namespace Service
{
    public static class Constants
    {
        public const int GrpcPort = 8338;
        public static readonly string PATH_TO_CURRENT_DIR = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }
}
