/*
 * Hosts GenetecController under the RestUrl app setting. StartServer builds the server and blocks
 * the calling thread until StopServer cancels the shared token, after which the server is
 * disposed.
 */
namespace GenetecVideoManager.Rest
{
    using System.Configuration;
    using System.Threading;

    using global::EmbedIO;
    using global::EmbedIO.WebApi;

    using global::GenetecVideoManager.Utility;

    /// <summary>
    /// Serves GenetecController at the RestUrl setting. StartServer blocks until StopServer is
    /// called.
    /// </summary>
    public static class GenetecWebServer
    {
        /// <summary>
        /// Set by each StartServer. A StopServer call before any start does nothing because of the
        /// null-conditional call.
        /// </summary>
        private static CancellationTokenSource _cancellationToken;

        public static void StartServer()
        {
            var url = ConfigurationManager.AppSettings["RestUrl"];
            _cancellationToken = new CancellationTokenSource();

            using (var server = new WebServer(url).WithWebApi("/", m => m.WithController<GenetecController>()))
            {
                Logger.Instance.Info($"||GenetecWebServer||StartServer||Rest server listening on {url}");
                // Wait blocks here, and a failure of RunAsync surfaces as an AggregateException.
                server.RunAsync(_cancellationToken.Token).Wait();
            }
        }

        public static void StopServer()
        {
            _cancellationToken?.Cancel();
        }
    }
}
