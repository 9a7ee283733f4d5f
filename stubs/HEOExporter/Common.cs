// HEOExporter ライブラリの代わり (stand-in for the HEOExporter library)
using System.Numerics;

namespace HEOExporter.Common
{
    public enum HELResult
    {
        HEL_ST_OK = 0,
        HEL_ST_NOT_FOUND_COMPONENT,
        HEL_ST_NOT_FOUND_OBJECT,
        HEL_ST_INCONSISTENCY,
        HEL_ST_CREATE_ERROR,
    }

    public class HELStatus
    {
        public HELResult m_Result;
        public string m_Name;
        public string m_Detail;
        public string m_Message;

        public HELStatus
        (
            HELResult result,
            string name,
            string detail,
            string message
        )
        {
            m_Result = result;
            m_Name = name;
            m_Detail = detail;
            m_Message = message;
        }
    }

    public class HELTransform
    {
        public Vector3 localPosition = Vector3.Zero;
        public Quaternion localRotation = Quaternion.Identity;
    }
}
