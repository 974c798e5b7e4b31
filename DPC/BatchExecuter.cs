/*
 * Runs a batch file of commands against a DPCConnector. The file is first parsed by BatchParser
 * into a list of Command objects, and the commands then run in file order. Before each command,
 * its conditions are checked: a failed condition either skips the command or stops the whole
 * batch, depending on its response type. Failures add events to EventStorage and lower a shared
 * error counter. Debug text goes out through BatchExecuterInfoEvent, and a status string is held
 * while a batch runs.
 */
using System;
using System.Collections.Generic;
using DCTUtils.EventReporting;
using DCTUtils;

namespace DPC
{
    public class BatchExecuter
    {
        public event BatchExecuterDebugInfoEventDelegate BatchExecuterInfoEvent;
        private string m_ExecuterStatus = string.Empty;
        /// <summary>
        /// Shows "Waiting.." whenever the stored status is empty, which UpdateStatus sets as each
        /// batch finishes.
        /// </summary>
        public string Status { get { return m_ExecuterStatus == string.Empty ? "Waiting.." : m_ExecuterStatus; } }

        /// <summary>
        /// Lowered by one per failure and never raised here, so callers can compare it before and
        /// after a run. For example, two failing Error-response conditions on one command lower it
        /// by 2.
        /// </summary>
        private int m_errorCode;
        /// <summary>
        /// The public setter lets a caller reset the counter between runs.
        /// </summary>
        public int ErrorCode
        {
            get { return m_errorCode; }
            set { m_errorCode = value; }
        }



        /// <summary>
        /// All property operations and condition checks go through this connector, supplied by the
        /// constructor.
        /// </summary>
        private DPCConnector m_DPCConnector;


        public BatchExecuter(DPCConnector connector)
        {
            m_DPCConnector = connector;
        }


        /// <summary>
        /// Returns true when every command ran, and false when a condition or command stopped the
        /// batch. If parsing throws, the exception propagates instead. The status is reset to empty
        /// on every exit path from the inner block.
        /// </summary>
        public bool ExecuteBatchFile(string batchFilePath)
        {
            try
            {
                UpdateStatus("Executing Batchfile...");
                try
                {                   
                    if (ExecuteBatch(ParsePropertyStructure(batchFilePath)))
                    {
                        UpdateStatus(string.Empty);
                        return true;
                    }
                    else
                    {
                        LogDebugInfo("Batchfile " + batchFilePath + " execution failed.");
                        UpdateStatus(string.Empty);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    UpdateStatus(string.Empty);
                    // Only the message is carried into the new exception, prefixed with "Failed to
                    // execute batch file. ".
                    throw new Exception("Failed to execute batch file. " + ex.Message);
                }

            }
            catch (Exception ex)
            {
                // Reached for any exception leaving the inner block, such as a parse failure, and
                // lowers the error counter once before rethrowing with the same message.
                m_errorCode--;
                throw new Exception(ex.Message);
            }
        }



        /// <summary>
        /// Returns false as soon as one command aborts, and any later commands are not run.
        /// Commands whose conditions fail with a non-aborting response are skipped, and the loop
        /// moves on.
        /// </summary>
        private bool ExecuteBatch(List<Command> commands)
        {
            LogDebugInfo("Executing batch.");

            bool failed = false;
            foreach (Command cmd in commands)
            {
                LogDebugInfo("Executing command " + cmd.Type.ToString() + " ID " + cmd.IDPathAsString + ".");

                bool conditionsMet = true;

                try
                {
                    // Every condition is evaluated even after one fails. As a result, several
                    // aborting conditions each add their own event and each lower the error
                    // counter.
                    foreach (Condition condition in cmd.Conditions)
                    {
                        // The condition's own Property is passed along, and only the Equals and
                        // NotEqual checks use it.
                        if (!CheckCondition(condition, condition.Property))
                        {
                            conditionsMet = false;

                            switch (condition.Response)
                            {
                                // With a Warning response, a warning event is added and only this
                                // command is skipped.
                                case Condition.ResponseType.Warning:
                                    EventStorage.AddEvent(new DCTEvent(
                                                EventDefinitionManager.GetDefinitionText("DPC_BE1")
                                                .Replace("#TYPE#", cmd.Type.ToString())
                                                .Replace("#ID#", cmd.IDPathAsString), DCTEvent.EventType.Warning));
                                    break;
                                // With a None response, the failure is only sent to debug output,
                                // and the command is skipped silently.
                                case Condition.ResponseType.None:
                                    LogDebugInfo("Command " + cmd.Type.ToString() + " ID " +
                                                    cmd.IDPathAsString + " execution failed. Condition, ID " + condition.IDPathAsString + " " +
                                                    condition.Type.ToString() + " failed.");
                                    break;
                                // NoResponse, Error and any unlisted response all add an error
                                // event and mark the batch to stop after the condition loop.
                                case Condition.ResponseType.NoResponse:
                                case Condition.ResponseType.Error:
                                default:
                                    EventStorage.AddEvent(new DCTEvent(
                                                EventDefinitionManager.GetDefinitionText("DPC_BE1")
                                                .Replace("#TYPE#", cmd.Type.ToString())
                                                .Replace("#ID#", cmd.IDPathAsString), DCTEvent.EventType.Error));

                                    m_errorCode--;

                                    failed = true;
                                    break;
                            }
                        }
                    }

                    // The failed flag is checked first, so an aborting condition wins over a
                    // merely skipping one on the same command.
                    if (failed)
                        break;
                    else if (!conditionsMet)
                        continue;

                    // In each case, UseIDPath selects between the full ID path and the single ID
                    // when addressing the target property.
                    switch (cmd.Type)
                    {
                        case Command.CommandType.Append:
                            if (cmd.UseIDPath)
                                m_DPCConnector.AppendProperty(cmd.RootProperty, cmd.IDPath);
                            else
                                m_DPCConnector.AppendProperty(cmd.RootProperty, cmd.ID);
                            break;
                        case Command.CommandType.Set:
                            if (cmd.UseIDPath)
                                m_DPCConnector.SetPropertyData(cmd.RootProperty, cmd.IDPath);
                            else
                                m_DPCConnector.SetPropertyData(cmd.RootProperty, cmd.ID);
                            break;
                        case Command.CommandType.Get:

                            Property p;
                            if (cmd.UseIDPath)
                                p = m_DPCConnector.GetProperty(cmd.IDPath);
                            else
                                p = m_DPCConnector.GetProperty(cmd.ID);

                            // A missing property throws here. The catch below turns that into a
                            // DPC_BE2 error event and stops the batch.
                            if (p == null)
                                throw new Exception("Property, ID " + cmd.IDPathAsString + " not found.");

                            // The fetched property is written to the command's Filename through
                            // the single-property SaveXML overload.
                            SaveXML(p, cmd.Filename);

                            break;
                        case Command.CommandType.Sign:
                            if (cmd.UseIDPath)
                                m_DPCConnector.SignProperty(cmd.IDPath);
                            else
                                m_DPCConnector.SignProperty(cmd.ID);
                            break;
                        case Command.CommandType.Erase:
                            if (cmd.UseIDPath)
                                m_DPCConnector.EraseProperty(cmd.IDPath);
                            else
                                m_DPCConnector.EraseProperty(cmd.ID);
                            break;
                        case Command.CommandType.Uuid:
                            if (cmd.UseIDPath)
                                m_DPCConnector.GenerateUUID(cmd.IDPath);
                            else
                                m_DPCConnector.GenerateUUID(cmd.ID);
                            break;
                        case Command.CommandType.Truncate:
                            if (cmd.UseIDPath)
                                m_DPCConnector.Truncate(cmd.IDPath);
                            else
                                m_DPCConnector.Truncate(cmd.ID);
                            break;
                        case Command.CommandType.Rebuild:
                            if (cmd.UseIDPath)
                                m_DPCConnector.Rebuild(cmd.IDPath);
                            else
                                m_DPCConnector.Rebuild(cmd.ID);
                            break;
                        // Unknown command types do nothing, and the batch continues as if they had
                        // run.
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from a condition check or a connector call ends the batch. The
                    // DPC_BE2 text has its placeholders filled and the formatted exception message
                    // appended.
                    EventStorage.AddEvent(new DCTEvent(
                                                EventDefinitionManager.GetDefinitionText("DPC_BE2")
                                                .Replace("#TYPE#", cmd.Type.ToString())
                                                .Replace("#ID#", cmd.IDPathAsString) + EventDefinitionManager.FormatException(ex.Message), DCTEvent.EventType.Error));

                    m_errorCode--;

                    failed = true;
                    break;
                }
            }

            // Since the loop breaks right after setting failed, true here means the loop ran past
            // every command.
            return !failed;
        }


        /// <summary>
        /// Returns true when the condition holds. The Not variants negate the same connector call
        /// as their positive form. Unknown condition types return false, which the caller treats as
        /// a failed condition.
        /// </summary>
        private bool CheckCondition(Condition condition, Property property)
        {
            LogDebugInfo("Checking condition " + condition.Type.ToString() + 
                            " ID " + condition.IDPathAsString + ".");
            // The property is logged only when present, because Exists, NotExist, Match and
            // NotMatch do not need it.
            if (property != null)
                LogDebugInfo("Containing property " + property.Type.ToString() + " ID " + property.ID.ToString() + ".");

            switch (condition.Type)
            {
                case Condition.ConditionType.NoCondition:
                    return true;
                case Condition.ConditionType.Equals:
                    // Asks the connector whether a property equal to the condition's property
                    // already exists.
                    return m_DPCConnector.DoesEqualPropertyExist(property);
                case Condition.ConditionType.NotEqual:
                    return !m_DPCConnector.DoesEqualPropertyExist(property);
                case Condition.ConditionType.Exists:
                    if (condition.UseIDPath)
                        return m_DPCConnector.DoesPropertyExist(condition.IDPath);
                    else
                        return m_DPCConnector.DoesPropertyExist(condition.ID);
                case Condition.ConditionType.NotExist:
                    if (condition.UseIDPath)
                        return !m_DPCConnector.DoesPropertyExist(condition.IDPath);
                    else
                        return !m_DPCConnector.DoesPropertyExist(condition.ID);
                // Tests the condition's Pattern against the value addressed by the ID path or the
                // ID.
                case Condition.ConditionType.Match:
                    if (condition.UseIDPath)
                        return m_DPCConnector.TestRegEx(condition.Pattern, condition.IDPath);
                    else
                        return m_DPCConnector.TestRegEx(condition.Pattern, condition.ID);
                case Condition.ConditionType.NotMatch:
                    if (condition.UseIDPath)
                        return !m_DPCConnector.TestRegEx(condition.Pattern, condition.IDPath);
                    else
                        return !m_DPCConnector.TestRegEx(condition.Pattern, condition.ID);
                default:
                    return false;
            }
        }



        /// <summary>
        /// Creates a new BatchParser per call. Any parse exception is rethrown with its message
        /// only, which ExecuteBatchFile then prefixes.
        /// </summary>
        private List<Command> ParsePropertyStructure(string batchFilePath)
        {
            LogDebugInfo("Parsing Batch file.");
            try
            {
                BatchParser parser = new BatchParser();
                return parser.ParseBatchFile(batchFilePath);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// Writes a list of commands to filePath through a fresh BatchParser.
        /// </summary>
        private void SaveXML(List<Command> commands, string filePath)
        {
            BatchParser parser = new BatchParser();
            parser.SavePropertiesToFile(commands, filePath);
        }


        /// <summary>
        /// Wraps a single property as the RootProperty of a new Command, so that it can reuse the
        /// list-based save in BatchParser.
        /// </summary>
        private void SaveXML(Property property, string filePath)
        {
            Command cmd = new Command();
            cmd.RootProperty = property;
            List<Command> commands = new List<Command>();
            commands.Add(cmd);
            BatchParser parser = new BatchParser();
            parser.SavePropertiesToFile(commands, filePath);
        }



        /// <summary>
        /// An empty status means the executer is idle again. It is stored but not logged, and
        /// Status then reports "Waiting..".
        /// </summary>
        private void UpdateStatus(string newStatus)
        {
            if (newStatus != string.Empty)
                LogDebugInfo(newStatus);
            m_ExecuterStatus = newStatus;
        }


        /// <summary>
        /// Prefixes every message with "BatchExecuter info: ". When no handler is attached, nothing
        /// is sent.
        /// </summary>
        private void LogDebugInfo(string info)
        {
            if (this.BatchExecuterInfoEvent != null)
                this.BatchExecuterInfoEvent(this, "BatchExecuter info: " + info);
        }


    }
}
