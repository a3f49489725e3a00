// Stands in for the Prometheus exporter for ASP.NET on .NET Framework (prometheus-net.NetFramework.AspNet,
// not served): AspNetMetricServer.RegisterRoutes adds a Web API route "metrics" that answers with
// the served prometheus-net package's default registry in the text exposition format.
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Prometheus.NetFramework.AspNet;

namespace Prometheus
{
    public static class AspNetMetricServer
    {
        /// <summary>Serves <see cref="Metrics.DefaultRegistry"/> at /metrics of the application.</summary>
        public static void RegisterRoutes(HttpConfiguration configuration)
        {
            configuration.Routes.MapHttpRoute("prometheus_metrics", "metrics", null, null,
                new MetricsMessageHandler(Metrics.DefaultRegistry));
        }
    }
}

namespace Prometheus.NetFramework.AspNet
{
    /// <summary>Answers every request with the registry's metrics as text.</summary>
    public sealed class MetricsMessageHandler : HttpMessageHandler
    {
        private const string TextFormatContentType = "text/plain; version=0.0.4; charset=utf-8";
        private readonly CollectorRegistry _registry;

        public MetricsMessageHandler(CollectorRegistry registry)
        {
            _registry = registry;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = new MemoryStream();
            await _registry.CollectAndExportAsTextAsync(body, cancellationToken).ConfigureAwait(false);
            body.Position = 0;
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(body) };
            response.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(TextFormatContentType);
            return response;
        }
    }
}
