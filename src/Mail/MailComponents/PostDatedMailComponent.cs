using System;
using Plukit.Base;

namespace Dornenor.Mail.MailComponents {
    /// <summary>
    /// Date window for post-dated mail. Yearly repeats use the current year, moving one end by a
    /// year when the window spans the turn of the year.
    /// </summary>
    public sealed class PostDatedMailComponent {
        public bool RepeatYearly { get; private set; }
        public DateTime StartDate { get; private set; }
        public DateTime EndDate { get; private set; }

        public PostDatedMailComponent(Blob config) {
            RepeatYearly = config.GetBool("repeatYearly", false);

            // Day and month are always required. Years are needed only when the mail does not
            // repeat yearly.
            if (!config.Contains("startDay") || !config.Contains("startMonth") || !config.Contains("endDay") || !config.Contains("endMonth")) {
                throw new Exception("Post dated mail must include a start and end day and month");
            }

            if (!RepeatYearly && (!config.Contains("startYear") || !config.Contains("endYear"))) {
                throw new Exception("Post dated mail that doesn't repeat yearly must have a start and end year");
            }

            var startDay = (int)config.GetLong("startDay");
            var startMonth = (int)config.GetLong("startMonth");
            // A yearly window like 20 Dec to 5 Jan spans the turn of the year, so one end is
            // moved by a year below.
            var startYear = DateTime.Now.Year;
            var endDay = (int)config.GetLong("endDay");
            var endMonth = (int)config.GetLong("endMonth");
            var endYear = DateTime.Now.Year;

            if (!RepeatYearly) {
                startYear = (int)config.GetLong("startYear");
                endYear = (int)config.GetLong("endYear");
            } else if (endMonth < startMonth || (endMonth == startMonth && endDay < startDay)) {
                var now = DateTime.Now;
                if (now.Month < endMonth || (now.Month == endMonth && now.Day <= endDay)) {
                    startYear--;
                } else {
                    endYear++;
                }
            }

            // The DateTime constructor throws for an invalid day, such as 29 February in a
            // non-leap year.
            StartDate = new DateTime(startYear, startMonth, startDay);
            EndDate = new DateTime(endYear, endMonth, endDay);
        }
    }
}
