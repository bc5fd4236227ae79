/*
 * Maps school day phases to a location and an optional activity hint, stored as a Unity asset that
 * AgentProfile references.
 */
using System.Collections.Generic;
using UnityEngine;
using Sytedex.Core;

namespace Sytedex.Agents
{
    [CreateAssetMenu(menuName = "Sytedex/Agent Schedule", fileName = "AgentSchedule")]
    public sealed class AgentSchedule : ScriptableObject
    {
        public List<ScheduleEntry> entries = new List<ScheduleEntry>();

        [System.Serializable]
        public struct ScheduleEntry
        {
            public SchoolDayPhase phase;
            public SchoolLocationId location;
            [Tooltip("Optional activity hint for animation/encounters (e.g. 'grading', 'chatting').")]
            public string activityHint;
        }

        /// <summary>
        /// Scans in list order and returns the first entry whose phase matches, so later entries
        /// for the same phase are ignored; with no match, say a schedule that has no Dismissal
        /// entry, it returns the default SchoolLocationId.
        /// </summary>
        public SchoolLocationId LocationFor(SchoolDayPhase phase)
        {
            foreach (var e in entries)
                if (e.phase == phase) return e.location;
            return default(SchoolLocationId);
        }
    }
}
