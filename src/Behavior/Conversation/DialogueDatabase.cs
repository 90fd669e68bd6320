/*
 * Loads four kinds of conversation content from asset bundle files, chosen by extension: murmurs,
 * dialogues, dialogue pools and NPC conversations. Each file is parsed in its own worker job, and
 * the results are collected on the calling thread in the order they were submitted. The order of
 * the stages matters: pool jobs look up dialogue codes in _dialogue, so they are created only
 * after every dialogue is registered. Murmur references are checked last. When asked to, each Yarn
 * script is also run node by node to verify its lines and commands, and the compiled program is
 * saved as a .yarn file, which Load reads back later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plukit.Base;
using Dornenor.Behavior.Conversation.DialogueCommands;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Modding;
using Yarn;

namespace Dornenor.Behavior.Conversation {
	public class DialogueDatabase {
		/// <summary>
		/// Keyed first by DialogueType and then by pool code, so the same pool code can exist once
		/// per type. Initialize puts an empty inner dictionary in place for every enum value, so
		/// indexing by type always finds an entry.
		/// </summary>
		private readonly Dictionary<DialogueType, Dictionary<string, DialoguePool>> _dialoguePools = new Dictionary<DialogueType, Dictionary<string, DialoguePool>>();
		/// <summary>
		/// Dialogue specifications by code. A duplicate code aborts Initialize. Pools and murmurs
		/// refer to the entries here by code.
		/// </summary>
		private readonly Dictionary<string, DialogueSpecification> _dialogue = new Dictionary<string, DialogueSpecification>();
		/// <summary>
		/// A duplicate conversation code makes Dictionary.Add throw ArgumentException.
		/// </summary>
		private readonly Dictionary<string, NPCConversationSpecification> _npcConversations = new Dictionary<string, NPCConversationSpecification>();

		private readonly Dictionary<string, MurmurSpecification> _murmurs = new Dictionary<string, MurmurSpecification>();

		/// <summary>
		/// A list of dialogue specifications of one type, from which one entry is drawn at random.
		/// </summary>
		private class DialoguePool {
			public readonly string Code;
			public readonly DialogueType Type;
			private readonly List<DialogueSpecification> Resources;

			public DialoguePool(string code, DialogueType type) {
				Code = code;
				Type = type;
				Resources = new List<DialogueSpecification>();
			}

			public void AddResource(DialogueSpecification resource) {
				Resources.Add(resource);
			}

			/// <summary>
			/// The random value is used as an index below Resources.Count. On an empty list, any
			/// index makes the List indexer throw ArgumentOutOfRangeException.
			/// </summary>
			public DialogueSpecification PickRandom() {
				return Resources[GameContext.RandomSource.Next(Resources.Count)];
			}

			public bool HasResources() {
				return Resources.Count > 0;
			}
		}

		/// <summary>
		/// Clears all tables, then reloads everything. With revalidate set, every dialogue and
		/// conversation script also goes through ValidateAndCompile, which rewrites its compiled
		/// .yarn file.
		/// </summary>
		public void Initialize(bool revalidate) {
			Deinitialize();

			// Types that have no pool files still get an empty table, so _dialoguePools[type] does
			// not throw KeyNotFoundException.
			foreach (DialogueType t in Enum.GetValues(typeof(DialogueType))) {
				_dialoguePools.Add(t, new Dictionary<string, DialoguePool>());
			}

			var murmurBundles = GameContext.AssetBundleManager.FindByExtension(".murmur");
			var murmurSpecificationFutures = new List<Future<MurmurSpecification>>();
			foreach (var bundledFile in murmurBundles) {
				var fileCapture = bundledFile;
				// The lambda captures the per-iteration local, so each job loads its own file. Any
				// failure is wrapped together with the file name.
				murmurSpecificationFutures.Add(GameContext.Worker.Execute(() => {
					try {
						var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
						var conversation = new MurmurSpecification(blob.GetString("code"));
						foreach (var dialogue in blob.GetList("dialogue")) {
							conversation.Dialogues.Add(dialogue.GetString());
						}
						Blob.Deallocate(ref blob);
						return conversation;
					} catch (Exception innerException) {
						throw new ContentBuildException("Exception while processing murmur file: ", fileCapture, innerException);
					}
				}));
			}

			// Results are added on this thread only, one future at a time, so the dictionaries are
			// never written from several jobs at once. A duplicate murmur code makes Add throw.
			foreach (var future in murmurSpecificationFutures) {
				GameContext.Worker.PumpWhileWaiting(future);
				var conversation = future.Result();
				_murmurs.Add(conversation.Code, conversation);
			}

			var dialogueBundles = GameContext.AssetBundleManager.FindByExtension(".dialogue");
			var dialogueSpecificationFutures = new List<Future<DialogueSpecification>>();
			foreach (var bundledFile in dialogueBundles) {
				var capture = bundledFile;
				dialogueSpecificationFutures.Add(GameContext.Worker.Execute(() => {
					try {
						var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, capture);
						var dialogue = new DialogueSpecification(blob);
						Blob.Deallocate(ref blob);

						// Validation runs inside the job, before the specification is returned.
						if (revalidate)
							ValidateAndCompile(dialogue.Dialogue);

						return dialogue;
					} catch (Exception innerException) {
						throw new ContentBuildException("Exception while in dialogue File: ", capture, innerException);
					}
				}));
			}

			// This loop must finish before the pool jobs below are created, because those jobs
			// read _dialogue.
			foreach (var future in dialogueSpecificationFutures) {
				GameContext.Worker.PumpWhileWaiting(future);
				var dialogue = future.Result();
				if (_dialogue.ContainsKey(dialogue.Code)) throw new Exception("Duplicate dialogue code found: " + dialogue.Code);
				_dialogue.Add(dialogue.Code, dialogue);
			}

			var poolBundles = GameContext.AssetBundleManager.FindByExtension(".dialoguepool");
			var poolFutures = new List<Future<DialoguePool>>();
			foreach (var bundledFile in poolBundles) {
				var fileCapture = bundledFile;
				poolFutures.Add(GameContext.Worker.Execute(() => {
					try {					
						var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
						// The type text must exactly name a DialogueType member, since Enum.Parse
						// is case-sensitive here. An unknown name throws, and the exception is
						// wrapped with the file name.
						var pool = new DialoguePool(blob.GetString("code"), (DialogueType)Enum.Parse(typeof(DialogueType), blob.GetString("type")));
						foreach (var dialogue in blob.GetList("dialogue")) {
							// A dialogue code that is not registered throws KeyNotFoundException.
							// A file with an empty list produces a pool with no resources.
							pool.AddResource(_dialogue[dialogue.GetString()]);
						}
						Blob.Deallocate(ref blob);
						return pool;
					} catch (Exception innerException) {
						throw new ContentBuildException("Exception while processing dialogue pool file: ", fileCapture, innerException);
					}
				}));
			}

			foreach (var future in poolFutures) {
				GameContext.Worker.PumpWhileWaiting(future);
				var pool = future.Result();
				// Uniqueness is checked only within one type. For example, code "a" may appear
				// once under General and once under another type.
				if (_dialoguePools[pool.Type].ContainsKey(pool.Code)) throw new Exception("Duplicate dialogue pool code found: " + pool.Code);
				_dialoguePools[pool.Type].Add(pool.Code, pool);
			}

			var conversationBundles = GameContext.AssetBundleManager.FindByExtension(".npcconversation");
			var conversationFutures = new List<Future<NPCConversationSpecification>>();
			foreach (var bundledFile in conversationBundles) {
				var fileCap = bundledFile;
				conversationFutures.Add(GameContext.Worker.Execute(() => {
					try {
						var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCap);
						var conversation = new NPCConversationSpecification(blob);
						Blob.Deallocate(ref blob);

						if (revalidate)
							ValidateAndCompile(conversation.Conversation);

						return conversation;
					} catch (Exception innerException) {
						throw new ContentBuildException("Exception while processing conversation file: ", fileCap, innerException);
					}
				}));
			}

			foreach (var future in conversationFutures) {
				GameContext.Worker.PumpWhileWaiting(future);
				var conversation = future.Result();
				_npcConversations.Add(conversation.Code, conversation);
			}

			// This check runs once every dialogue is registered. The first missing code aborts
			// initialization.
			foreach (var murmur in _murmurs) {
				foreach (var dialogue in murmur.Value.Dialogues) {
					if (!_dialogue.ContainsKey(dialogue)) throw new Exception("Could not find the dialogue: " + dialogue + " which was requested by " + murmur.Key);
				}
			}
		}

		/// <summary>
		/// Removes the per-type inner tables as well, so GetRandomDialogue throws
		/// KeyNotFoundException until Initialize runs again.
		/// </summary>
		public void Deinitialize() {
			_dialoguePools.Clear();
			_dialogue.Clear();
			_npcConversations.Clear();
			_murmurs.Clear();
		}

		public NPCConversationSpecification GetRandomNPCConversation() {
			// ElementAt walks the dictionary in order, so the cost grows with the count. With no
			// conversations, ElementAt throws ArgumentOutOfRangeException.
			return _npcConversations.ElementAt(GameContext.RandomSource.Next(_npcConversations.Count)).Value;
		}

		public NPCConversationSpecification GetConversation(string code) {
			NPCConversationSpecification conversation;
			if (!_npcConversations.TryGetValue(code, out conversation)) throw new KeyNotFoundException(code);
			return conversation;
		}

		public DialogueSpecification GetDialogue(string code) {
			DialogueSpecification dialogue;
			if (!_dialogue.TryGetValue(code, out dialogue)) throw new KeyNotFoundException(code);
			return dialogue;
		}

		public bool TryGetDialogue(string code, out DialogueSpecification dialogue) {
			return _dialogue.TryGetValue(code, out dialogue);
		}

		/// <summary>
		/// Linear search by script file name. If several specifications share a file, the first one
		/// in enumeration order wins.
		/// </summary>
		public string GetDialogueCodeFromFile(string fileName) {
			foreach (var d in _dialogue) {
				if (d.Value.Dialogue == fileName) {
					return d.Value.Code;
				}
			}

			throw new Exception("No such dialogue file: " + fileName);
		}

		public bool TryGetMurmur(string code, out MurmurSpecification murmur) {
			murmur = null;
			if (_murmurs.TryGetValue(code, out murmur)) return true;
			return false;
		}

		/// <summary>
		/// A pool is picked at random first, and then a dialogue within it, so a dialogue in a
		/// small pool is more likely to be chosen. For example, with pools of 1 and 4 entries, the
		/// single entry has a 1/2 chance and each of the four has 1/8. An empty pool falls back to
		/// a fresh random General pool, and an empty General pool throws. A type with no pools at
		/// all makes ElementAt throw instead of falling back.
		/// </summary>
		public DialogueSpecification GetRandomDialogue(DialogueType type) {
			var pools = _dialoguePools[type];
			var randomPool = pools.ElementAt(GameContext.RandomSource.Next(pools.Count)).Value;
			if (!randomPool.HasResources()) {
				if (type == DialogueType.General) throw new Exception("No general dialogue defined");
				return GetRandomDialogue(DialogueType.General);
			}
			return randomPool.PickRandom();
		}
        
		/// <summary>
		/// Unlike GetRandomDialogue, there is no fallback: an empty pool makes PickRandom throw.
		/// </summary>
		public DialogueSpecification GetRandomDialogueFromPool(DialogueType type, string pool) {
			var pools = _dialoguePools[type];
			DialoguePool dialoguePool;
			if (!pools.TryGetValue(pool, out dialoguePool)) throw new KeyNotFoundException("Unknown dialogue pool: " + pool);
			return dialoguePool.PickRandom();
		}
		
		/// <summary>
		/// Loads the Yarn source and runs every node. Lines must carry a localisation hash starting
		/// with "line:". Commands are checked by DialogueCommandsManager.VerifyCommand, both while
		/// running and again from GetCommandsForNode. Finally the compiled program is written to
		/// disk.
		/// </summary>
		private void ValidateAndCompile(string file) {
			var variableStore = new MemoryVariableStore();
			var dialogue = new Dialogue(variableStore);
			dialogue.LogDebugMessage = MuteDebugMessage;
			dialogue.LogErrorMessage = Console.WriteLine;
			var file0 = GameContext.ContentLoader.ReadStream(file);
			dialogue.LoadString(file0.ReadAllText());
			// Each node starts a fresh run. Only the branch reached by always taking option 0 is
			// executed, and the GetCommandsForNode pass below checks the node's command list
			// independently of that path.
			foreach (var node in dialogue.allNodes) {
				// Marks exceptions raised on purpose, so that the outer catch rethrows them
				// unchanged instead of wrapping them as unexpected.
				var testEnded = false;
				try {
					var valid = true;
					var runner = dialogue.Run(node);
					var enumerator = runner.GetEnumerator();
					// If Current is null before the first MoveNext, every cast is null and the
					// first pass through the loop only advances.
					var result = enumerator.Current;
					var lineResult = result as Dialogue.LineResult;
					var nodeCompleteResult = result as Dialogue.NodeCompleteResult;
					var commandResult = result as Dialogue.CommandResult;
					var optionsResult = result as Dialogue.OptionSetResult;

					// The loop ends only when a NodeCompleteResult arrives. The return value of
					// MoveNext is ignored.
					while (nodeCompleteResult == null) {
						if (lineResult != null) {
							var hash = lineResult.localisationHash;	
							if (!hash.StartsWith("line:")) {
								testEnded = true;
								throw new Exception("Untranslated dialogue file: " + file + " line: " + hash);
							}
						} else if (commandResult != null) {
							var pieces = commandResult.command.text.Split(' ');
							if (pieces.Length > 0) {
								var kind = pieces[0];

								// From a PickRandomPath start command up to its end command, valid
								// is false and commands are not verified. The end command itself
								// is also skipped, because valid is restored only after the check.
								if (kind == PickRandomPathCommand.KindCode) {
									valid = false;
								}

								if (valid && kind != PickRandomLineCommand.KindCodeEnd) {
									try {
										GameContext.DialogueCommandsManager.VerifyCommand(pieces, dialogue);
									} catch (Exception e) {
										testEnded = true;
										throw new Exception("Encounted a problem in dialogue file: " + file + ". Encounted in Node:" + node + ". With command: " + commandResult.command.text, e);
									}
								}

								if (kind == PickRandomPathCommand.KindCodeEnd) {
									valid = true;
								}
							}
						} else if (optionsResult != null) {
							// Option 0 is chosen at every choice, so the run continues without
							// input.
							optionsResult.setSelectedOptionDelegate(0);
						}

						enumerator.MoveNext();
						result = enumerator.Current;
						lineResult = result as Dialogue.LineResult;
						nodeCompleteResult = result as Dialogue.NodeCompleteResult;
						commandResult = result as Dialogue.CommandResult;
						optionsResult = result as Dialogue.OptionSetResult;
					}

					var commands = dialogue.GetCommandsForNode(node);
					foreach (var commandString in commands) {
						var pieces = commandString.Split(' ');
						if (pieces.Length > 0) {
							var kind = pieces[0];

							if (kind == PickRandomPathCommand.KindCode) {
								valid = false;
							}

							if (valid && kind != PickRandomLineCommand.KindCodeEnd) {
								try {
									GameContext.DialogueCommandsManager.VerifyCommand(pieces, dialogue);
								} catch (Exception e) {
									testEnded = true;
									throw new Exception("Encounted a problem in dialogue file: " + file + ". Encounted in Node:" + node + ". With command: " + commandString, e);
								}
							}

							if (kind == PickRandomPathCommand.KindCodeEnd) {
								valid = true;
							}
						}
					}
				} catch (Exception e) {
					// Deliberate errors are passed through. Anything else is wrapped with the file
					// and node.
					if (testEnded)
						throw;
			
					throw new Exception("Unexpected Exception in dialogue file: " + file + ". Encounted in Node: " + node, e);
				}
			}

			// The compiled program is saved as the disk path plus ".yarn". Load later reads
			// specification.Dialogue plus ".yarn" through the content loader.
			AtomicFile.WriteBytes(GameContext.AssetBundleManager.DiskFilePath(file) + ".yarn", dialogue.GetCompiledProgram());
			Allocator.MemoryStreamAllocator.Release(ref file0);
		}

		private void MuteDebugMessage(string message) {}

		/// <summary>
		/// Runs only the dialogue scripts, not conversations or murmurs. As a side effect, it
		/// rewrites each script's compiled .yarn file.
		/// </summary>
		public List<Items.Item> GetAllItemsAndUnlocks() {
			var items = new List<Items.Item>();
			foreach (var d in _dialogue) {
				GetItemsAndUnlocks(d.Value.Dialogue, items);
			}

			return items;
		}

		private void GetItemsAndUnlocks(string file, List<Items.Item> items) {
			var variableStore = new MemoryVariableStore();
			var dialogue = new Dialogue(variableStore);
			dialogue.LogDebugMessage = MuteDebugMessage;
			dialogue.LogErrorMessage = Console.WriteLine;
			var file0 = GameContext.ContentLoader.ReadStream(file);
			dialogue.LoadString(file0.ReadAllText());
			foreach (var node in dialogue.allNodes) {
				var runner = dialogue.Run(node);
				var enumerator = runner.GetEnumerator();
				var result = enumerator.Current;
				var nodeCompleteResult = result as Dialogue.NodeCompleteResult;
				var commandResult = result as Dialogue.CommandResult;
				var optionsResult = result as Dialogue.OptionSetResult;

				// Runs the node the same way as ValidateAndCompile, taking option 0 at every
				// choice, so only commands on that path are seen.
				while (nodeCompleteResult == null) {
					if (commandResult != null) {
						var t1 = commandResult.command.text.Split(' ');
						if (t1.Length > 0) {
							switch (t1[0]) {
							case "giveItemToPlayer":
							case "giveItemToPlayerIfDoesntHave":
							case "giveItemToPlayerIfCantAfford":
							case "playerPurchaseItem":
							case "unlockItemInShippingCatalogue":
								// A third token starting with "$" names a variable, so no item is
								// built for that command. The command must have at least three
								// tokens, or t1[2] throws IndexOutOfRangeException.
								if (!t1[2].StartsWith("$")) items.Add(DialogueCommandsManager.SpawnItem(t1, false));
								break;
							}
						}
					} else if (optionsResult != null) {
						optionsResult.setSelectedOptionDelegate(0);
					}

					enumerator.MoveNext();
					result = enumerator.Current;
					nodeCompleteResult = result as Dialogue.NodeCompleteResult;
					commandResult = result as Dialogue.CommandResult;
					optionsResult = result as Dialogue.OptionSetResult;
				}
			}

			AtomicFile.WriteBytes(GameContext.AssetBundleManager.DiskFilePath(file) + ".yarn", dialogue.GetCompiledProgram());
			Allocator.MemoryStreamAllocator.Release(ref file0);
		}

		/// <summary>
		/// Requires the .yarn file that ValidateAndCompile or GetItemsAndUnlocks wrote earlier.
		/// </summary>
		public void Load(Dialogue dialogue, DialogueSpecification specification) {
			var file = GameContext.ContentLoader.ReadStream(specification.Dialogue + ".yarn");
			dialogue.LoadCompiledProgram(file, specification.Dialogue);
			Allocator.MemoryStreamAllocator.Release(ref file);
		}
	}
}
