using System;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Maintenance
{
    /// <summary>
    /// Immutable snapshot of the scheduling preferences a settings page edits.
    /// Comparing a pre-edit snapshot with the post-edit state detects whether
    /// any schedule-shape field (hour / weekday / day-of-month) changed. When
    /// it did, the matching <c>ScheduleAnchorUtc</c> is updated so the
    /// next-due clock restarts at the operator's edit moment.
    /// </summary>
    public sealed record SchedulePreferencesSnapshot(
        bool BackupsEnabled,
        string BackupSchedule,
        string BackupTime,
        int BackupWeekday,
        int BackupMonthday,
        string RescanSchedule,
        string RescanTime,
        string SimilaritySchedule,
        string SimilarityTime)
    {
        /// <summary>
        /// Captures every schedule-shape field the page edits in one snapshot
        /// so callers can compare a pre-edit snapshot against a post-edit
        /// snapshot and decide which anchors to advance.
        /// </summary>
        /// <param name="p">
        /// The preferences entity to snapshot. Read-only.
        /// </param>
        public static SchedulePreferencesSnapshot Capture(UserPreferences p) =>
            new(
                p.EnableAutomatedDatabaseBackups,
                p.AutomatedDatabaseBackupSchedule,
                p.AutomatedDatabaseBackupTime,
                p.AutomatedDatabaseBackupDayOfWeek,
                p.AutomatedDatabaseBackupDayOfMonth,
                p.EnrichmentRescanSchedule,
                p.EnrichmentRescanTime,
                p.SimilarityComputationSchedule,
                p.SimilarityComputationTime);

        /// <summary>
        /// Stamps a fresh <c>*_ScheduleAnchorUtc</c> for every schedule whose
        /// editor-shape fields changed between this snapshot and the current
        /// (post-edit) state. Anchors that did not change retain their
        /// existing values, so toggling an unrelated preference (e.g.
        /// clicking <c>Run Now</c>) does not reset an in-flight clock.
        /// </summary>
        /// <param name="p">
        /// The preferences entity being saved. Mutated in place. The
        /// caller is responsible for persisting.
        /// </param>
        /// <param name="nowUtc">
        /// UTC timestamp serving as the new anchor when a schedule-shape
        /// field changed.
        /// </param>
        /// <remarks>
        /// This is the save-side complement to <see cref="EnsureAnchors"/>:
        /// because <see cref="EnsureAnchors"/> only sets anchors that are
        /// null, it alone would ignore the operator's edit if the anchor had
        /// already been seeded. This method makes the operator's edit moment
        /// the source of truth for "the new schedule anchor is now".
        /// </remarks>
        public void ApplyChanges(UserPreferences p, DateTime nowUtc)
        {
            // Capture reads the entity as it is now, after the page's edits. This instance is the
            // pre-edit state, so each comparison below is before against after.
            var after = Capture(p);

            // Backup anchor moves forward whenever any of the five fields
            // that decide the next-due time changed. Toggling BackupsEnabled
            // off/on still counts as a change because it can let the
            // operator schedule a fresh anchor at the moment they
            // re-enabled the schedule.
            if (BackupsEnabled != after.BackupsEnabled
                || BackupSchedule != after.BackupSchedule
                || BackupTime != after.BackupTime
                || BackupWeekday != after.BackupWeekday
                || BackupMonthday != after.BackupMonthday)
            {
                // Every changed schedule receives the same nowUtc, so anchors changed in one save
                // share an identical instant.
                p.AutomatedDatabaseBackupScheduleAnchorUtc = nowUtc;
            }

            // Only the schedule and time decide the rescan's next-due time. A change elsewhere,
            // including the backup fields, leaves this anchor unchanged.
            if (RescanSchedule != after.RescanSchedule
                || RescanTime != after.RescanTime)
            {
                p.EnrichmentRescanScheduleAnchorUtc = nowUtc;
            }

            // Like the rescan, only schedule and time count here. Ordinal string comparison means
            // a change in letter case alone also restarts the clock.
            if (SimilaritySchedule != after.SimilaritySchedule
                || SimilarityTime != after.SimilarityTime)
            {
                p.SimilarityComputationScheduleAnchorUtc = nowUtc;
            }

            // Always run the defensive seed pass at the end so any null
            // anchor that today's edit has not touched is still backfilled
            // (this preserves the only-set-if-null contract on
            // EnsureAnchors for the per-schedule pieces the page did not
            // change).
            EnsureAnchors(p, nowUtc);
        }

        /// <summary>
        /// Populates any null <c>ScheduleAnchorUtc</c> on the supplied
        /// preferences row from its <c>Last*RunUtc</c> counterpart, falling
        /// back to the row's <c>UpdatedAt</c>, or to <paramref name="nowUtc"/>
        /// when that is unset. Preserves non-null anchors so the next-due
        /// clock does not move forward when an unrelated preference setting
        /// is saved.
        /// </summary>
        /// <param name="p">
        /// The preferences entity to inspect. Mutated in place if any anchor
        /// is null. Caller is responsible for persisting the change.
        /// </param>
        /// <param name="nowUtc">
        /// UTC timestamp to fall back to for anchors that have neither a
        /// last-run counterpart nor an update time (typical for brand-new rows).
        /// </param>
        /// <returns>
        /// <c>true</c> if any anchor was null and has been filled in;
        /// otherwise <c>false</c>.
        /// </returns>
        public static bool EnsureAnchors(UserPreferences p, DateTime nowUtc)
        {
            // The flag is computed before the ??= assignments below, because after them every
            // anchor is non-null. Moving this line down would make the method always return false.
            bool dirty = p.AutomatedDatabaseBackupScheduleAnchorUtc is null
                         || p.EnrichmentRescanScheduleAnchorUtc is null
                         || p.SimilarityComputationScheduleAnchorUtc is null;
            // An unset UpdatedAt is the DateTime default, which would anchor the clock at year
            // one. In that case the seed falls back to nowUtc, so a brand-new row starts its clock
            // at this call.
            var seedUtc = p.UpdatedAt == default ? nowUtc : p.UpdatedAt;

            // The last run wins over the seed, so an anchor backfilled on an existing row
            // continues from the most recent run instead of restarting at the row's update time.
            p.AutomatedDatabaseBackupScheduleAnchorUtc ??= p.AutomatedDatabaseBackupLastRunUtc ?? seedUtc;
            p.EnrichmentRescanScheduleAnchorUtc ??= p.EnrichmentRescanLastRunUtc ?? seedUtc;
            p.SimilarityComputationScheduleAnchorUtc ??= p.SimilarityComputationLastRunUtc ?? seedUtc;

            // True only when at least one anchor was null on entry. The caller can use this to
            // decide whether a write is needed.
            return dirty;
        }
    }
}
