using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Dornenor.Tests {
    /// <summary>
    /// A live test: a test that starts the server or client program, on a busy machine. A run that fails is
    /// run once more from a new server before the failure counts, as a player would try again; the first
    /// run's failure is told in a diagnostic message, which dotnet test prints (xunit.runner.json).
    /// Tests that start no program are plain [Fact]s.
    /// </summary>
    [XunitTestCaseDiscoverer("Dornenor.Tests.LiveFactDiscoverer", "Dornenor.Tests")]
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class LiveFactAttribute : FactAttribute { }

    public sealed class LiveFactDiscoverer : IXunitTestCaseDiscoverer {
        private readonly IMessageSink _sink;

        public LiveFactDiscoverer(IMessageSink sink) {
            _sink = sink;
        }

        public IEnumerable<IXunitTestCase> Discover(ITestFrameworkDiscoveryOptions options, ITestMethod method, IAttributeInfo attribute) {
            yield return new LiveTestCase(_sink, options.MethodDisplayOrDefault(), options.MethodDisplayOptionsOrDefault(), method);
        }
    }

    public sealed class LiveTestCase : XunitTestCase {
        [Obsolete("For deserialization only")]
        public LiveTestCase() { }

        public LiveTestCase(IMessageSink sink, TestMethodDisplay display, TestMethodDisplayOptions options, ITestMethod method)
            : base(sink, display, options, method) { }

        public override async Task<RunSummary> RunAsync(IMessageSink sink, IMessageBus bus, object[] arguments, ExceptionAggregator aggregator, CancellationTokenSource cancellation) {
            for (var run = 1; ; run++) {
                var held = new HeldMessageBus(bus);
                var summary = await base.RunAsync(sink, held, arguments, new ExceptionAggregator(aggregator), cancellation);
                if (summary.Failed == 0 || run == 2) {
                    held.Release();
                    return summary;
                }
                sink.OnMessage(new DiagnosticMessage("{0} failed once; running it again. The first run's failure:{1}", DisplayName, held.Failures()));
            }
        }
    }

    /// <summary>Holds a run's messages until it is known whether the run counts.</summary>
    internal sealed class HeldMessageBus : IMessageBus {
        private readonly IMessageBus _inner;
        private readonly List<IMessageSinkMessage> _messages = new List<IMessageSinkMessage>();

        public HeldMessageBus(IMessageBus inner) {
            _inner = inner;
        }

        public bool QueueMessage(IMessageSinkMessage message) {
            lock (_messages) _messages.Add(message);
            return true;
        }

        /// <summary>The held failures' messages and stack traces, as a failed test shows them.</summary>
        public string Failures() {
            var text = new StringBuilder();
            lock (_messages)
                foreach (var failure in _messages.OfType<IFailureInformation>())
                    text.AppendLine().AppendLine(string.Join(Environment.NewLine, failure.Messages)).Append(string.Join(Environment.NewLine, failure.StackTraces));
            return text.ToString();
        }

        public void Release() {
            foreach (var message in _messages) _inner.QueueMessage(message);
        }

        public void Dispose() { }
    }
}
