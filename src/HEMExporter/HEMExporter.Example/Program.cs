/*
 * Builds a small tree (Root with Hips/Spine as humanoid bones, plus Prop and Body) and two clips
 * whose curves each run from a start value at time 0 to an end value at time 1. An animator
 * component holds the bone list, the clip list and the root in its internal storage.
 * CHEMExporter.Export then writes to the path in args[0], the three status lists are printed, and
 * the file size follows if the file exists. Running without an argument throws at args[0].
 */
using HEMExporter.HEM;
using HEOExporter.Common;
using HEOExporter.HEO;
using HEOExporter.HEOComponent;
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace HEMExporter.Example
{
    class Program
    {
        //カーブごとに時間 0 と 1 のキーフレーム
        static private CHEMClip CreateClip(string name, params (string path, string property, float start, float end)[] curves)
        {
            var bindings = new List<CHEMCurveBinding>();
            var curveList = new Dictionary<CHEMCurveBinding, CHEMCurve>();
            foreach (var c in curves)
            {
                var binding = new CHEMCurveBinding(c.property, c.path);
                bindings.Add(binding);
                // The fifth keyframe argument is the time and the sixth the value, so ("Hips",
                // "m_LocalPosition.y", 1, 1.1f) becomes keys (0, 1) and (1, 1.1).
                curveList.Add(binding, new CHEMCurve(new List<CHEMKeyframe>
                {
                    new CHEMKeyframe(0, 0, 0, 0, 0, c.start, HEMWeightedMode.None),
                    new CHEMKeyframe(0, 0, 0, 0, 1, c.end, HEMWeightedMode.None),
                }));
            }
            return new CHEMClip(name, bindings, curveList);
        }

        static private void Print(string title, List<HELStatus> statusList)
        {
            Console.WriteLine(title + ": " + statusList.Count);
            foreach (var s in statusList)
            {
                // String concatenation prints a null name, detail or message as empty text rather
                // than throwing.
                Console.WriteLine("  " + s.m_Result + " " + s.m_Name + " " + s.m_Detail + " " + s.m_Message);
            }
        }

        static void Main(string[] args)
        {
            //ツリー: Root/Hips/Spine (ボーン), Root/Prop, Root/Body (ブレンドシェイプのメッシュ)
            var root = new CHEOGameObject("Root");
            var hips = new CHEOGameObject("Hips");
            hips.m_Transform.localPosition = new Vector3(0, 1, 0);
            var spine = new CHEOGameObject("Spine");
            root.AddChildObject(hips);
            hips.AddChildObject(spine);
            root.AddChildObject(new CHEOGameObject("Prop"));
            root.AddChildObject(new CHEOGameObject("Body"));

            var clips = new List<IHEMClip>
            {
                CreateClip
                (
                    "Walk",
                    ("Hips", "m_LocalPosition.y", 1, 1.1f),
                    ("Hips/Spine", "m_LocalRotation.y", 0, 0.2f),
                    ("Hips/Spine", "m_LocalRotation.w", 1, 0.98f),
                    ("Body", "blendShape.Smile", 0, 100)
                ),
                CreateClip
                (
                    "Spin",
                    ("Prop", "m_LocalPosition.x", 0, 1),
                    ("Prop", "localEulerAnglesRaw.y", 0, 90)
                ),
            };

            var animator = new CHEOAnimatorComponent();
            // Only Hips and Spine are humanoid bones, so the Prop curves go out as generic paths
            // and the Body curve as a blend shape.
            var boneList = new Dictionary<HEOHumanBodyBones, CHEOGameObject>
            {
                { HEOHumanBodyBones.Hips, hips },
                { HEOHumanBodyBones.Spine, spine },
            };
            animator.InternalDataStorage.Set("heoBoneList", boneList);
            animator.InternalDataStorage.Set("hemClipList", clips);
            animator.InternalDataStorage.Set("heoGameObject", root);
            root.AddHEOComponent(animator);
            var info = new CHEOInfoComponent();
            info.m_BlendShapeTransNameTable.Add(new CHEOBlendShapeTransName("Smile", "Joy"));
            root.AddHEOComponent(info);

            // Export receives these lists by ref and may replace them, so they are read only after
            // it returns; its bool result is not used here.
            var errors = new List<HELStatus>();
            var warnings = new List<HELStatus>();
            var logs = new List<HELStatus>();
            CHEMExporter.Export(ref errors, ref warnings, ref logs, root, args[0]);
            Print("Errors", errors);
            Print("Warnings", warnings);
            Print("Logs", logs);
            if (File.Exists(args[0]))
            {
                Console.WriteLine(args[0] + ": " + new FileInfo(args[0]).Length + " bytes");
            }
        }
    }
}
