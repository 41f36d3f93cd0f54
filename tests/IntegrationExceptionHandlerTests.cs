using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;
using CmspDatabase;
using Common;
using Enums;
using WCFSoapFaultHandler;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Both jobs through the public calls, against the CMSP database stand-in with the shipped table.
    /// </summary>
    public class IntegrationExceptionHandlerTests
    {
        private const IntegrationSystem System1 = (IntegrationSystem)1;

        static IntegrationExceptionHandlerTests()
        {
            // The data source is expected as host,port; a value without a comma makes the index
            // below throw, failing the type initializer and with it every test.
            string dataSource = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["CMSP_Primary"].ConnectionString).DataSource;
            CmspDatabaseServer.Start(int.Parse(dataSource.Split(',')[1]), Path.Combine(AppContext.BaseDirectory, "IntegrationSystemMessage.csv"));
        }

        [Fact]
        public void HandleSoapFault11_MappedCode_ThrowsIntegrationExceptionWithData()
        {
            FaultException fault = Soap11Fault("<ErrorCode>E100</ErrorCode><ErrorMessage>Account not found</ErrorMessage>");
            // For system 1 and E100 the expected row gives display type 2 and MSG-100; the message
            // comes from the ErrorMessage element, not the faultstring.
            AssertData(Handle11(fault, System1, Nodes()), 2, "MSG-100", "E100", "Account not found");
        }

        [Fact]
        public void HandleSoapFault12_MappedCode_ThrowsIntegrationExceptionWithData()
        {
            // The 1.2 path takes the code from the FaultCode name and the message from the reason
            // text built by Soap12Fault.
            AssertData(Handle12("AccountLocked"), 1, "MSG-200", "AccountLocked", "Reason text");
        }

        [Fact]
        public void UnmappedCode_RethrowsTheOriginalFault()
        {
            // E100 is mapped for system 1 only.
            FaultException soap11 = Soap11Fault("<ErrorCode>E100</ErrorCode>");
            // Assert.Same checks that the original instance is rethrown, not a new or wrapped
            // fault; system 2 is used because E100 is mapped for system 1 only.
            Assert.Same(soap11, Assert.ThrowsAny<FaultException>(() => IntegrationExceptionHandler.HandleSoapFault11(soap11, (IntegrationSystem)2, Nodes())));
            FaultException soap12 = Soap12Fault("Unknown");
            Assert.Same(soap12, Assert.ThrowsAny<FaultException>(() => IntegrationExceptionHandler.HandleSoapFault12(soap12, System1)));
        }

        /// <summary>
        /// xUnit enforces Timeout only on async tests, which is why this one is async and the last
        /// check runs in Task.Run: a loop on bare text fails after 10 seconds instead of hanging
        /// the run.
        /// </summary>
        [Fact(Timeout = 10000)]
        public async Task HandleSoapFault11_NoCodeFromDetail_RethrowsTheOriginalFault()
        {
            // The first call searches for no names; the second searches for ErrorCode, which this
            // detail lacks, so neither finds a code.
            FaultException fault = Soap11Fault("<Code>E100</Code><ErrorMessage>Account not found</ErrorMessage>");
            Assert.Same(fault, Assert.ThrowsAny<FaultException>(() => IntegrationExceptionHandler.HandleSoapFault11(fault, System1, new List<FaultDetailNodes>())));
            Assert.Same(fault, Assert.ThrowsAny<FaultException>(() => IntegrationExceptionHandler.HandleSoapFault11(fault, System1, Nodes())));

            // Text directly in the detail is passed over, not read forever.
            FaultException text = Soap11Fault("Account not found");
            await Task.Run(() => Assert.Same(text, Assert.ThrowsAny<FaultException>(() => IntegrationExceptionHandler.HandleSoapFault11(text, System1, Nodes()))));
        }

        [Fact]
        public void HandleSoapFault11_FirstMatchingElementAndLowerOrderWin()
        {
            // E100 and E999 both appear; the expected MSG-100 shows that only the first ErrorCode
            // element is looked up.
            FaultException twice = Soap11Fault("<ErrorCode>E100</ErrorCode><ErrorCode>E999</ErrorCode><ErrorMessage>first</ErrorMessage>");
            AssertData(Handle11(twice, System1, Nodes()), 2, "MSG-100", "E100", "first");

            // "Code" is listed as the message at Order 5 and as the code at Order 1.
            List<FaultDetailNodes> listedTwice = new List<FaultDetailNodes>
            {
                new FaultDetailNodes("Code", false, 5),
                new FaultDetailNodes("Code", true, 1),
                new FaultDetailNodes("Text", false, 2)
            };
            // With Code at Order 1 taken as the code, the Order 5 entry is not used for the
            // message, which comes from Text as "second".
            AssertData(Handle11(Soap11Fault("<Code>E100</Code><Text>second</Text>"), System1, listedTwice), 2, "MSG-100", "E100", "second");
        }

        [Fact]
        public void Lookup_NullValuesBecomeEmptyAndZero_FirstOfTwoRowsIsUsed()
        {
            // Expects a NULL CmspMessageId to arrive as an empty string (E300), a NULL
            // DisplayTypeId as 0 (E500), and, of E400's two rows, the first in file order.
            AssertData(Handle12("E300"), 3, string.Empty, "E300", "Reason text");
            AssertData(Handle12("E500"), 0, "MSG-500", "E500", "Reason text");
            AssertData(Handle12("E400"), 1, "MSG-401", "E400", "Reason text");
        }

        /// <summary>
        /// ErrorCode is the code to look up at Order 1 and ErrorMessage the message at Order 2, the
        /// same list the example program builds.
        /// </summary>
        private static List<FaultDetailNodes> Nodes()
        {
            return new List<FaultDetailNodes> { new FaultDetailNodes("ErrorMessage", false, 2), new FaultDetailNodes("ErrorCode", true, 1) };
        }

        /// <summary>
        /// The detail string is inserted into the envelope unescaped, so it must be well-formed XML
        /// content; bare text is allowed.
        /// </summary>
        private static FaultException Soap11Fault(string detail)
        {
            string envelope =
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault>" +
                "<faultcode>s:Server</faultcode><faultstring>Fault string</faultstring><detail>" + detail + "</detail>" +
                "</s:Fault></s:Body></s:Envelope>";
            Message message = Message.CreateMessage(XmlReader.Create(new StringReader(envelope)), int.MaxValue, MessageVersion.Soap11);
            return FaultException.CreateFault(MessageFault.CreateFault(message, int.MaxValue));
        }

        private static FaultException Soap12Fault(string code)
        {
            return new FaultException(new FaultReason("Reason text"), new FaultCode(code), null);
        }

        private static IntegrationException Handle11(FaultException fault, IntegrationSystem system, List<FaultDetailNodes> nodes)
        {
            // Assert.Throws requires exactly IntegrationException, not a subtype, and returns it
            // for AssertData.
            return Assert.Throws<IntegrationException>(() => IntegrationExceptionHandler.HandleSoapFault11(fault, system, nodes));
        }

        private static IntegrationException Handle12(string code)
        {
            return Assert.Throws<IntegrationException>(() => IntegrationExceptionHandler.HandleSoapFault12(Soap12Fault(code), System1));
        }

        /// <summary>
        /// Assert.Equal compares the expected int with the Data entry as objects, so DisplayType
        /// must be stored as a boxed int; a long or a string would not be equal.
        /// </summary>
        private static void AssertData(IntegrationException ex, int displayType, string cmspMessageId, string errorCode, string message)
        {
            Assert.Equal(displayType, ex.Data["DisplayType"]);
            Assert.Equal(cmspMessageId, ex.Data["CmspMessageId"]);
            Assert.Equal(errorCode, ex.Data["ErrorCode"]);
            Assert.Equal(message, ex.Data["Message"]);
            Assert.Equal(message, ex.Message);
        }
    }
}
