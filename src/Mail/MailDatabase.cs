/*
 * Loads every mail definition from the .mail assets and turns stored or requested mail data into
 * live mail objects. Initialize must run before CreateMail. It registers one builder per kind,
 * parses the definitions on worker threads and indexes them by code. It also files them into the
 * development, post-dated and per-villager reputation lists. CreateMail resolves a blob to a kind,
 * either through the definition named by its code or from its own kind field, and hands it to that
 * kind's builder, which may reuse a spare mail.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Mail.MailComponents;

namespace Dornenor.Mail
{
    public sealed class MailDatabase
    {
        /// <summary>
        /// Definitions carrying a DevMailComponent, filled during Initialize.
        /// </summary>
        public List<MailDefinition> DevMails { get; private set; }
        public List<MailDefinition> PostDatedMails { get; private set; }
        /// <summary>
        /// Reputation quest mails grouped by the villager named in their RepQuestMailComponent.
        /// </summary>
        public Dictionary<string, List<MailDefinition>> ReputationMails { get; private set; }
        
        /// <summary>
        /// Keyed by each builder's Kind(); two builders with the same kind make Initialize throw on
        /// Add.
        /// </summary>
        private readonly Dictionary<string, IMailBuilder> _builders = new Dictionary<string, IMailBuilder>();
        private readonly Dictionary<string, MailDefinition> _definitions = new Dictionary<string, MailDefinition>();

        public MailDatabase()
        {
            DevMails = new List<MailDefinition>();
            PostDatedMails = new List<MailDefinition>();
            ReputationMails = new Dictionary<string, List<MailDefinition>>();
        }

        public void Dispose()
        {
            Clear();
        }

        private void Clear()
        {
            foreach (var pair in _builders)
            {
                pair.Value.Dispose();
            }
            _builders.Clear();
            
            foreach (var pair in _definitions)
                pair.Value.Dispose();
            _definitions.Clear();

            DevMails.Clear();
            PostDatedMails.Clear();
            ReputationMails.Clear();
            
        }

        public void Initialize()
        {
            // Clearing first disposes the builders and definitions from an earlier load, so
            // Initialize can be called again.
            Clear();

            foreach (var mailBuilder in Loader.Instance<IMailBuilder>())
            {
                _builders.Add(mailBuilder.Kind(), mailBuilder);
            }

            var assets = GameContext.AssetBundleManager.FindByExtension(".mail");

            var futures = new List<Future<MailDefinition>>();
            foreach (var fileCapture in assets)
            {
                // Each asset is parsed on a worker; a parsing failure is rethrown as a content
                // build error that names the asset.
                futures.Add(GameContext.Worker.Execute(new Func<MailDefinition>(() =>
                {
                    try
                    {
                        var blob = Core.BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
                        var newMail = new MailDefinition(blob);
                        Blob.Deallocate(ref blob);
                        return newMail;
                    }
                    catch (Exception e)
                    {
                        throw new Modding.ContentBuildException("Exception while parsing mail definitions: ", fileCapture, e);
                    }
                })));
            }

            // Results are collected in asset order on this thread, so the dictionaries and lists
            // are only touched here and never from the workers. A duplicate code aborts the load.
            foreach (var pending in futures)
            {
                GameContext.Worker.PumpWhileWaiting(pending);
                var definition = pending.Result();
                if (_definitions.ContainsKey(definition.Code)) throw new Exception("Duplicate mail code: " + definition.Code);
                _definitions.Add(definition.Code, definition);

                // A definition carrying several of these components lands in each matching list.
                if (definition.Components.Contains<DevMailComponent>()) DevMails.Add(definition);
                if (definition.Components.Contains<PostDatedMailComponent>()) PostDatedMails.Add(definition);
                if (definition.Components.Contains<RepQuestMailComponent>())
                {
                    var comp = definition.Components.Get<RepQuestMailComponent>();
                    if (ReputationMails.ContainsKey(comp.Villager))
                    {
                        ReputationMails[comp.Villager].Add(definition);
                    }
                    else
                    {
                        var mails = new List<MailDefinition>();
                        mails.Add(definition);
                        ReputationMails.Add(comp.Villager, mails);
                    }
                }
            }
        }
        
        public MailItem CreateMail(string code)
        {
            // A throwaway blob holding only the code, so the mail is built purely from its
            // definition with default read and claim state.
            var tempBlob = BlobAllocator.Blob(true);
            tempBlob.SetString("code", code);
            var mail = CreateMail(tempBlob, null);
            Blob.Deallocate(ref tempBlob);
            return mail;
        }

        public MailItem CreateMail(string sender, string subject, string message)
        {
            var tempBlob = BlobAllocator.Blob(true);
            tempBlob.SetString("sender", sender);
            tempBlob.SetString("subject", subject);
            tempBlob.SetString("body", message);
            // Player mails have no definition; the kind alone selects the builder registered for
            // player mails.
            tempBlob.SetString("kind", PlayerMailBuilder.KindCode);
            var mail = CreateMail(tempBlob, null);
            Blob.Deallocate(ref tempBlob);
            return mail;
        }

        public MailItem CreateMail(Blob config, MailItem spare = null)
        {
            MailDefinition definition = null;

            // A non-empty code wins over any kind in the blob: the kind comes from the definition,
            // and an unknown code throws. With an empty code the definition stays null and the
            // blob must name its kind.
            var code = config.GetString("code", "");
            string kind;
            if (!code.IsNullOrEmpty())
            {
                if (!_definitions.TryGetValue(code, out definition)) throw new Exception("No such mail: " + code);
                kind = definition.Kind;
            }
            else
            {
                kind = config.GetString("kind");
            }

            if (!_builders.TryGetValue(kind, out var builder)) throw new Exception("No mail builder for kind: " + kind);

            // The builder may restore and return the spare instead of allocating a new mail when
            // the kinds match.
            return builder.Build(config, definition, spare);
        }

        /// <summary>
        /// Throws for an unknown code and does nothing otherwise.
        /// </summary>
        public void CheckMailCode(string code)
        {
            if (!_definitions.ContainsKey(code)) throw new Exception("No such mail: " + code);
        }
    }
}
