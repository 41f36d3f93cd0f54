/*
 * Describes the elements a SOAP 1.1 fault detail is expected to carry: each has a local name,
 * whether its text is the error code or the error message, and an order key. The comparer ranks
 * entries by that key, and the fault handler sorts the caller's list in place with it.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace WCFSoapFaultHandler
{
    public class FaultDetailNodes
    {
        string name;
        int order;
        bool isErrorCode;
        /// <summary>
        /// isErrCode false makes the matched element's text the error message.
        /// </summary>
        public FaultDetailNodes(string nodeName, bool isErrCode, int nodeOrder)
        {
            name = nodeName;
            isErrorCode = isErrCode;
            order = nodeOrder;
        }

        public string Name
        {
            get
            {
                return name;
            }
        }

        public bool IsErrorCode
        {
            get
            {
                return isErrorCode;
            }
        }

        public int Order
        {
            get
            {
                return order;
            }
        }
    }

    public class FaultDetailNodesComparer : IComparer<FaultDetailNodes>
    {
        #region IComparer<FaultDetailNodes> Members

        /// <summary>
        /// Ascending by Order; equal orders compare as 0, and a null entry throws.
        /// </summary>
        public int Compare(FaultDetailNodes x, FaultDetailNodes y)
        {
            return x.Order.CompareTo(y.Order);
        }

        #endregion
    }
}
