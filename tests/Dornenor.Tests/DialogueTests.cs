using System;
using System.Collections.Generic;
using System.IO;
using Dornenor.Core;
using Plukit.Base;
using Xunit;
using Yarn;

namespace Dornenor.Tests {
    /// <summary>
    /// Villager conversations: a hand-written dialogue goes through DialogueDatabase (validate and
    /// compile, load the compiled program) onto the Yarn runner, and its commands through
    /// DialogueCommandsManager. The dialogue sits in a copy of content/ that the game is pointed
    /// at, so the bundle manager finds it as it finds any content file.
    /// </summary>
    public class DialogueTests : IDisposable {
        private const string Spec = "dornenor/dialogue/test/villager.dialogue";
        private const string Source = "dornenor/dialogue/test/villager.yarn.txt";

        private const string Villager = @"title: Start
---
<<set $visits to $visits + 1>>
Hello, neighbour! #line:hello
<<if $visits > 1>>
Back again? #line:again
<<else>>
Welcome to the valley. #line:welcome
<<endif>>
<<echo greeted farmer>>
[[Ask about the farm|Farm]] #line:askFarm
[[Say goodbye|Bye]] #line:askBye
===
title: Farm
---
The turnips are ripe. #line:turnips
===
title: Bye
---
See you soon. #line:bye
===
";

        private readonly string _previousRoot;
        private readonly string _temp;
        private readonly string _content;

        public DialogueTests() {
            Programs.EnterOut();
            Loader.RegisterAssembly(typeof(GameContext).Assembly);
            _previousRoot = Properties.ContentRoot;
            _temp = Path.Combine(Path.GetTempPath(), "dornenor-dialogue-" + Guid.NewGuid().ToString("N"));
            _content = Path.Combine(_temp, "content");
            foreach (var dir in Directory.GetDirectories(Path.Combine(Programs.Root, "content"), "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(Path.Combine(Programs.Root, "content"), _content));
            foreach (var file in Directory.GetFiles(Path.Combine(Programs.Root, "content"), "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(Path.Combine(Programs.Root, "content"), _content));
            Properties.SetContentRoot(_content);
            GameContext.Initialize(GameContextInitFlags.SkipResourceInits, null);
        }

        public void Dispose() {
            Properties.SetContentRoot(_previousRoot);
            GameContext.Initialize(GameContextInitFlags.SkipResourceInits, null);
            Directory.Delete(_temp, true);
        }

        /// <summary>Writes the dialogue into the content copy, rescans the bundle and lets DialogueDatabase validate and compile it.</summary>
        private void Build(string yarn) {
            Directory.CreateDirectory(Path.Combine(_content, "dornenor/dialogue/test"));
            File.WriteAllText(Path.Combine(_content, Spec), "{ \"code\": \"test.villager\", \"dialogue\": \"" + Source + "\" }");
            File.WriteAllText(Path.Combine(_content, Source), yarn);
            GameContext.AssetBundleManager.Initialize(true);
            GameContext.DialogueDatabase.Initialize(true);
        }

        /// <summary>Runs from Start as DialogueState does, handing commands to the DialogueCommandsManager; returns what came out.</summary>
        private static string Run(Dialogue dialogue, int choice, StringWriter console) {
            var seen = new List<string>();
            foreach (var result in dialogue.Run("Start")) {
                var line = result as Dialogue.LineResult;
                var command = result as Dialogue.CommandResult;
                var options = result as Dialogue.OptionSetResult;
                if (line != null) seen.Add(line.localisationHash + "=" + line.line.text);
                if (command != null) {
                    seen.Add("<<" + command.command.text + ">>");
                    var previous = Console.Out;
                    Console.SetOut(console);
                    try {
                        foreach (var step in GameContext.DialogueCommandsManager.Handle(command.command.text.Split(' '), null)) { }
                    } finally {
                        Console.SetOut(previous);
                    }
                }
                if (options != null) {
                    seen.Add("[" + string.Join("|", options.options.options) + "/" + string.Join("|", options.optionLocalisationHashes.options) + "]");
                    options.setSelectedOptionDelegate(choice);
                }
            }
            return string.Join(" ", seen);
        }

        /// <summary>A villager dialogue compiles, loads from its compiled program and runs: lines, the command, the options, and the branch its own variable chooses.</summary>
        [Fact]
        public void VillagerDialogueRunsFromCompiledProgram() {
            Build(Villager);
            // The compiled program lies beside its source; the content build lists it in the bundle.
            GameContext.AssetBundleManager.Initialize(true);
            var spec = GameContext.DialogueDatabase.GetDialogue("test.villager");
            Assert.Equal(Source, spec.Dialogue);
            var dialogue = new Dialogue(new MemoryVariableStore());
            GameContext.DialogueDatabase.Load(dialogue, spec);
            var console = new StringWriter();

            Assert.Equal("line:hello=Hello, neighbour! line:welcome=Welcome to the valley. <<echo greeted farmer>>"
                + " [Ask about the farm|Say goodbye/line:askFarm|line:askBye] line:turnips=The turnips are ripe.", Run(dialogue, 0, console));
            Assert.Contains("Dialogue Echo Triggered: greeted farmer", console.ToString());
            Assert.Equal("line:hello=Hello, neighbour! line:again=Back again? <<echo greeted farmer>>"
                + " [Ask about the farm|Say goodbye/line:askFarm|line:askBye] line:bye=See you soon.", Run(dialogue, 1, console));
        }

        /// <summary>Validation rejects a line without a translation id, and a command the game does not know even in a branch the first run does not take.</summary>
        [Fact]
        public void ValidationRejectsUntranslatedLinesAndUnknownCommands() {
            var untranslated = Assert.ThrowsAny<Exception>(() => Build("title: Start\n---\nHello, neighbour!\n===\n"));
            Assert.Contains("Untranslated dialogue file: " + Source, untranslated.ToString());

            var unknown = Assert.ThrowsAny<Exception>(() => Build("title: Start\n---\n<<if $never>>\n<<danceWildly now>>\n<<endif>>\nBye. #line:bye\n===\n"));
            Assert.Contains("Custom Dialogue command does not exist: danceWildly", unknown.ToString());
        }

        /// <summary>Validation lets writeDialogue journal to a quest the game knows, and rejects a quest code it does not know.</summary>
        [Fact]
        public void ValidationRejectsWritingDialogueToAnUnknownQuest() {
            Directory.CreateDirectory(Path.Combine(_content, "dornenor/dialogue/test"));
            File.WriteAllText(Path.Combine(_content, "dornenor/dialogue/test/harvest.quest"), "{ \"code\": \"test.quest.Harvest\" }");
            GameContext.AssetBundleManager.Initialize(true);
            GameContext.JournalQuestDatabase.Initialize();

            Build("title: Start\n---\n<<writeDialogue on test.quest.Harvest>>\nBye. #line:bye\n===\n");
            var unknown = Assert.ThrowsAny<Exception>(() => Build("title: Start\n---\n<<writeDialogue on test.quest.Nothing>>\nBye. #line:bye\n===\n"));
            Assert.Contains("Unable to get the quest: test.quest.Nothing", unknown.ToString());
        }
    }
}
