/*
 * Turns per-component animation curves into keyframe tables sorted by time and writes them to a
 * binary stream. Create walks the curve bindings and merges the x/y/z/w component curves of each
 * object path into whole vectors and quaternions, keyed by time. It converts Euler-angle charts
 * into quaternions, then resolves each path against the object tree to sort the data into humanoid
 * tables keyed by bone or generic tables keyed by path. Write reads only what Create stored in the
 * instance tables, so Create must run first and succeed. A second Create on the same instance
 * fails as soon as it meets a bone or path already recorded in the position, rotation or scale
 * tables.
 */
using HEOExporter.Common;
using HEOExporter.Debug;
using HEOExporter.HEO;
using HEOExporter.HEOComponent;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace HEMExporter
{
    /// <summary>
    /// Error starts at 1, so Position through Scale take the values 2 to 6; the shown code compares
    /// members only by name.
    /// </summary>
    enum EHEMPropertyType
    {
        Error = 1,
        Position,
        Rotation,
        EulerAngles,
        BlendShape,
        Scale,
    }
}

namespace HEMExporter.HEM
{
    public enum HEMWeightedMode
    {
        None = 0,
        In,
        Out,
        Both,
    }
    public class CHEMClip : IHEMClip
    {
        //書き込みに必要な情報
        private string Name { set; get; }
        /// <summary>
        /// Keyed by the text after the first dot of the property name, not by path, so blend shapes
        /// of the same name on different paths share one table.
        /// </summary>
        public Dictionary<string, SortedDictionary<float, float>> BlendShapeTable { private set; get; } = new Dictionary<string, SortedDictionary<float, float>>();
        /// <summary>
        /// In the humanoid tables the inner SortedDictionary keeps times in ascending order, and
        /// Write emits keyframes in that order.
        /// </summary>
        public Dictionary<HEOHumanBodyBones, SortedDictionary<float, Vector3>> HumanoidPosTable { private set; get; } = new Dictionary<HEOHumanBodyBones, SortedDictionary<float, Vector3>>();
        public Dictionary<HEOHumanBodyBones, SortedDictionary<float, Quaternion>> HumanoidRotateTable { private set; get; } = new Dictionary<HEOHumanBodyBones, SortedDictionary<float, Quaternion>>();
        public Dictionary<HEOHumanBodyBones, SortedDictionary<float, Vector3>> HumanoidScaleTable { private set; get; } = new Dictionary<HEOHumanBodyBones, SortedDictionary<float, Vector3>>();
        /// <summary>
        /// Holds every bone that received position, rotation or scale data in Create; the value is
        /// always 0, only the keys matter, and Write emits bones in this dictionary's enumeration
        /// order.
        /// </summary>
        public Dictionary<HEOHumanBodyBones, int> HumanoidExistTable { private set; get; } = new Dictionary<HEOHumanBodyBones, int>();
        /// <summary>
        /// The generic tables hold charts for transforms that are not humanoid bones, keyed by
        /// their slash-separated path.
        /// </summary>
        public Dictionary<string, SortedDictionary<float, Vector3>> GenericPosTable { private set; get; } = new Dictionary<string, SortedDictionary<float, Vector3>>();
        public Dictionary<string, SortedDictionary<float, Quaternion>> GenericRotateTable { private set; get; } = new Dictionary<string, SortedDictionary<float, Quaternion>>();
        public Dictionary<string, SortedDictionary<float, Vector3>> GenericScaleTable { private set; get; } = new Dictionary<string, SortedDictionary<float, Vector3>>();

        private List<CHEMCurveBinding> curveBindings { set; get;}
        /// <summary>
        /// Looked up by binding; CHEMCurveBinding does not override equality, so a binding matches
        /// only if it is the same instance as the one in curveBindings.
        /// </summary>
        private Dictionary<CHEMCurveBinding, CHEMCurve> curveList { set; get;}

        public CHEMClip(string Name_, List<CHEMCurveBinding> curveBindings_, Dictionary<CHEMCurveBinding, CHEMCurve> curveList_)
        {
            Name = Name_;
            curveBindings = curveBindings_;
            curveList = curveList_;
        }

        /// <summary>
        /// Returns false on the first path that does not resolve or on a bone or path already
        /// present in an instance table; tables filled before that point stay filled.
        /// </summary>
        public bool Create
        (
            CHEOGameObject heoGameObject,
            Dictionary<HELTransform, HEOHumanBodyBones> HumanoidBoneTable
        )
        {
            //ボーンごとにグラフ形式で情報を作成する
            Dictionary<string, SortedDictionary<float, Vector3>> genericPosChart = new Dictionary<string, SortedDictionary<float, Vector3>>();
            Dictionary<string, SortedDictionary<float, Quaternion>> genericRotateChart = new Dictionary<string, SortedDictionary<float, Quaternion>>();
            Dictionary<string, SortedDictionary<float, Vector3>> genericScaleChart = new Dictionary<string, SortedDictionary<float, Vector3>>();
            //オイラー角はあとで処理
            Dictionary<string, SortedDictionary<float, Vector3>> genericEulerChart = new Dictionary<string, SortedDictionary<float, Vector3>>();

            //とりあえずキーフレームを作成していく
            foreach (var v in curveBindings)
            {
                //プロパティ
                var propertyType = GetPropertyType(v.propertyName);
                // Bindings whose property name has none of the known prefixes are skipped
                // silently.
                if (propertyType == EHEMPropertyType.Error) continue;
                //要素
                var elementType = GetElementType(v.propertyName);
                // Skips names with no dot or with a suffix other than x, y, z or w.
                if (elementType == -1) continue;

                // A binding with no curve, or a null curve, adds nothing.
                var curve = curveList.ContainsKey(v) ? curveList[v] : null;
                if (curve == null) continue;

                //位置
                if (propertyType == EHEMPropertyType.Position)
                {
                    if (!genericPosChart.ContainsKey(v.path))
                    {
                        genericPosChart.Add(v.path, new SortedDictionary<float, Vector3>());
                    }
                    var keyframeTable = genericPosChart[v.path];
                    foreach (var curveKeyframe in curve.keys)
                    {
                        // Each component curve adds its times to the shared chart. If only the x
                        // curve has a key at 0.5, the entry at 0.5 stays (x, 0, 0) until a y or z
                        // curve supplies a key at exactly that time.
                        if (!keyframeTable.ContainsKey(curveKeyframe.time))
                        {
                            keyframeTable.Add(curveKeyframe.time, Vector3.Zero);
                        }
                        var vec = keyframeTable[curveKeyframe.time];
                        // An element type of 3 (a "w" suffix) matches none of these branches, so
                        // the key is created as zero but keeps no value.
                        if (elementType == 0) { keyframeTable[curveKeyframe.time] = new Vector3(curveKeyframe.value, vec.Y, vec.Z); }
                        else if (elementType == 1) { keyframeTable[curveKeyframe.time] = new Vector3(vec.X, curveKeyframe.value, vec.Z); }
                        else if (elementType == 2) { keyframeTable[curveKeyframe.time] = new Vector3(vec.X, vec.Y, curveKeyframe.value); }
                    }
                }
                //回転
                else if (propertyType == EHEMPropertyType.Rotation)
                {
                    if (!genericRotateChart.ContainsKey(v.path))
                    {
                        genericRotateChart.Add(v.path, new SortedDictionary<float, Quaternion>());
                    }
                    var keyframeTable = genericRotateChart[v.path];
                    foreach (var curveKeyframe in curve.keys)
                    {
                        if (!keyframeTable.ContainsKey(curveKeyframe.time))
                        {
                            // Missing components default to identity (0, 0, 0, 1). A lone x key
                            // therefore becomes (x, 0, 0, 1), which is not normalized.
                            keyframeTable.Add(curveKeyframe.time, Quaternion.Identity);
                        }
                        var rot = keyframeTable[curveKeyframe.time];
                        if (elementType == 0) { keyframeTable[curveKeyframe.time] = new Quaternion(curveKeyframe.value, rot.Y, rot.Z, rot.W); }
                        else if (elementType == 1) { keyframeTable[curveKeyframe.time] = new Quaternion(rot.X, curveKeyframe.value, rot.Z, rot.W); }
                        else if (elementType == 2) { keyframeTable[curveKeyframe.time] = new Quaternion(rot.X, rot.Y, curveKeyframe.value, rot.W); }
                        else { keyframeTable[curveKeyframe.time] = new Quaternion(rot.X, rot.Y, rot.Z, curveKeyframe.value); }
                    }
                }
                //オイラー角
                else if (propertyType == EHEMPropertyType.EulerAngles)
                {
                    if (!genericEulerChart.ContainsKey(v.path))
                    {
                        genericEulerChart.Add(v.path, new SortedDictionary<float, Vector3>());
                    }
                    var keyframeTable = genericEulerChart[v.path];
                    foreach (var curveKeyframe in curve.keys)
                    {
                        if (!keyframeTable.ContainsKey(curveKeyframe.time))
                        {
                            keyframeTable.Add(curveKeyframe.time, Vector3.Zero);
                        }
                        var vec = keyframeTable[curveKeyframe.time];
                        if (elementType == 0) { keyframeTable[curveKeyframe.time] = new Vector3(curveKeyframe.value, vec.Y, vec.Z); }
                        else if (elementType == 1) { keyframeTable[curveKeyframe.time] = new Vector3(vec.X, curveKeyframe.value, vec.Z); }
                        else if (elementType == 2) { keyframeTable[curveKeyframe.time] = new Vector3(vec.X, vec.Y, curveKeyframe.value); }
                    }
                }
                //ブレンドシェイプ
                else if (propertyType == EHEMPropertyType.BlendShape)
                {
                    // Takes the text after the first dot: "blendShape.Smile" gives "Smile", and
                    // "blendShape.a.b" gives "a.b".
                    string blendShapeName = v.propertyName.Substring(v.propertyName.IndexOf('.') + 1);
                    if (!BlendShapeTable.ContainsKey(blendShapeName))
                    {
                        BlendShapeTable.Add(blendShapeName, new SortedDictionary<float, float>());
                    }
                    var keyframeTable = BlendShapeTable[blendShapeName];
                    foreach (var curveKeyframe in curve.keys)
                    {
                        // When two curves give the same name and time, the first value added is
                        // kept and later ones are ignored.
                        if (!keyframeTable.ContainsKey(curveKeyframe.time))
                        {
                            keyframeTable.Add(curveKeyframe.time, curveKeyframe.value);
                        }
                    }
                }
                //スケール
                else if (propertyType == EHEMPropertyType.Scale)
                {
                    if (!genericScaleChart.ContainsKey(v.path))
                    {
                        genericScaleChart.Add(v.path, new SortedDictionary<float, Vector3>());
                    }
                    var keyframeTable = genericScaleChart[v.path];
                    foreach (var curveKeyframe in curve.keys)
                    {
                        if (!keyframeTable.ContainsKey(curveKeyframe.time))
                        {
                            // Scale components also default to zero, so a time keyed only on x
                            // yields (x, 0, 0), not (x, 1, 1).
                            keyframeTable.Add(curveKeyframe.time, Vector3.Zero);
                        }
                        var vec = keyframeTable[curveKeyframe.time];
                        if (elementType == 0) { keyframeTable[curveKeyframe.time] = new Vector3(curveKeyframe.value, vec.Y, vec.Z); }
                        else if (elementType == 1) { keyframeTable[curveKeyframe.time] = new Vector3(vec.X, curveKeyframe.value, vec.Z); }
                        else if (elementType == 2) { keyframeTable[curveKeyframe.time] = new Vector3(vec.X, vec.Y, curveKeyframe.value); }
                    }
                }
            }
            // Runs after all bindings so that each Euler entry holds all three axes before
            // conversion. Converted entries overwrite any quaternion already keyed at the same
            // time on that path.
            foreach (var pathChart in genericEulerChart)
            {
                if (!genericRotateChart.ContainsKey(pathChart.Key))
                {
                    genericRotateChart.Add(pathChart.Key, new SortedDictionary<float, Quaternion>());
                }
                var rotateTable = genericRotateChart[pathChart.Key];
                foreach (var v in pathChart.Value)
                {
                    // Degrees become radians, with Y as yaw, X as pitch and Z as roll. For
                    // example, (90, 0, 0) becomes pitch π/2 with zero yaw and roll.
                    rotateTable[v.Key] = Quaternion.CreateFromYawPitchRoll(v.Value.Y * MathF.PI / 180, v.Value.X * MathF.PI / 180, v.Value.Z * MathF.PI / 180);
                }
            }

            //ツリー情報からヒューマノイドに割り当てていく
            foreach (var v in genericPosChart)
            {
                // Paths resolve from heoGameObject; an unresolved path aborts the whole Create.
                var transform = GetFromPath(heoGameObject, v.Key);
                if (transform == null)
                {
                    Log.OutPutError(HELResult.HEL_ST_NOT_FOUND_OBJECT, v.Key, v.Key, v.Key + " is null");
                    return false;
                }
                // A transform found in the bone lookup goes to the humanoid tables by bone, and
                // any other transform goes to the generic tables by path.
                if (HumanoidBoneTable.ContainsKey(transform))
                {
                    var bone = HumanoidBoneTable[transform];
                    // Two paths mapping to the same bone, or a repeated Create, end here with
                    // false.
                    if (HumanoidPosTable.ContainsKey(bone))
                    {
                        Log.OutPutError(HELResult.HEL_ST_INCONSISTENCY, "HumanoidPosTable", "HumanoidPosTable", "HumanoidPosTable is exist");
                        return false;
                    }
                    // Stores the chart's SortedDictionary itself, not a copy of it.
                    HumanoidPosTable.Add(bone, v.Value);
                    if(!HumanoidExistTable.ContainsKey(bone))
                    {
                        HumanoidExistTable.Add(bone, 0);
                    }
                }
                else
                {
                    if (GenericPosTable.ContainsKey(v.Key))
                    {
                        Log.OutPutError(HELResult.HEL_ST_INCONSISTENCY, "GenericPosTable", "GenericPosTable", "GenericPosTable is exist");
                        return false;
                    }
                    GenericPosTable.Add(v.Key, v.Value);
                }
            }
            foreach (var v in genericRotateChart)
            {
                var transform = GetFromPath(heoGameObject, v.Key);
                if (transform == null)
                {
                    Log.OutPutError(HELResult.HEL_ST_NOT_FOUND_OBJECT, v.Key, v.Key, v.Key + " is null");
                    return false;
                }
                if (HumanoidBoneTable.ContainsKey(transform))
                {
                    var bone = HumanoidBoneTable[transform];
                    if (HumanoidRotateTable.ContainsKey(bone))
                    {
                        Log.OutPutError(HELResult.HEL_ST_INCONSISTENCY, "HumanoidRotateTable", "HumanoidRotateTable", "HumanoidRotateTable is exist");
                        return false;
                    }
                    HumanoidRotateTable.Add(bone, v.Value);
                    if (!HumanoidExistTable.ContainsKey(bone))
                    {
                        HumanoidExistTable.Add(bone, 0);
                    }
                }
                else
                {
                    if (GenericRotateTable.ContainsKey(v.Key))
                    {
                        Log.OutPutError(HELResult.HEL_ST_INCONSISTENCY, "GenericRotateTable", "GenericRotateTable", "GenericRotateTable is exist");
                        return false;
                    }
                    GenericRotateTable.Add(v.Key, v.Value);
                }
            }
            foreach (var v in genericScaleChart)
            {
                var transform = GetFromPath(heoGameObject, v.Key);
                if (transform == null)
                {
                    Log.OutPutError(HELResult.HEL_ST_NOT_FOUND_OBJECT, v.Key, v.Key, v.Key + " is null");
                    return false;
                }
                if (HumanoidBoneTable.ContainsKey(transform))
                {
                    var bone = HumanoidBoneTable[transform];
                    if (HumanoidScaleTable.ContainsKey(bone))
                    {
                        Log.OutPutError(HELResult.HEL_ST_INCONSISTENCY, "HumanoidScaleTable", "HumanoidScaleTable", "HumanoidScaleTable is exist");
                        return false;
                    }
                    HumanoidScaleTable.Add(bone, v.Value);
                    if (!HumanoidExistTable.ContainsKey(bone))
                    {
                        HumanoidExistTable.Add(bone, 0);
                    }
                }
                else
                {
                    if (GenericScaleTable.ContainsKey(v.Key))
                    {
                        Log.OutPutError(HELResult.HEL_ST_INCONSISTENCY, "GenericScaleTable", "GenericScaleTable", "GenericScaleTable is exist");
                        return false;
                    }
                    GenericScaleTable.Add(v.Key, v.Value);
                }
            }

            return true;
        }

        /// <summary>
        /// Checks the prefixes in this order and returns the first match; a name matching none of
        /// them gives Error.
        /// </summary>
        static private EHEMPropertyType GetPropertyType(string propertyName)
        {
            if (propertyName.IndexOf("m_LocalPosition.") == 0) { return EHEMPropertyType.Position; }
            if (propertyName.IndexOf("m_LocalRotation.") == 0) { return EHEMPropertyType.Rotation; }
            if (propertyName.IndexOf("m_LocalScale.") == 0) { return EHEMPropertyType.Scale; }
            if (propertyName.IndexOf("localEulerAnglesRaw.") == 0) { return EHEMPropertyType.EulerAngles; }
            if (propertyName.IndexOf("blendShape.") == 0) { return EHEMPropertyType.BlendShape; }
            return EHEMPropertyType.Error;
        }

        /// <summary>
        /// Returns the component index taken from the text after the first dot: "m_LocalRotation.w"
        /// gives 3, while "m_LocalPosition.xy" or a name without a dot gives -1.
        /// </summary>
        static private int GetElementType(string propertyName)
        {
            // Blend shape names carry the shape name after the dot, not an axis, so they are given
            // 0 before the suffix test.
            if (propertyName.IndexOf("blendShape.") == 0) { return 0; }
            int dotIndex = propertyName.IndexOf('.');
            if (dotIndex == -1) { return -1; }
            string str = propertyName.Substring(dotIndex + 1);
            if (str == "x") { return 0; }
            if (str == "y") { return 1; }
            if (str == "z") { return 2; }
            if (str == "w") { return 3; }
            return -1;
        }

        /// <summary>
        /// パスからTransformの情報を取得します
        /// </summary>
        /// <param name="self"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        static private HELTransform GetFromPath(CHEOGameObject self, string path)
        {
            var t = self;
            // An empty path gives no segments, so the root's own transform is returned. "A/B"
            // looks up child "A" of the root, then child "B" of that.
            var pathList = path == "" ? new string[0] : path.Split('/');
            for (int i = 0; i < pathList.Length; i++)
            {
                t = GetChildByName(t, pathList[i]);
            }
            // A missing segment makes t null and later lookups keep it null, so the result is
            // null.
            return t?.m_Transform;
        }

        static private CHEOGameObject GetChildByName(CHEOGameObject self, string childName)
        {
            // Returning null here lets a failed lookup flow through the remaining path segments
            // without extra checks.
            if (self == null || childName == null) { return null; }

            var childList = self.GetChildObjectList();
            foreach (var v in childList)
            {
                if (v == null) continue;
                // Child names are compared exactly, and the first matching child in list order
                // wins.
                if (v.m_Name == childName) { return v; }
            }

            return null;
        }

        /// <summary>
        /// Layout: clip name and '\0'; humanoid bone count; for each bone its int id, a position
        /// count with (time, x, y, z) entries and a rotation count with (time, x, y, z, w) entries.
        /// Then come the blend shape, generic position, generic rotation and generic scale
        /// sections, each a count followed by name, '\0', key count and keyed values.
        /// </summary>
        public void Write(BinaryWriter writer, IHEOAnimatorComponent animator, IHEOInfoComponent heoInfo)
        {
            //クリップ概要
            writer.Write(Name.ToCharArray());
            writer.Write('\0');

            //既存ヒューマノイドボーン数
            writer.Write(HumanoidExistTable.Count);
            // The bone list gives each bone's rest transform, which the humanoid keys are written
            // relative to.
            var boneList = animator.InternalDataStorage.Get<Dictionary<HEOHumanBodyBones, CHEOGameObject>>("heoBoneList");
            foreach (var v in HumanoidExistTable)
            {
                var bone = v.Key;
                writer.Write((int)bone);

                //ボーン位置
                if (HumanoidPosTable.ContainsKey(bone))
                {
                    var chart = HumanoidPosTable[bone];
                    var transform = boneList.ContainsKey(bone) ? boneList[bone].m_Transform : null;
                    // A bone with no rest transform gets a count of 0 and no entries, so the count
                    // always matches the entries that follow.
                    writer.Write(transform != null ? chart.Count : 0);
                    if (transform != null)
                    {
                        foreach (var v2 in chart)
                        {
                            writer.Write(v2.Key);
                            // Stores the offset from the rest position in the rest rotation's
                            // frame. With rest (0, 1, 0) and identity rotation, a key at (0, 1.5,
                            // 0) is written as (0, 0.5, 0).
                            var localPos = Vector3.Transform(v2.Value - transform.localPosition, Quaternion.Inverse(transform.localRotation));
                            writer.Write(localPos.X);
                            writer.Write(localPos.Y);
                            writer.Write(localPos.Z);
                        }
                    }
                }
                else
                {
                    // A bone with rotation or scale data but no positions still gets a 0 count
                    // here, so every bone record has both sections.
                    writer.Write(0);
                }

                //ボーン回転
                if (HumanoidRotateTable.ContainsKey(bone))
                {
                    var chart = HumanoidRotateTable[bone];
                    var transform = boneList.ContainsKey(bone) ? boneList[bone].m_Transform : null;
                    writer.Write(transform != null ? chart.Count : 0);
                    if (transform != null)
                    {
                        foreach (var v2 in chart)
                        {
                            writer.Write(v2.Key);
                            // Writes the rotation relative to the rest rotation, so a key equal to
                            // the rest rotation becomes identity.
                            var localRot = Quaternion.Inverse(transform.localRotation) * v2.Value;
                            writer.Write(localRot.X);
                            writer.Write(localRot.Y);
                            writer.Write(localRot.Z);
                            writer.Write(localRot.W);
                        }
                    }
                }
                else
                {
                    writer.Write(0);
                }
            }

            writer.Write(BlendShapeTable.Count);
            foreach(var v in BlendShapeTable)
            {
                string blendShapeName = v.Key;
                if (heoInfo != null)
                {
                    // The name is translated only when an info component is supplied; otherwise
                    // the raw name is written.
                    blendShapeName = TransBlendShapeName(blendShapeName, heoInfo);
                }

                writer.Write(blendShapeName.ToCharArray());
                writer.Write('\0');
                writer.Write(v.Value.Count);
                foreach (var v2 in v.Value)
                {
                    writer.Write(v2.Key);
                    // Divides by 100, so a keyed weight of 50 is written as 0.5.
                    writer.Write(v2.Value / 100);
                }
            }

            // The generic sections write values as stored, keyed by path, with no rest-pose
            // adjustment.
            writer.Write(GenericPosTable.Count);
            foreach (var v in GenericPosTable)
            {
                writer.Write(v.Key.ToCharArray());
                writer.Write('\0');
                writer.Write(v.Value.Count);
                foreach (var v2 in v.Value)
                {
                    writer.Write(v2.Key);
                    writer.Write(v2.Value.X);
                    writer.Write(v2.Value.Y);
                    writer.Write(v2.Value.Z);
                }
            }
            writer.Write(GenericRotateTable.Count);
            foreach (var v in GenericRotateTable)
            {
                writer.Write(v.Key.ToCharArray());
                writer.Write('\0');
                writer.Write(v.Value.Count);
                foreach (var v2 in v.Value)
                {
                    writer.Write(v2.Key);
                    writer.Write(v2.Value.X);
                    writer.Write(v2.Value.Y);
                    writer.Write(v2.Value.Z);
                    writer.Write(v2.Value.W);
                }
            }
            writer.Write(GenericScaleTable.Count);
            foreach (var v in GenericScaleTable)
            {
                writer.Write(v.Key.ToCharArray());
                writer.Write('\0');
                writer.Write(v.Value.Count);
                foreach (var v2 in v.Value)
                {
                    writer.Write(v2.Key);
                    writer.Write(v2.Value.X);
                    writer.Write(v2.Value.Y);
                    writer.Write(v2.Value.Z);
                }
            }
        }

        /// <summary>
        /// Returns DestName from the first entry whose SrcName matches exactly, or the name
        /// unchanged when no entry matches.
        /// </summary>
        static private string TransBlendShapeName(string name, IHEOInfoComponent heoInfo)
        {
            foreach (var v in heoInfo.m_BlendShapeTransNameTable)
            {
                if (v.SrcName == name) { return v.DestName; }
            }
            return name;
        }
    }
}
