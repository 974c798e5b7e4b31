/*
 * Declares the listener interface that Property.Traverse calls once per visited property and once
 * per data string, plus three debug-text event delegate types.
 */
using System.Xml.Serialization;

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
