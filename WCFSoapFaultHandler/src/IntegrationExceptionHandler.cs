using System.ServiceModel;
using System.Collections.Generic;
using Common;
using DataAccess;
using Enums;
using System;
using System.ServiceModel.Channels;
using System.Xml;

namespace WCFSoapFaultHandler
{
    /// <summary>
    /// Maps SOAP faults to IntegrationException using the GetIntegrationSystemMessage mapping; both
    /// public entry points always end by throwing, either the mapped exception or the original
    /// fault.
    /// </summary>
    public class IntegrationExceptionHandler
    {
        /// <summary>
        /// Dictionary keys used internally by GetFaultDetail, not the names of elements in the
        /// fault detail; the real element names come from the detailNodes list.
        /// </summary>
        private const string ErrorCodeNode = "ErrorCode";
        private const string ErrorMessageNode = "ErrorMessage";

        /// <summary>
        /// This method handles all the WCF Soap Faults and rethrows them as known cE-next errors.
        /// </summary>
        /// <param name="ex">FaultException object to be handled.</param>
        /// <param name="integrationSystem">Source system.</param>
        /// <param name="detailNodes">List of expected nodes in the details column of the Soap Fault - these nodes should be provided in the order in which they are expected in the details column of the Soap Fault.</param>
        public static void HandleSoapFault11(FaultException ex, IntegrationSystem integrationSystem, List<FaultDetailNodes> detailNodes)
        {
            // Sorts the caller's detailNodes list in place by Order, so the caller sees its list
            // reordered after this call.
            Dictionary<string, string> faultDetail = GetFaultDetail(ex, detailNodes);

            // Depending on which Soap version is being used we will grab the error code and error message based on what is passed into the detailNodes collection
            string errorCode = GetErrorCodeForSoapFault11(faultDetail);

            // Retrieve the Source System Message data for this errorCode - this includes Cmsp Message ID and Display Type
            IntegrationSystemMessage sourceSystemMessageData = GetSourceSystemMessageData(integrationSystem, errorCode);

            // If we didn't find the source errorCode in the DB we need to just rethrow the original FaultException since it was NOT classified
            if (sourceSystemMessageData == null) throw ex;

            // May be null when no detail node was flagged as the message or none was found; the
            // null then becomes the exception message.
            string errorMessage = GetErrorMessageForSoapFault11(faultDetail);
            IntegrationException generatedIntegrationException = NewIntegrationException(errorMessage, errorCode, sourceSystemMessageData.CmspMessageId, sourceSystemMessageData.DisplayTypeId);
            throw generatedIntegrationException;
        }

        /// <summary>
        /// This method handles all the WCF Soap Faults and rethrows them as known cE-next errors.
        /// </summary>
        /// <param name="ex">FaultException object to be handled.</param>
        /// <param name="integrationSystem">Source system.</param>
        public static void HandleSoapFault12(FaultException ex, IntegrationSystem integrationSystem)
        {
            // Depending on which Soap version is being used we will grab the error code based on how soap message was built
            string errorCode = GetErrorCodeForSoapFault12(ex);

            // Retrieve the Source System Message data for this errorCode - this includes Cmsp Message ID and Display Type
            IntegrationSystemMessage sourceSystemMessageData = GetSourceSystemMessageData(integrationSystem, errorCode);

            // If we didn't find the source errorCode in the DB we need to just rethrow the original FaultException since it was NOT classified
            if (sourceSystemMessageData == null) throw ex;

            // SOAP 1.2 faults take the message from the fault reason text rather than from detail
            // elements.
            string errorMessage = ex.Message;
            IntegrationException generatedIntegrationException = NewIntegrationException(errorMessage, errorCode, sourceSystemMessageData.CmspMessageId, sourceSystemMessageData.DisplayTypeId);
            throw generatedIntegrationException;
        }

        /// <summary>
        /// Returns null when the procedure yields no table or no rows, which the callers treat as
        /// an unmapped code and rethrow the original fault.
        /// </summary>
        private static IntegrationSystemMessage GetSourceSystemMessageData(IntegrationSystem integrationSystem, string errorCode)
        {
            System.Data.DataSet ds = new System.Data.DataSet();

            using (System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["CMSP_Primary"].ConnectionString))
            {
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand("GetIntegrationSystemMessage", con);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;

                cmd.Parameters.Add("@IntegrationSystemId", System.Data.SqlDbType.Int).Value = (int)integrationSystem;
                // A null errorCode is passed as a null parameter value; results for that case
                // depend on the stored procedure.
                cmd.Parameters.Add("@ErrorCode", System.Data.SqlDbType.NVarChar, 50).Value = errorCode;

                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(cmd);
                da.Fill(ds);
            }

            IntegrationSystemMessage data = null;
            if (ds != null && ds.Tables.Count > 0)
            {
                System.Data.DataTable dt = ds.Tables[0];
                if (dt.Rows.Count > 0)
                {
                    // Only the first row is used; any further rows mapped to the same code are
                    // ignored.
                    int index = 0;
                    data = new IntegrationSystemMessage();
                    // The stored proc returns all the errors mapped to the code even the once that have no values - this code handles that since we only care about singles being returned.
                    object Id = dt.Rows[index]["CmspMessageId"];
                    // A database NULL arrives as DBNull, not null, so it becomes an empty string
                    // through ToString rather than through this check.
                    data.CmspMessageId = (Id == null) ? string.Empty : Id.ToString();
                    // A NULL DisplayTypeId in the first row becomes 0, the holder's default, as
                    // DBNull cannot be converted to Int32.
                    data.DisplayTypeId = dt.Rows[index].IsNull("DisplayTypeId") ? 0 : Convert.ToInt32(dt.Rows[index]["DisplayTypeId"]);
                }
            }
            return data;
        }

        private static Dictionary<string, string> GetFaultDetail(FaultException ex, List<FaultDetailNodes> detailNodes)
        {
            Dictionary<string, string> faultDetail = new Dictionary<string, string>();
            FaultDetailNodesComparer comparer = new FaultDetailNodesComparer();
            detailNodes.Sort(comparer);

            // With no expected nodes the fault is not read at all and both code and message
            // resolve to null.
            if (detailNodes.Count > 0)
            {
                MessageFault fault = ex.CreateMessageFault();
                if (fault.HasDetail)
                {
                    using (XmlDictionaryReader detailReader = fault.GetReaderAtDetailContents())
                    {
                        // Each pass advances the reader, by reading an element, an end tag or
                        // other content such as text, so this loop finishes.
                        while (detailReader.EOF == false)
                        {
                            if (detailReader.NodeType != XmlNodeType.EndElement)
                            {
                                string val = null;
                                string nodeName = null;
                                // Iterate the nodes of the SOAP Fault detail looking for the Element node types.
                                if (detailReader.MoveToContent() == XmlNodeType.Element)
                                {
                                    nodeName = detailReader.LocalName;
                                    // ReadElementString reads the text content and moves past the
                                    // element, so text-only elements are expected here.
                                    val = detailReader.ReadElementString();
                                }
                                else
                                    detailReader.Read();

                                // Once we find the target node, retrieve the value that it contains and set it into the dictionary keyed on Error code or error 
                                // message as specified by the detailNodes list.
                                for (int i = 0; i < detailNodes.Count; i++)
                                {
                                    if (nodeName == detailNodes[i].Name)
                                    {
                                        if (detailNodes[i].IsErrorCode)
                                        {
                                            // The first matching element wins; later elements
                                            // mapped to the same key are ignored instead of
                                            // throwing a duplicate-key error.
                                            if (faultDetail.ContainsKey(ErrorCodeNode) == false)
                                                faultDetail.Add(ErrorCodeNode, val);
                                        }
                                        else if (faultDetail.ContainsKey(ErrorMessageNode) == false)
                                            faultDetail.Add(ErrorMessageNode, val);

                                        // Stops at the first node in Order sequence whose name
                                        // matches, so a duplicate name in detailNodes takes the
                                        // earlier Order.
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                detailReader.ReadEndElement();
                            }
                        }
                    }
                }
            }
            return faultDetail;
        }

        private static string GetErrorDetailForSoapFault11(Dictionary<string, string> faultDetail, string detailNode)
        {
            string errorDetail = null;
            if(faultDetail.ContainsKey(detailNode)) errorDetail = faultDetail[detailNode];
            return errorDetail;
        }

        private static string GetErrorCodeForSoapFault11(Dictionary<string, string> faultDetail)
        {
            return GetErrorDetailForSoapFault11(faultDetail, ErrorCodeNode);
        }

        private static string GetErrorMessageForSoapFault11(Dictionary<string, string> faultDetail)
        {
            return GetErrorDetailForSoapFault11(faultDetail, ErrorMessageNode);
        }

        private static string GetErrorCodeForSoapFault12(FaultException ex)
        {
            // For SOAP 1.2 the code is the fault code name, not a value from the detail.
            return (ex.Code != null) ? ex.Code.Name : null;
        }

        private static IntegrationException NewIntegrationException(string sourceErrorMessage, string sourceErrorCode, string cmspMessageId, int displayType)
        {
            IntegrationException cE_nextException = new IntegrationException(sourceErrorMessage);
            // Callers read the display type, message id and source code from these Data keys;
            // renaming a key breaks those readers.
            cE_nextException.Data.Add("DisplayType", displayType);
            cE_nextException.Data.Add("CmspMessageId", cmspMessageId);
            cE_nextException.Data.Add("ErrorCode", sourceErrorCode);
            cE_nextException.Data.Add("Message", sourceErrorMessage);
            return cE_nextException;
        }
    }
}
