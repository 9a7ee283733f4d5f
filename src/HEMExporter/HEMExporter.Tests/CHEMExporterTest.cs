/*
 * xUnit tests that export clips from a fixed tree (Root/Hips/Spine as humanoid bones, Prop, Body)
 * and read the file back field by field. The layout they check starts with a null-terminated
 * "HEM", the int 3 and the clip count. Each clip then has its name, the humanoid bone count with
 * each bone's id, position track and rotation track, and then counted blend-shape, generic
 * position, generic rotation and generic scale tracks. A track is an int key count followed by a
 * time and its values, and named tracks put a null-terminated name first. Tests that read a file
 * end by checking that every byte was consumed.
 */
using HEMExporter.HEM;
using HEOExporter.Common;
using HEOExporter.HEO;
using HEOExporter.HEOComponent;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Xunit;

namespace HEMExporter.Tests
{
    public class CHEMExporterTest
    {
        //Spine の初期姿勢: (0, 1, 0) で Y 軸 90 度
        static private readonly Quaternion s_SpineRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 2);

        //Root/Hips/Spine (ボーン), Root/Prop, Root/Body
        static private CHEOGameObject CreateTarget(List<IHEMClip> clips, CHEOInfoComponent info)
        {
            var root = new CHEOGameObject("Root");
            var hips = new CHEOGameObject("Hips");
            var spine = new CHEOGameObject("Spine");
            // Spine gets a non-identity rest pose so the humanoid test can see that pose removed
            // from the curve values.
            spine.m_Transform.localPosition = Vector3.UnitY;
            spine.m_Transform.localRotation = s_SpineRotation;
            root.AddChildObject(hips);
            hips.AddChildObject(spine);
            root.AddChildObject(new CHEOGameObject("Prop"));
            root.AddChildObject(new CHEOGameObject("Body"));
            var animator = new CHEOAnimatorComponent();
            var boneList = new Dictionary<HEOHumanBodyBones, CHEOGameObject>
            {
                { HEOHumanBodyBones.Hips, hips },
                { HEOHumanBodyBones.Spine, spine },
            };
            animator.InternalDataStorage.Set("heoBoneList", boneList);
            animator.InternalDataStorage.Set("hemClipList", clips);
            animator.InternalDataStorage.Set("heoGameObject", root);
            root.AddHEOComponent(animator);
            // With a null info the root has no info component, and blend shapes keep their names,
            // as in the list-order test.
            if (info != null) root.AddHEOComponent(info);
            return root;
        }

        //カーブごとにキーフレームひとつ
        static private CHEMClip CreateClip(string name, params (string path, string property, float time, float value)[] keys)
        {
            var bindings = new List<CHEMCurveBinding>();
            var curves = new Dictionary<CHEMCurveBinding, CHEMCurve>();
            foreach (var k in keys)
            {
                var binding = new CHEMCurveBinding(k.property, k.path);
                bindings.Add(binding);
                // Each curve gets one keyframe, so x, y and z curves on one path at the same time
                // are expected to merge into a single key of three values.
                curves.Add(binding, new CHEMCurve(new List<CHEMKeyframe> { new CHEMKeyframe(0, 0, 0, 0, k.time, k.value, HEMWeightedMode.None) }));
            }
            return new CHEMClip(name, bindings, curves);
        }

        /// <summary>
        /// Wraps Export and discards the warning list, returning Export's success flag.
        /// </summary>
        static private bool Export
        (
            CHEOGameObject target,
            string fileName,
            out List<HELStatus> errors,
            out List<HELStatus> logs
        )
        {
            errors = new List<HELStatus>();
            var warns = new List<HELStatus>();
            logs = new List<HELStatus>();
            return CHEMExporter.Export(ref errors, ref warns, ref logs, target, fileName);
        }

        //書き出してヘッダーを確かめ、最初のクリップから読む
        static private BinaryReader ExportAndRead(List<IHEMClip> clips, CHEOInfoComponent info = null)
        {
            // GetTempFileName creates an empty file that Export overwrites. The bytes are loaded
            // into memory and the file is deleted before the header assertions, so a header
            // failure leaves no temp file.
            var fileName = Path.GetTempFileName();
            Assert.True(Export(CreateTarget(clips, info), fileName, out _, out _));
            var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(fileName)));
            File.Delete(fileName);
            // Header: null-terminated "HEM", the int 3, then the clip count; the reader is handed
            // back positioned at the first clip's name.
            Assert.Equal("HEM", ReadName(reader));
            Assert.Equal(3, reader.ReadInt32());
            Assert.Equal(clips.Count, reader.ReadInt32());
            return reader;
        }

        static private string ReadName(BinaryReader reader)
        {
            var name = "";
            // BinaryReader's default UTF-8 decoding reads one char at a time until the '\0', which
            // is not kept; a name without a terminator ends in EndOfStreamException.
            for (var c = reader.ReadChar(); c != '\0'; c = reader.ReadChar()) name += c;
            return name;
        }

        //件数、名前、キーひとつ (時間と値)
        static private void AssertTrack(BinaryReader reader, string name, float time, params float[] values)
        {
            // Humanoid tracks have no name, so callers pass null to skip it. Each track must hold
            // exactly one key, with its time compared exactly and its values to four decimal
            // places.
            if (name != null) Assert.Equal(name, ReadName(reader));
            Assert.Equal(1, reader.ReadInt32());
            Assert.Equal(time, reader.ReadSingle());
            foreach (var v in values) Assert.Equal(v, reader.ReadSingle(), 4);
        }

        static private void AssertCounts(BinaryReader reader, params int[] counts)
        {
            // Select is lazy, so the ints are read in order only while Assert.Equal enumerates
            // them. AssertCounts(reader, 0, 2) consumes exactly two ints.
            Assert.Equal(counts, counts.Select(_ => reader.ReadInt32()));
        }

        [Fact]
        public void Export_WritesHumanoidMotionRelativeToBone()
        {
            var relative = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI / 2);
            // The curve rotation is the Spine rest rotation combined with a 90° turn about X, so
            // after the rest pose is removed only relative should remain.
            var rotation = s_SpineRotation * relative;
            var reader = ExportAndRead(new List<IHEMClip>
            {
                CreateClip
                (
                    "Walk",
                    ("Hips/Spine", "m_LocalPosition.x", 0.5f, 1),
                    ("Hips/Spine", "m_LocalPosition.y", 0.5f, 1),
                    ("Hips/Spine", "m_LocalPosition.z", 0.5f, 0),
                    ("Hips/Spine", "m_LocalRotation.x", 0.5f, rotation.X),
                    ("Hips/Spine", "m_LocalRotation.y", 0.5f, rotation.Y),
                    ("Hips/Spine", "m_LocalRotation.z", 0.5f, rotation.Z),
                    ("Hips/Spine", "m_LocalRotation.w", 0.5f, rotation.W)
                ),
            });
            Assert.Equal("Walk", ReadName(reader));
            // One humanoid bone, identified by its enum value as an int.
            AssertCounts(reader, 1, (int)HEOHumanBodyBones.Spine);
            //(1, 1, 0) - (0, 1, 0) を Y 軸 -90 度
            AssertTrack(reader, null, 0.5f, 0, 0, 1);
            AssertTrack(reader, null, 0.5f, relative.X, relative.Y, relative.Z, relative.W);
            // Blend-shape, generic position, generic rotation and generic scale counts, all zero
            // for a clip that touches only a humanoid bone.
            AssertCounts(reader, 0, 0, 0, 0);
            Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);

            //ボーンリストにないボーンは件数 0 でキーなし
            var chest = new CHEOGameObject("Chest");
            var clip = CreateClip("Lost", ("Chest", "m_LocalPosition.x", 0, 1), ("Chest", "m_LocalRotation.w", 0, 1));
            var target = CreateTarget(new List<IHEMClip> { clip }, null);
            target.AddChildObject(chest);
            // Create is called directly with a table marking Chest as a humanoid bone, while the
            // animator's bone list lacks it. Create still returns true, and Write, given a null
            // info component, emits Chest with zero position keys and zero rotation keys.
            Assert.True(clip.Create(target, new Dictionary<HELTransform, HEOHumanBodyBones> { { chest.m_Transform, HEOHumanBodyBones.Chest } }));
            var stream = new MemoryStream();
            clip.Write(new BinaryWriter(stream), target.GetHEOComponent<IHEOAnimatorComponent>(), null);
            reader = new BinaryReader(new MemoryStream(stream.ToArray()));
            Assert.Equal("Lost", ReadName(reader));
            AssertCounts(reader, 1, (int)HEOHumanBodyBones.Chest, 0, 0, 0, 0, 0, 0);
            Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
        }

        [Fact]
        public void Export_WritesBlendShapesRenamedAndScaled()
        {
            var info = new CHEOInfoComponent();
            info.m_BlendShapeTransNameTable.Add(new CHEOBlendShapeTransName("Smile", "Joy"));
            var reader = ExportAndRead(new List<IHEMClip>
            {
                CreateClip("Face", ("Body", "blendShape.Smile", 0, 50), ("Body", "blendShape.Blink", 1, 100)),
            }, info);
            Assert.Equal("Face", ReadName(reader));
            // No humanoid bones, two blend-shape tracks in the order the curves were given.
            AssertCounts(reader, 0, 2);
            // Smile is renamed to Joy from the table and 50 is divided by 100 to 0.5. Blink has no
            // entry, so it keeps its name, and 100 at time 1 becomes 1.
            AssertTrack(reader, "Joy", 0, 0.5f);
            AssertTrack(reader, "Blink", 1, 1);
            // Generic position, rotation and scale counts, all zero.
            AssertCounts(reader, 0, 0, 0);
            Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
        }

        [Fact]
        public void Export_WritesGenericTransformsByPath()
        {
            var reader = ExportAndRead(new List<IHEMClip>
            {
                CreateClip
                (
                    "Prop",
                    ("Prop", "m_LocalPosition.x", 0, 1),
                    ("Prop", "m_LocalPosition.y", 0, 2),
                    ("Prop", "m_LocalPosition.z", 0, 3),
                    ("Prop", "m_LocalRotation.x", 0, 0.5f),
                    ("Prop", "m_LocalRotation.y", 0, 0.5f),
                    ("Prop", "m_LocalRotation.z", 0, 0.5f),
                    ("Prop", "m_LocalRotation.w", 0, -0.5f),
                    ("Prop", "m_LocalScale.x", 0, 2),
                    ("Prop", "m_LocalScale.y", 0, 3),
                    ("Prop", "m_LocalScale.z", 0, 4),
                    ("Prop", "m_IsActive", 0, 1),
                    ("Body", "localEulerAnglesRaw.x", 0, 90),
                    ("Body", "localEulerAnglesRaw.y", 0, 90),
                    ("Body", "localEulerAnglesRaw.z", 0, 0),
                    //ルート自身、回転とオイラー角の両方
                    ("", "m_LocalRotation.w", 0, 1),
                    ("", "localEulerAnglesRaw.y", 0, 180)
                ),
            });
            Assert.Equal("Prop", ReadName(reader));
            // Zero humanoid bones, zero blend shapes, then one generic position track whose x, y
            // and z curves at time 0 form one key (1, 2, 3).
            AssertCounts(reader, 0, 0, 1);
            AssertTrack(reader, "Prop", 0, 1, 2, 3);
            AssertCounts(reader, 3);
            // Three rotation tracks come out in the order Prop, root, Body. The root track equals
            // the Euler Y 180° rotation alone, (0, 1, 0, 0), even though a w curve of 1 is also
            // given.
            AssertTrack(reader, "Prop", 0, 0.5f, 0.5f, 0.5f, -0.5f);
            AssertTrack(reader, "", 0, 0, 1, 0, 0);
            //Y 軸 90 度、X 軸 90 度の順
            AssertTrack(reader, "Body", 0, 0.5f, 0.5f, -0.5f, 0.5f);
            AssertCounts(reader, 1);
            // One scale track ends the stream, so the m_IsActive curve is written in none of the
            // sections.
            AssertTrack(reader, "Prop", 0, 2, 3, 4);
            Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
        }

        [Fact]
        public void Export_WritesClipsInListOrder()
        {
            var reader = ExportAndRead(new List<IHEMClip>
            {
                CreateClip("First", ("Body", "blendShape.A", 0, 100)),
                CreateClip("Second", ("Body", "blendShape.B", 0, 100)),
            });
            // The second clip follows the first directly with the same section layout, in list
            // order.
            foreach (var (name, shape) in new[] { ("First", "A"), ("Second", "B") })
            {
                Assert.Equal(name, ReadName(reader));
                AssertCounts(reader, 0, 1);
                AssertTrack(reader, shape, 0, 1);
                AssertCounts(reader, 0, 0, 0);
            }
            Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
        }

        [Fact]
        public void Export_ReportsStatus()
        {
            var fileName = Path.GetTempFileName();
            //対象なし、アニメーターなし
            Assert.False(Export(null, fileName, out var errors, out var logs));
            // Single() also requires exactly one error entry for each failing export.
            Assert.Equal(HELResult.HEL_ST_NOT_FOUND_COMPONENT, errors.Single().m_Result);
            Assert.False(Export(new CHEOGameObject("Root"), fileName, out errors, out logs));
            Assert.Equal(HELResult.HEL_ST_NOT_FOUND_COMPONENT, errors.Single().m_Result);
            //ツリーにないパス
            var lost = CreateClip("Lost", ("Hips/Tail", "m_LocalScale.x", 0, 1));
            Assert.False(Export(CreateTarget(new List<IHEMClip> { lost }, null), fileName, out errors, out logs));
            // A curve path that is not in the tree gives NOT_FOUND_OBJECT.
            Assert.Equal(HELResult.HEL_ST_NOT_FOUND_OBJECT, errors.Single().m_Result);
            //同じクリップを二度
            var move = CreateClip("Move", ("Hips", "m_LocalPosition.x", 0, 1));
            Assert.False(Export(CreateTarget(new List<IHEMClip> { move, move }, null), fileName, out errors, out logs));
            // The same clip instance listed twice gives INCONSISTENCY.
            Assert.Equal(HELResult.HEL_ST_INCONSISTENCY, errors.Single().m_Result);
            //書き込みの失敗
            var info = new CHEOInfoComponent();
            info.m_BlendShapeTransNameTable.Add(new CHEOBlendShapeTransName("Smile", null));
            var face = CreateClip("Face", ("Body", "blendShape.Smile", 0, 50));
            Assert.False(Export(CreateTarget(new List<IHEMClip> { face }, info), fileName, out errors, out logs));
            // A rename entry whose target is null makes the export fail with CREATE_ERROR and
            // leaves the log list empty.
            Assert.Equal(HELResult.HEL_ST_CREATE_ERROR, errors.Single().m_Result);
            Assert.Empty(logs);
            //作れないファイル
            move = CreateClip("Move", ("Hips", "m_LocalPosition.x", 0, 1));
            // Combining the temp file's path with a file name yields a path under a file, which
            // cannot be created, so Export reports CREATE_ERROR.
            Assert.False(Export(CreateTarget(new List<IHEMClip> { move }, null), Path.Combine(fileName, "x.hem"), out errors, out logs));
            Assert.Equal(HELResult.HEL_ST_CREATE_ERROR, errors.Single().m_Result);
            //成功
            move = CreateClip("Move", ("Hips", "m_LocalPosition.x", 0, 1));
            Assert.True(Export(CreateTarget(new List<IHEMClip> { move }, null), fileName, out errors, out logs));
            Assert.Empty(errors);
            // On success, Export returns true with no errors and a single OK log named "Exported".
            Assert.Equal((HELResult.HEL_ST_OK, "Exported"), (logs.Single().m_Result, logs.Single().m_Name));
            File.Delete(fileName);
        }
    }
}
