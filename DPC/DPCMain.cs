/*
 * Wires one memory connection to a DPCConnector and a BatchExecuter, and relays both components'
 * debug messages through its own DPCInfoEvent. Each relayed message gains a "DPC: " prefix, so a
 * connector message arrives as "DPC: DPCConnector info: ...". Status and ErrorCode pass through to
 * the two components.
 */
using System;

namespace DPC
{
    public class DPCMain
    {
        private CommInterfaces.IMemoryConnection m_connection;
        private DPCConnector m_DPCConnector;
        private BatchExecuter m_batchExecutor;

        public event DPCDebugInfoEventDelegate DPCInfoEvent;

        // Constructors

        public DPCMain(CommInterfaces.IMemoryConnection connection)
        {
            m_connection = connection;
            m_DPCConnector = new DPCConnector(m_connection);
            m_DPCConnector.DPCConnectorInfoEvent += new DPCConnectorDebugInfoEventDelegate(m_DPCConnector_DPCConnectorInfoEvent);
            // The batch executer receives the same connector instance, so batch commands and this
            // object share one cached property tree.
            m_batchExecutor = new BatchExecuter(m_DPCConnector);
            m_batchExecutor.BatchExecuterInfoEvent += new BatchExecuterDebugInfoEventDelegate(m_batchExecutor_BatchExecuterInfoEvent);
        }

        private void m_batchExecutor_BatchExecuterInfoEvent(object sender, string debugInfo)
        {
            LogDebugInfo(debugInfo);
        }

        private void m_DPCConnector_DPCConnectorInfoEvent(object sender, string debugInfo)
        {
            LogDebugInfo(debugInfo);
        }

        public bool ExecuteBatch(string batchFilePath)
        {
            // Execute batch

            try
            {
                return m_batchExecutor.ExecuteBatchFile(batchFilePath);
            }
            catch (Exception e)
            {
                // Rethrows with only the message, so callers get a plain Exception with a new
                // stack trace.
                throw new Exception(e.Message);
            }
        }

        private void LogDebugInfo(string info)
        {
            if(DPCInfoEvent != null)
            DPCInfoEvent(this,"DPC: " + info);
        }

        public string Status
        {
            get
            {
                // Combines both components' status strings. The connector shows "Waiting.." when
                // idle.
                return "BatchExecutor: " + m_batchExecutor.Status + "  DPCConnector: " + m_DPCConnector.Status;
            }
        }

        public int ErrorCode
        {
            get
            {
                return m_batchExecutor.ErrorCode;
            }
            set
            {
                m_batchExecutor.ErrorCode = value;
            }
        }
    }
}
