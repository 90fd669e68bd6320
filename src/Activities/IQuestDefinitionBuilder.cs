/*
 * Contract for a disposable factory, keyed by a kind string, that creates a quest definition for a
 * villager or restores one from a blob.
 */
using Plukit.Base;
using Dornenor.Behavior;
using System;
using System.Reflection;

namespace Dornenor.Activities
{
    [Obfuscation(Exclude = true)]
    public interface IQuestDefinitionBuilder : IDisposable
    {
        QuestDefinition Generate(long id, IDirectorUniverseFacade facade, Villager v);
        QuestDefinition Restore(Blob blob);
        string Kind();
    }
}
