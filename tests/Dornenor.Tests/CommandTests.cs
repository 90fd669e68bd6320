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
        /// <summary>Command job: the local owner turns cheats on with /enablecheats, then /weather rain makes it rain on the client.</summary>
        [LiveFact]
        public void TypedCommandRunsAndItsEffectReachesTheClient() {
            using (var client = new JoinedClient()) {
                Assert.Equal(new[] { "commands.enablecheats.success" }, client.Command("/enablecheats"));
                Assert.Equal(new[] { "commands.rain.success" }, client.Command("/weather rain"));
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
        [LiveFact]
        public void RightsGateCommandsUnknownWordsAreNamedAndOtherLinesAreSaid() {
            using (var client = new JoinedClient()) {
                Assert.Equal("commands.noRights", client.Command("/weather rain")[0]);
                Assert.Equal("commands.noRights", client.Command("/nosuch")[0]);
                Assert.Equal("commands.enablecheats.success", client.Command("/enablecheats")[0]);
                Assert.Equal(new[] { "commands.unknown", "NoSuch" }, client.Command("/NoSuch now"));
                Assert.Equal(new[] { "commands.rain.success" }, client.Command("/WEATHER rain"));

                client.Send("hello farm");
                var said = client.NextOf(DataPacketKind.EntitySay);
                Assert.Equal("hello farm", said.Blob.GetString("message"));
                Assert.Equal(client.PlayerId, said.Blob.GetLong("id"));
            }
        }

        /// <summary>Quotes and backslashes join words as ConsoleCommandParser reads them; a broken line is refused with the parser's reason.</summary>
        [LiveFact]
        public void QuotesAndEscapesShapeArgumentsAndBrokenLinesAreRefused() {
            using (var client = new JoinedClient()) {
                var unclosed = client.Command("/weather \"rain");
                Assert.Equal("commands.invalidArgs", unclosed[0]);
                Assert.Equal(2, unclosed.Length);
                Assert.Equal(2, client.Command("/weather rain\\").Length);

                client.Command("/enablecheats");
                Assert.Equal(new[] { "commands.weather.noweather", "rain storm" }, client.Command("/weather \"rain storm\""));
                Assert.Equal(new[] { "commands.weather.noweather", "rain\"storm" }, client.Command("/weather rain\\\"storm"));
                Assert.Equal(new[] { "commands.invalidArgs" }, client.Command("/weather  "));
            }
        }
    }
}
