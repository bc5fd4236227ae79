/*
 * Holds the school's social and policy measures as floats from zero to one and changes them only
 * through named deltas. Apply reads the current value by name, adds the delta, clamps the sum,
 * writes it back, then calls the Changed callback if one is set. Get and Set share the same list
 * of names, so a new measure must be added to both switches.
 */
using System;
using System.Collections.Generic;

namespace Sytedex.Core
{
    [Serializable]
    public sealed class SchoolState
    {
        /// <summary>
        /// The trust measures start at the midpoint, 0.5.
        /// </summary>
        public float studentTrust = 0.5f;
        public float teacherTrust = 0.5f;
        public float administratorTrust = 0.5f;

        public float perceivedFairness = 0.5f;

        public float perceivedTransparency = 0.5f;

        public float studentWellbeing = 0.5f;
        /// <summary>
        /// Risk starts lower, at 0.2.
        /// </summary>
        public float institutionalRisk = 0.2f;

        public float policyStrictness = 0.5f;

        /// <summary>
        /// Evidence quality and decision confidence start at zero, the float default.
        /// </summary>
        public float evidenceQuality;

        public float decisionConfidence;

        private Action<string, float, float> Changed;

        public void Apply(SchoolStateDelta delta)
        {
            if (delta == null) throw new ArgumentNullException(nameof(delta));
            // An unknown or null variable name throws KeyNotFoundException here, before any value
            // changes.
            float before = Get(delta.variable);
            // Clamping keeps every value in [0, 1]. For example, studentTrust 0.9 with amount 0.3
            // gives 1.0, and 0.1 with amount -0.25 gives 0.
            float after = Math.Clamp(before + delta.amount, 0f, 1f);
            Set(delta.variable, after);
            // The callback receives the clamped value, so before and after are equal when a delta
            // pushes against a bound.
            Changed?.Invoke(delta.variable, before, after);
        }

        public float Get(string variable)
        {
            switch (variable)
            {
                case "studentTrust": return studentTrust;
                case "teacherTrust": return teacherTrust;
                case "administratorTrust": return administratorTrust;
                case "perceivedFairness": return perceivedFairness;
                case "perceivedTransparency": return perceivedTransparency;
                case "studentWellbeing": return studentWellbeing;
                case "institutionalRisk": return institutionalRisk;
                case "policyStrictness": return policyStrictness;
                case "evidenceQuality": return evidenceQuality;
                case "decisionConfidence": return decisionConfidence;
                // Names must match exactly and case-sensitively.
                default: throw new KeyNotFoundException($"Unknown SchoolState variable '{variable}'");
            }
        }

        private void Set(string variable, float value)
        {
            switch (variable)
            {
                case "studentTrust": studentTrust = value; break;
                case "teacherTrust": teacherTrust = value; break;
                case "administratorTrust": administratorTrust = value; break;
                case "perceivedFairness": perceivedFairness = value; break;
                case "perceivedTransparency": perceivedTransparency = value; break;
                case "studentWellbeing": studentWellbeing = value; break;
                case "institutionalRisk": institutionalRisk = value; break;
                case "policyStrictness": policyStrictness = value; break;
                case "evidenceQuality": evidenceQuality = value; break;
                case "decisionConfidence": decisionConfidence = value; break;
                default: throw new KeyNotFoundException($"Unknown SchoolState variable '{variable}'");
            }
        }
    }

    [Serializable]
    public sealed class SchoolStateDelta
    {
        /// <summary>
        /// Must be one of the names handled by SchoolState.Get and Set.
        /// </summary>
        public string variable;
        public float amount;
        public string sourceId;

        public SchoolStateDelta() { }
    }
}
