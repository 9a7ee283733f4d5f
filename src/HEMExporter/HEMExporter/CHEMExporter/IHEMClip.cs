/*
 * Contract for an exportable clip: Create resolves it against an object tree and bone table, then
 * Write serialises it using the animator and info.
 */
using HEOExporter.Common;
using HEOExporter.HEO;
using HEOExporter.HEOComponent;
using System.Collections.Generic;
using System.IO;

namespace HEMExporter.HEM
{
    public interface IHEMClip
    {
        bool Create
        (
            CHEOGameObject heoGameObject,
            Dictionary<HELTransform, HEOHumanBodyBones> HumanoidBoneTable
        );

        void Write(BinaryWriter writer, IHEOAnimatorComponent animator, IHEOInfoComponent heoInfo);
    }
}
