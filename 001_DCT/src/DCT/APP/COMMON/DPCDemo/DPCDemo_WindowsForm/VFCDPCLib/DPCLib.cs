using VFC.CommInterfaces;
using CommUtils;
using System.Xml.Serialization;
using DCTUtils;
using DCTUtils.EventReporting;

namespace DPC
{
    public interface IPropertyListener
    {
        void FindProperty(Property property);
        void FindPropertyData(string data);
    }

    public delegate void DPCConnectorDebugInfoEventDelegate(object sender, string debugInfo);
    public delegate void DPCDebugInfoEventDelegate(object sender, string debugInfo);
    public delegate void BatchExecuterDebugInfoEventDelegate(object sender, string debugInfo);
}
