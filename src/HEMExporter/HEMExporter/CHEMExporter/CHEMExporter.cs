/*
 * Exports an object's animation clips to a binary file. Export resets the log, runs DoExport and
 * copies the collected messages into the caller's lists. DoExport checks for the object and its
 * animator component, builds a transform-to-bone lookup from the animator's stored bone list, and
 * runs Create on every stored clip. Only after all clips succeed does ExportClip write the header
 * and then each clip.
 */
using HEMExporter.HEM;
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
    public class CHEMExporter
    {
        public static bool Export
        (
            ref List<HELStatus> ErrorList,
            ref List<HELStatus> WarnList,
            ref List<HELStatus> LogList,
            CHEOGameObject target,
            string fileName
        )
        {
            Log.Init();
            var ret = DoExport(target, fileName);
            Log.ExtractLog(ref ErrorList, ref WarnList, ref LogList);
            return ret;
        }

        public static bool DoExport
        (
            CHEOGameObject target,
            string fileName
        )
        {
            if (target == null)
            {
                Log.OutPutError(HELResult.HEL_ST_NOT_FOUND_COMPONENT, "HEOGameObject", "", "[HEMExporter Error] NullPointerException: HEOGameObject");
                return false;
            }
            //情報のコンポーネント
            var targetInfo = target.GetHEOComponent<IHEOInfoComponent>();
            //HEOAnimatorの取得
            var targetAnimator = target.GetHEOComponent<IHEOAnimatorComponent>();
            if (targetAnimator == null)
            {
                Log.OutPutError(HELResult.HEL_ST_NOT_FOUND_COMPONENT, "HEOAnimatorComponent", "", "[HEMExporter Error] NullPointerException: HEOAnimatorComponent");
                return false;
            }
            //ボーンの情報を取得
            Dictionary<HELTransform, HEOHumanBodyBones> boneTable = new Dictionary<HELTransform, HEOHumanBodyBones>();
            Dictionary<HEOHumanBodyBones, CHEOGameObject> boneList = targetAnimator.InternalDataStorage.Get<Dictionary<HEOHumanBodyBones, CHEOGameObject>>("heoBoneList");
            // Casts each index from 0 to 54 to a bone value and skips bones that are absent or
            // have no transform.
            for (int i = 0; i < 55; ++i)
            {
                var heoBone = (HEOHumanBodyBones)i;
                if (boneList.ContainsKey(heoBone))
                {
                    var transform = boneList[heoBone].m_Transform;
                    if (transform != null)
                    {
                        // Dictionary.Add throws if two bones share one transform, and DoExport
                        // does not catch that exception.
                        boneTable.Add(transform, heoBone);
                    }
                }
            }
            //HMClipLit情報の作成
            var HEMClipList = targetAnimator.InternalDataStorage.Get<List<IHEMClip>>("hemClipList");
            // Clips resolve their paths from this stored object, not from target.
            var heoGameObject = targetAnimator.InternalDataStorage.Get<CHEOGameObject>("heoGameObject");
            for (int j = 0; j < HEMClipList.Count; ++j)
            {
                // A clip that fails stops the export before the file is opened, so no file is
                // created.
                if (!HEMClipList[j].Create(heoGameObject, boneTable)) return false;
            }
            if (ExportClip(HEMClipList, targetAnimator, fileName, targetInfo))
            {
                Log.OutPut(HELResult.HEL_ST_OK, "Exported", fileName, "Exported");
                return true;
            }
            return false;
        }

        static private bool ExportClip
        (
            List<IHEMClip> HEMClipList,
            IHEOAnimatorComponent animator,
            string fileName,
            IHEOInfoComponent heoInfo
        )
        {
            BinaryWriter writer = null;
            try
            {
                // FileMode.Create truncates an existing file of the same name.
                writer = new BinaryWriter(new FileStream(fileName, FileMode.Create));
                //概要
                writer.Write("HEM".ToCharArray());
                writer.Write('\0');
                //バージョン
                writer.Write(3);
                //クリップ
                writer.Write(HEMClipList.Count);
                foreach(var v in HEMClipList)
                {
                    v.Write(writer, animator, heoInfo);
                }
            }
            catch (Exception e)
            {
                // A file already opened before the failure keeps whatever was written up to that
                // point.
                Log.OutPutError(HELResult.HEL_ST_CREATE_ERROR, "", e.Message, e.Message);
                writer?.Close();
                return false;
            }

            writer.Close();
            return true;
        }
    }
}
