// HEOExporter ライブラリの代わり (stand-in for the HEOExporter library)
using HEOExporter.Common;
using System.Collections.Generic;
using System.Linq;

namespace HEOExporter.HEO
{
    //Unity の HumanBodyBones と同じ並び
    public enum HEOHumanBodyBones
    {
        Hips = 0,
        LeftUpperLeg,
        RightUpperLeg,
        LeftLowerLeg,
        RightLowerLeg,
        LeftFoot,
        RightFoot,
        Spine,
        Chest,
        Neck,
        Head,
        LeftShoulder,
        RightShoulder,
        LeftUpperArm,
        RightUpperArm,
        LeftLowerArm,
        RightLowerArm,
        LeftHand,
        RightHand,
        LeftToes,
        RightToes,
        LeftEye,
        RightEye,
        Jaw,
        LeftThumbProximal,
        LeftThumbIntermediate,
        LeftThumbDistal,
        LeftIndexProximal,
        LeftIndexIntermediate,
        LeftIndexDistal,
        LeftMiddleProximal,
        LeftMiddleIntermediate,
        LeftMiddleDistal,
        LeftRingProximal,
        LeftRingIntermediate,
        LeftRingDistal,
        LeftLittleProximal,
        LeftLittleIntermediate,
        LeftLittleDistal,
        RightThumbProximal,
        RightThumbIntermediate,
        RightThumbDistal,
        RightIndexProximal,
        RightIndexIntermediate,
        RightIndexDistal,
        RightMiddleProximal,
        RightMiddleIntermediate,
        RightMiddleDistal,
        RightRingProximal,
        RightRingIntermediate,
        RightRingDistal,
        RightLittleProximal,
        RightLittleIntermediate,
        RightLittleDistal,
        UpperChest,
    }

    public class CHEOGameObject
    {
        public string m_Name;
        public HELTransform m_Transform = new HELTransform();
        private List<CHEOGameObject> m_ChildList = new List<CHEOGameObject>();
        private List<object> m_ComponentList = new List<object>();

        public CHEOGameObject(string name)
        {
            m_Name = name;
        }

        public List<CHEOGameObject> GetChildObjectList()
        {
            return m_ChildList;
        }

        public void AddChildObject(CHEOGameObject child)
        {
            m_ChildList.Add(child);
        }

        public T GetHEOComponent<T>()
        {
            return m_ComponentList.OfType<T>().FirstOrDefault();
        }

        public void AddHEOComponent(object component)
        {
            m_ComponentList.Add(component);
        }
    }
}
