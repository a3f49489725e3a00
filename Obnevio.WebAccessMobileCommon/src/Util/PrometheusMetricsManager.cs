/*
 * Keeps one process-wide set of Prometheus metrics, keyed by metric name, that callers look up and
 * update. A static constructor builds the single Instance. In cloud mode, Instance creates each
 * templated metric once and stores it in a shared concurrent dictionary. In on-premises mode
 * nothing is created and every lookup returns null. Each stored PrometheusMetrics wraps the metric
 * chosen by its type string and exposes increment and decrement calls on it, so callers check a
 * lookup result for null before updating it.
 */
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Web.UI;

namespace Obnevio.WebAccessMobileCommon.Util
{
    public sealed class PrometheusMetricsManager
    {
        /// <summary>
        /// Set once by the static constructor, so the template metrics are registered the first
        /// time the class is used.
        /// </summary>
        public static PrometheusMetricsManager Instance { get; private set; }
        /// <summary>
        /// Shared by all callers and keyed by metric name; each name is stored at most once because
        /// entries are only added when absent.
        /// </summary>
        private static ConcurrentDictionary<string, PrometheusMetrics> PrometheusMetricInstance = new ConcurrentDictionary<string, PrometheusMetrics>();
        /// <summary>
        /// The third value is lowercased and matched against the type cases handled in the
        /// PrometheusMetrics constructor.
        /// </summary>
        private static readonly List<PrometheusMetricsInfo> PrometheusMetricsTemplate = new List<PrometheusMetricsInfo>
        {
            new PrometheusMetricsInfo("api_calls_total_count", "Api Call Length Total Counts", "gauge"),
            new PrometheusMetricsInfo("live_sessions_total_count", "Live Sessions Total Counts", "gauge"),
            new PrometheusMetricsInfo("avg_api_call_length", "Api Call Length Average Duration", "gauge")
        };
        static PrometheusMetricsManager()
        {
            Instance = new PrometheusMetricsManager();
        }

        private PrometheusMetricsManager()
        {
            // The mode is read here only once, when Instance is built, so metrics exist only if
            // the process is in cloud mode at that moment.
            if (OperationMode.Mode == Mode.Cloud)
            {
                foreach (PrometheusMetricsInfo info in PrometheusMetricsTemplate)
                {
                    initPrometheusMetricInstance(info);
                }
            }
        }

        internal void initPrometheusMetricInstance(PrometheusMetricsInfo metricInfo)
        {
            string _metricName = metricInfo.Name;
            // Skips names already registered so the same metric is not created twice.
            if (!PrometheusMetricInstance.ContainsKey(_metricName))
            {
                // If creating the metric throws, the error is swallowed and the name stays
                // unregistered, so later lookups for it return null.
                try
                {
                    PrometheusMetrics _metric = new PrometheusMetrics(metricInfo);
                    // The TryAdd result is ignored; if another thread added the name first, that
                    // entry is kept.
                    PrometheusMetricInstance.TryAdd(_metricName, _metric);
                }
                catch (Exception)
                {
                    return;
                }

            }
        }

        public PrometheusMetrics TryGetPrometheusMetric(string metricName)
        {
            // The mode is checked on every call, so on-premises callers get null whatever the
            // dictionary holds.
            if (OperationMode.Mode == Mode.OnPremises)
                return null;

            PrometheusMetrics _metric = null;
            // Leaves _metric null when the name is not registered.
            PrometheusMetricInstance.TryGetValue(metricName, out _metric);
            return _metric;
        }

        public class PrometheusMetrics
        {
            /// <summary>
            /// Holds the created gauge, counter, histogram or summary; being dynamic, it lets Inc
            /// and Dec be called without knowing which one it is.
            /// </summary>
            public dynamic PrometheusMetric = null;
            public string MetricName { get; set; }
            public string MetricDescription { get; set; }

            public PrometheusMetrics(PrometheusMetricsInfo counterInfo)
            {
                MetricName = counterInfo.Name;
                MetricDescription = counterInfo.Description;
                // Lowercased so a type such as "Gauge" still matches; a type that matches no case
                // leaves PrometheusMetric null.
                string _type = counterInfo.Type.ToLower();
                switch (_type)
                {
                    case "gauge":
                        this.PrometheusMetric = Prometheus.Metrics.CreateGauge(this.MetricName, this.MetricDescription);
                        break;
                    case "counter":
                        this.PrometheusMetric = Prometheus.Metrics.CreateCounter(this.MetricName, this.MetricDescription);
                        break;
                    case "histogram":
                        // Ten linear buckets with upper bounds 100, 200, and so on up to 1000.
                        this.PrometheusMetric = Prometheus.Metrics.CreateHistogram(this.MetricName, this.MetricDescription, new Prometheus.HistogramConfiguration
                        {
                            Buckets = Prometheus.Histogram.LinearBuckets(start: 100, width: 100, count: 10)

                        });
                        break;
                    case "summary":
                        // Tracks the 50th, 90th, 95th and 99th percentiles, each within its stated
                        // error; for example, the median is within 0.05.
                        this.PrometheusMetric = Prometheus.Metrics.CreateSummary(this.MetricName, this.MetricDescription, new Prometheus.SummaryConfiguration
                        {
                            Objectives = new[]
                            {
                                new Prometheus.QuantileEpsilonPair(0.5, 0.05),
                                new Prometheus.QuantileEpsilonPair(0.9, 0.05),
                                new Prometheus.QuantileEpsilonPair(0.95, 0.01),
                                new Prometheus.QuantileEpsilonPair(0.99, 0.005),
                            }
                        });
                        break;
                }
            }

            /// <summary>
            /// The dynamic value is converted to Gauge at run time when it is returned.
            /// </summary>
            public Prometheus.Gauge TryGetMetric()
            {
                return PrometheusMetric;
            }
            public void Increment()
            {
                PrometheusMetric.Inc();
            }

            public void Decrement()
            {
                PrometheusMetric.Dec();
            }

            /// <summary>
            /// Calls Inc once per unit, so an amount of 3 adds 3, and zero or a negative amount
            /// changes nothing.
            /// </summary>
            public void IncrementBy(long amount)
            {
                for (long i = 0; i < amount; i++)
                {
                    PrometheusMetric.Inc();
                }
            }

        }

        /// <summary>
        /// Dto for collecting metric info
        /// </summary>
        public class PrometheusMetricsInfo
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string Type { get; set; }
            /// <summary>
            /// Stores the values as given, with no checks; the type string is only interpreted
            /// later by the PrometheusMetrics constructor.
            /// </summary>
            public PrometheusMetricsInfo(string name, string description, string type)
            {
                Name = name;
                Description = description;
                Type = type;
            }
        }
    }

}
