// HEOExporter ライブラリの代わり (stand-in for the HEOExporter library)
using HEOExporter.Common;
using System.Collections.Generic;

namespace HEOExporter.Debug
{
    static public class Log
    {
        static private List<HELStatus> s_ErrorList = new List<HELStatus>();
        static private List<HELStatus> s_LogList = new List<HELStatus>();

        static public void Init()
        {
            s_ErrorList.Clear();
            s_LogList.Clear();
        }

        static public void OutPut(HELResult result, string name, string detail, string message)
        {
            s_LogList.Add(new HELStatus(result, name, detail, message));
        }

        static public void OutPutError(HELResult result, string name, string detail, string message)
        {
            s_ErrorList.Add(new HELStatus(result, name, detail, message));
        }

        //Init 以降に集めた状態を渡す
        static public void ExtractLog
        (
            ref List<HELStatus> ErrorList,
            ref List<HELStatus> WarnList,
            ref List<HELStatus> LogList
        )
        {
            ErrorList = new List<HELStatus>(s_ErrorList);
            WarnList = new List<HELStatus>();
            LogList = new List<HELStatus>(s_LogList);
        }
    }
}
