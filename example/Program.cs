/*
 * Builds one SOAP 1.1 fault from a literal envelope and one SOAP 1.2 fault from a reason and a
 * code, then hands each to IntegrationExceptionHandler for integration system 1. Print runs each
 * call and reports its outcome. For a mapped fault it lists the Data entries of the
 * IntegrationException. For an unmapped fault it prints the message of the FaultException that
 * comes back out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using Common;
using Enums;
using WCFSoapFaultHandler;

namespace Example
{
    /// <summary>
    /// Maps one SOAP 1.1 and one SOAP 1.2 fault of integration system 1, as a caller of the
    /// library does, and prints what came of each.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            string envelope =
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault>" +
                "<faultcode>s:Server</faultcode><faultstring>Lookup failed</faultstring>" +
                "<detail><ErrorCode>E100</ErrorCode><ErrorMessage>Account not found</ErrorMessage></detail>" +
                "</s:Fault></s:Body></s:Envelope>";
            // The envelope is read as SOAP 1.1 so MessageFault.CreateFault finds faultcode,
            // faultstring and detail; int.MaxValue lifts the header and buffer size limits.
            Message message = Message.CreateMessage(XmlReader.Create(new StringReader(envelope)), int.MaxValue, MessageVersion.Soap11);
            FaultException soap11Fault = FaultException.CreateFault(MessageFault.CreateFault(message, int.MaxValue));
            // ErrorCode is the entry flagged true (the code to look up) and ErrorMessage the one
            // flagged false; the third argument is the Order.
            List<FaultDetailNodes> detailNodes = new List<FaultDetailNodes>
            {
                new FaultDetailNodes("ErrorMessage", false, 2),
                new FaultDetailNodes("ErrorCode", true, 1)
            };
            Print("HandleSoapFault11", () => IntegrationExceptionHandler.HandleSoapFault11(soap11Fault, (IntegrationSystem)1, detailNodes));

            // No detail node list is passed here; the tests expect the code name to become
            // ErrorCode and the reason text to become Message.
            FaultException soap12Fault = new FaultException(new FaultReason("The account is locked"), new FaultCode("AccountLocked"), null);
            Print("HandleSoapFault12", () => IntegrationExceptionHandler.HandleSoapFault12(soap12Fault, (IntegrationSystem)1));
        }

        /// <summary>
        /// IntegrationException derives from Exception, not FaultException, so the two catches
        /// never overlap, and any other exception escapes Main.
        /// </summary>
        private static void Print(string call, Action handle)
        {
            try
            {
                handle();
            }
            catch (IntegrationException ex)
            {
                Console.WriteLine(call + ": IntegrationException");
                foreach (DictionaryEntry entry in ex.Data)
                {
                    Console.WriteLine("  " + entry.Key + " = " + entry.Value);
                }
            }
            catch (FaultException ex)
            {
                Console.WriteLine(call + ": not mapped, fault rethrown: " + ex.Message);
            }
        }
    }
}
