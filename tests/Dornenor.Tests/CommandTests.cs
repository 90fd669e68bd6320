using Dornenor.Data;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Typed lines: ChatController sends each as a ConsoleMessage blob {"message"}. ServerMainLoop runs
    /// lines that start with the command token through ConsoleCommandParser, the "console" right and
    /// CommandsManager, and answers the sender with a ConsoleResponse; other lines are chat.
    /// </summary>
    public class CommandTests {
        private static void Send(JoinedClient client, string line) {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("message", line);
            client.Connection.Write(JoinedClient.Packet(DataPacketKind.ConsoleMessage, blob));
            Blob.Deallocate(ref blob);
        }

        /// <summary>The answer as ChatController.ReceiveConsoleResponse reads it: the key, then its parameters.</summary>
        private static string[] Command(JoinedClient client, string line) {
            Send(client, line);
            var packet = client.NextOf(DataPacketKind.ConsoleResponse);
            var parameters = packet.Blob.GetBlob("responseParams");
            var answer = new string[1 + parameters.GetLong("count", 0)];
            answer[0] = packet.Blob.GetString("response");
            for (var i = 1; i < answer.Length; i++) answer[i] = parameters.GetBlob(IntegerStrings.ToString(i - 1)).GetString("param");
            packet.Recycle();
            return answer;
        }

        /// <summary>Command job: the local owner turns cheats on with /enablecheats, then /weather rain makes it rain on the client.</summary>
        [Fact]
        public void TypedCommandRunsAndItsEffectReachesTheClient() {
            using (var client = new JoinedClient()) {
                Assert.Equal(new[] { "commands.enablecheats.success" }, Command(client, "/enablecheats"));
                Assert.Equal(new[] { "commands.rain.success" }, Command(client, "/weather rain"));
                var weather = BlobAllocator.Blob(true);
                Programs.WaitFor(() => {
                    var packet = client.Next();
                    if (packet.Kind == DataPacketKind.WeatherUpdate) packet.ApplyData(weather);
                    packet.Recycle();
                    return weather.GetString("weather", "") == "dornenor.weather.Rainy" ? weather : null;
                });
            }
        }

        /// <summary>Without the "console" right only public commands run; with it an unknown word is named back; a line without the token is chat.</summary>
        [Fact]
        public void RightsGateCommandsUnknownWordsAreNamedAndOtherLinesAreSaid() {
            using (var client = new JoinedClient()) {
                Assert.Equal("commands.noRights", Command(client, "/weather rain")[0]);
                Assert.Equal("commands.noRights", Command(client, "/nosuch")[0]);
                Assert.Equal("commands.enablecheats.success", Command(client, "/enablecheats")[0]);
                Assert.Equal(new[] { "commands.unknown", "NoSuch" }, Command(client, "/NoSuch now"));
                Assert.Equal(new[] { "commands.rain.success" }, Command(client, "/WEATHER rain"));

                Send(client, "hello farm");
                var said = client.NextOf(DataPacketKind.EntitySay);
                Assert.Equal("hello farm", said.Blob.GetString("message"));
                Assert.Equal(client.PlayerId, said.Blob.GetLong("id"));
            }
        }

        /// <summary>Quotes and backslashes join words as ConsoleCommandParser reads them; a broken line is refused with the parser's reason.</summary>
        [Fact]
        public void QuotesAndEscapesShapeArgumentsAndBrokenLinesAreRefused() {
            using (var client = new JoinedClient()) {
                var unclosed = Command(client, "/weather \"rain");
                Assert.Equal("commands.invalidArgs", unclosed[0]);
                Assert.Equal(2, unclosed.Length);
                Assert.Equal(2, Command(client, "/weather rain\\").Length);

                Command(client, "/enablecheats");
                Assert.Equal(new[] { "commands.weather.noweather", "rain storm" }, Command(client, "/weather \"rain storm\""));
                Assert.Equal(new[] { "commands.weather.noweather", "rain\"storm" }, Command(client, "/weather rain\\\"storm"));
                Assert.Equal(new[] { "commands.invalidArgs" }, Command(client, "/weather  "));
            }
        }
    }
}
