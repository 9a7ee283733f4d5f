/*
 * Holds curve data for export: a binding names a property on the object at a slash-separated path,
 * a curve holds a list of keyframes, and a keyframe holds time, value, tangents, weights and a
 * weighted mode.
 */
using System.Collections.Generic;

namespace HEMExporter.HEM
{
    public class CHEMCurve
    {
        public List<CHEMKeyframe> keys { private set; get; }

        public CHEMCurve(List<CHEMKeyframe> keys_)
        {
            keys = keys_;
        }
    }
    /// <summary>
    /// Equality and hashing are not overridden, so as a dictionary key a binding matches only the
    /// same instance.
    /// </summary>
    public class CHEMCurveBinding
    {
        public string propertyName { private set; get; }
        public string path { private set; get; }

        public CHEMCurveBinding
        (
            string propertyName_,
            string path_
        )
        {
            propertyName = propertyName_;
            path = path_;
        }
    }
    /// <summary>
    /// Being a struct, each keyframe read from a curve's list is a copy.
    /// </summary>
    public struct CHEMKeyframe
    {
        public float inTangent { set; get; }
        public float inWeight { set; get; }
        public float outTangent { set; get; }
        public float outWeight { set; get; }
        public float time { set; get; }
        public float value { set; get; }
        public HEMWeightedMode weightedMode { set; get; }

        public CHEMKeyframe
        (
            float inTangent_,
            float inWeight_,
            float outTangent_,
            float outWeight_,
            float time_,
            float value_,
            HEMWeightedMode weightedMode_
        )
        {
            inTangent = inTangent_;
            inWeight = inWeight_;
            outTangent = outTangent_;
            outWeight = outWeight_;
            time = time_;
            value = value_;
            weightedMode = weightedMode_;
        }
    }
}
