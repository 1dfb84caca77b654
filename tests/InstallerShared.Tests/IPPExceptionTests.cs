/*
 * Checks how IPPException handles its codes and its XML form. An added code extends MessageID as
 * "initial-added", while ErrorCode and GetInitialCode keep the first code. ToXml output loads back
 * with the code, message ID, message and details intact, and text that is not such XML fails to
 * load.
 */
using System;
using Galbemex.Services.MGOPGCommon.Shared.Exceptions;
using Xunit;

namespace InstallerShared.Tests
{
    public class IPPExceptionTests
    {
        [Fact]
        public void AddedCodesGoIntoTheMessageIdButKeepTheInitialCode()
        {
            var e = new IPPException("4002", "Session expired.");
            e.AddCodeToMessageID("105");

            Assert.Equal("4002-105", e.MessageID);
            Assert.Equal("4002", e.ErrorCode);
            Assert.Equal("4002", e.GetInitialCode());
        }

        [Fact]
        public void XmlRoundTripKeepsCodeMessageIdMessageAndDetails()
        {
            // The message holds XML special characters, so the round trip must carry them through
            // the XML unchanged.
            var sent = new IPPException("5006", "Wrong credentials <&>", "details");
            sent.AddCodeToMessageID("2001");

            var read = IPPException.LoadFromXml(sent.ToXml());

            Assert.Equal("5006", read.ErrorCode);
            Assert.Equal("5006-2001", read.MessageID);
            Assert.Equal("Wrong credentials <&>", read.Message);
            Assert.Equal("details", read.Details);
        }

        [Fact]
        public void TextThatIsNoIPPExceptionCannotBeLoaded()
        {
            Assert.ThrowsAny<Exception>(() => IPPException.LoadFromXml("The server was unable to process the request."));
            // Well-formed XML without the expected content must give a FormatException in
            // particular, not just any exception.
            Assert.Throws<FormatException>(() => IPPException.LoadFromXml("<Fault><Code>1</Code></Fault>"));
        }
    }
}
