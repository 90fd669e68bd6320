/*
 * Describes a character personality as named animation lists plus the set of body types it fits.
 * The public constructor reads each list key from a config blob. The private constructor fills the
 * same properties from arrays and backs the shared static default.
 */
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;

namespace Dornenor.Characters {
    public class CharacterPersonality {

        public string Code { get; private set; }
        public bool AvatarCompatible { get; private set; }

        public string[] WalkAnimations { get; private set; }
        public string[] RunAnimations { get; private set; }
        public string[] WalkUpperAnimations { get; private set; }
        public string[] RunUpperAnimations { get; private set; }
        public string[] IdleAnimations { get; private set; }
        public string[] SwimAnimations { get; private set; }
        public string[] SwimIdleAnimations { get; private set; }
        public string[] WaveAnimations { get; private set; }

        public HashSet<string> BodyType = new HashSet<string>();

        public CharacterPersonality(Blob config) {
            Code = config.GetString("code");
            AvatarCompatible = config.GetBool("avatarCompatible", false);
            WalkAnimations = config.GetList("walk").Select(x => x.GetString()).ToArray();
            RunAnimations = config.GetList("run").Select(x => x.GetString()).ToArray();
            // Upper-body lists are read only when "walkUpper" exists, and then "runUpper" is read
            // as well. Otherwise both properties stay null, so callers must handle null.
            if (config.Contains("walkUpper")) {
                WalkUpperAnimations = config.GetList("walkUpper").Select(x => x.GetString()).ToArray();
                RunUpperAnimations = config.GetList("runUpper").Select(x => x.GetString()).ToArray();
            }

            IdleAnimations = config.GetList("idle").Select(x => x.GetString()).ToArray();
            SwimAnimations = config.GetList("swim").Select(x => x.GetString()).ToArray();
            SwimIdleAnimations = config.GetList("swimIdle").Select(x => x.GetString()).ToArray();
            WaveAnimations = config.GetList("wave").Select(x => x.GetString()).ToArray();

            // Body types go into a set, so duplicate config entries collapse and MatchesBodyType
            // becomes a set membership test.
            BodyType.AddAll(config.GetList("bodyType").Select(x => x.GetString()));

        }

        /// <summary>
        /// The shared default is built through the private constructor and gets no body types, so
        /// MatchesBodyType returns false for every input on it.
        /// </summary>
        public static CharacterPersonality DefaultPersonality = new CharacterPersonality(
            true, "dornenor.personality.default", 
            new[] { "walk" }, 
            new[] { "run" }, 
            null, 
            null, 
            new[] { "idle" },
            new[] { "swim" },
            new[] { "swimidle" },
            new[] { "dornenor.animation.Waving" }
        );

        private CharacterPersonality(bool avatarCompatible, string code, string[] walks, string[] runs, string[] walkUpperss, string[] runUpperss, string[] idles, string[] swims, string[] swimIdles, string[] waves) {
            AvatarCompatible = avatarCompatible;
            Code = code;
            WalkAnimations = walks;
            RunAnimations = runs;

            // Upper-body lists reuse the full walk and run arrays whenever walks is non-empty. For
            // the default, walks has one entry, so the upper lists become { "walk" } and { "run"
            // }.
            if (walks.Count() > 0) {
                WalkUpperAnimations = walks;
                RunUpperAnimations = runs;
            }
            IdleAnimations = idles;
            RunAnimations = runs;
            SwimAnimations = swims;
            SwimIdleAnimations = swimIdles;
            IdleAnimations = idles;
            WaveAnimations = waves;
        }

        /// <summary>
        /// Exact, case-sensitive string match against the configured body types, using the default
        /// HashSet comparer.
        /// </summary>
        public bool MatchesBodyType(string bodyType) {
            return BodyType.Contains(bodyType);
        }
    }
}
