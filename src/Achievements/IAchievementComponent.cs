/*
 * Contract for each achievement component: report kind and completion, consume progress events,
 * recheck against an avatar, persist state, and write display data and a numeric progress.
 */
using System.Reflection;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Achievements
{
    [Obfuscation(Exclude = true)]
    public interface IAchievementComponent
    {
        string Kind();
        bool Completed();
        bool MatchAndRegisterProgress(Entity avatar, Blob progress);
        bool RevalidateCurrentProgress(Entity avatar);
        void Store(Blob blob);
        void Restore(Blob blob);
        void StoreProgressForDisplay(Entity avatar, Blob blob);
        int GetProgress();
    }
}
