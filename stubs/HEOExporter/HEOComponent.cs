// HEOExporter ライブラリの代わり (stand-in for the HEOExporter library)
using System.Collections.Generic;

namespace HEOExporter.HEOComponent
{
    //キーごとに任意のデータを持つ
    public class CHEOInternalDataStorage
    {
        private Dictionary<string, object> m_DataTable = new Dictionary<string, object>();

        public void Set(string key, object value)
        {
            m_DataTable[key] = value;
        }

        public T Get<T>(string key)
        {
            return (T)m_DataTable[key];
        }
    }

    public interface IHEOAnimatorComponent
    {
        CHEOInternalDataStorage InternalDataStorage { get; }
    }

    public class CHEOAnimatorComponent : IHEOAnimatorComponent
    {
        public CHEOInternalDataStorage InternalDataStorage { private set; get; } = new CHEOInternalDataStorage();
    }

    public class CHEOBlendShapeTransName
    {
        public string SrcName;
        public string DestName;

        public CHEOBlendShapeTransName(string SrcName_, string DestName_)
        {
            SrcName = SrcName_;
            DestName = DestName_;
        }
    }

    public interface IHEOInfoComponent
    {
        List<CHEOBlendShapeTransName> m_BlendShapeTransNameTable { get; }
    }

    public class CHEOInfoComponent : IHEOInfoComponent
    {
        public List<CHEOBlendShapeTransName> m_BlendShapeTransNameTable { private set; get; } = new List<CHEOBlendShapeTransName>();
    }
}
