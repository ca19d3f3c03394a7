/*
 * Round-trips messages through the message formats code. JMS messages are encoded into byte parts
 * and decoded from inside a larger array. TRM first-contact messages (bootstrap request, bootstrap
 * reply, attach reply) are encoded and re-parsed, with the first-contact type read back before
 * narrowing. A redirect reply is also passed to the bootstrap's private DeserializeBootstrapReply,
 * which turns its endpoint XML into attach properties. The asserts pin down which fields survive,
 * which come back null or default, and what the encoder fills in by itself.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text;

using IBM.XMS.Comms;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Formats.MFP.SIB;
using IBM.XMS.Formats.MFP.SIB.TRM;
using IBM.XMS.SIB.Trm;
using IBM.XMS.Util;
using Xunit;

namespace IBM.XMS.Tests
{
    public class FormatsTests
    {
        /// <summary>
        /// Joins the prefix and the encoded parts and adds 3 trailing zero bytes, so the decoder
        /// sees data that neither starts nor ends at the array's edges: a 5-byte prefix and 20
        /// bytes of parts give a 28-byte array.
        /// </summary>
        private static byte[] Concat(byte[] prefix, IList parts)
        {
            int length = prefix.Length;
            foreach (byte[] part in parts)
            {
                length += part.Length;
            }
            byte[] all = new byte[length + 3];
            Array.Copy(prefix, all, prefix.Length);
            int at = prefix.Length;
            foreach (byte[] part in parts)
            {
                Array.Copy(part, 0, all, at, part.Length);
                at += part.Length;
            }
            return all;
        }

        private static IJsJmsMessage RoundTrip(IJsJmsMessage message)
        {
            byte[] prefix = new byte[] { 9, 9, 9, 9, 9 };
            byte[] all = Concat(prefix, message.Encode(null));
            // The offset 5 skips the prefix, and the length all.Length - 3 - 5 is exactly the
            // total length of the encoded parts.
            return (IJsJmsMessage)JsMessageFactory.Instance.CreateInboundJsMessage(all, prefix.Length, all.Length - 3 - prefix.Length);
        }

        [Fact]
        public void JmsMessageKeepsHeadersPropertiesAndBody()
        {
            // The same 8-byte id serves as the handle's engine id and as the ME on the reply-to
            // address, and it must come back equal in both places.
            SIBUuid8 me = new SIBUuid8(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            JsDestinationAddressFactory addresses = new JsDestinationAddressFactory();

            IJsJmsMessage text = JsMessageFactory.Instance.CreateNewJsTextMessage("h\u00e9llo");
            text.MessageHandle = new JsMessageHandle(42L, me);
            text.Priority = 7;
            text.Reliability = Reliability.AssuredPersistent;
            text.RedeliveredCount = 2;
            text.Timestamp = 1000L;
            text.TimeToLive = 5000L;
            text.MessageId = "ID:0102";
            text.CorrelationId = "corr";
            text.JmsType = "type";
            // Destination has a null ME and ReplyTo has one, so the test covers addresses with and
            // without it.
            text.Destination = addresses.CreateJsDestinationAddress("Q1", false, null, "bus");
            text.ReplyTo = addresses.CreateJsDestinationAddress("_Qtemp", false, me, "bus");
            text.ReplyDiscriminator = "a/b";
            text.SetUserProperty("s", "str");
            text.SetUserProperty("i", 5);
            text.SetUserProperty("l", 6L);
            text.SetUserProperty("b", true);
            text.SetUserProperty("d", 1.5);
            text.SetUserProperty("y", new byte[] { 1, 2 });

            IJsJmsMessage got = RoundTrip(text);
            Assert.Equal(text.MessageHandle, got.MessageHandle);
            Assert.Equal(7, got.Priority);
            Assert.Equal(Reliability.AssuredPersistent, got.Reliability);
            // Persistent delivery mode is derived from the AssuredPersistent reliability; it is
            // never set directly.
            Assert.Equal(PersistenceType.Persistent, got.JmsDeliveryMode);
            Assert.Equal(2, got.RedeliveredCount);
            Assert.Equal(1000L, got.Timestamp);
            Assert.Equal(5000L, got.TimeToLive);
            // TimeToLive comes back as 5000, but the decoded remaining time is 0; the bytes
            // message below, with no time to live, gives -1.
            Assert.Equal(0L, got.RemainingTimeToLive);
            Assert.Equal("ID:0102", got.MessageId);
            Assert.Equal("corr", got.CorrelationId);
            Assert.Equal("type", got.JmsType);
            Assert.Equal("Q1", got.Destination.DestinationName);
            Assert.Null(got.Destination.ME);
            // Discriminator was never set and stays null, while ReplyDiscriminator keeps "a/b".
            Assert.Null(got.Discriminator);
            Assert.Equal("_Qtemp", got.ReplyTo.DestinationName);
            Assert.Equal("bus", got.ReplyTo.BusName);
            Assert.Equal(me, got.ReplyTo.ME);
            Assert.Equal("a/b", got.ReplyDiscriminator);
            // Six properties of six types. Because Assert.Equal compares these as objects, each
            // value must come back with its own CLR type: an int 5 read back as a long would not
            // equal 5.
            Assert.Equal(6, got.UserPropertyNames.Count);
            Assert.Equal("str", got.GetUserProperty("s"));
            Assert.Equal(5, got.GetUserProperty("i"));
            Assert.Equal(6L, got.GetUserProperty("l"));
            Assert.Equal(true, got.GetUserProperty("b"));
            Assert.Equal(1.5, got.GetUserProperty("d"));
            Assert.Equal(new byte[] { 1, 2 }, (byte[])got.GetUserProperty("y"));
            Assert.Equal(JsBodyType.Text, got.BodyType);
            // The non-ASCII é must survive the text body encoding.
            Assert.Equal("h\u00e9llo", got.Text);

            IJsJmsMessage bytes = JsMessageFactory.Instance.CreateNewJsBytesMessage(new byte[] { 0, 255, 7 });
            got = RoundTrip(bytes);
            // A bytes message with no headers set decodes with a null handle, destination and
            // reply-to, and with no properties.
            Assert.Null(got.MessageHandle);
            Assert.Null(got.Destination);
            Assert.Null(got.ReplyTo);
            Assert.Equal(-1L, got.RemainingTimeToLive);
            Assert.Empty(got.UserPropertyNames);
            Assert.Equal(JsBodyType.Bytes, got.BodyType);
            Assert.Equal(new byte[] { 0, 255, 7 }, got.Bytes);

            // A message created without a body decodes with BodyType None.
            Assert.Equal(JsBodyType.None, RoundTrip(JsMessageFactory.Instance.CreateNewJsMessage()).BodyType);
        }

        private static ITrmClientBootstrapReply Inbound(ITrmClientBootstrapReply reply)
        {
            byte[] bytes = reply.Encode(null);
            // The whole encoding is parsed as a first-contact message first; its type must say
            // bootstrap reply before it is narrowed.
            ITrmFirstContactMessage fcm = TrmMessageFactory.Instance.CreateInboundTrmFirstContactMessage(bytes, 0, bytes.Length);
            Assert.Equal(TrmFirstContactMessageType.ClientBootstrapReply, fcm.MessageType);
            return fcm.MakeInboundTrmClientBootstrapReply();
        }

        [Fact]
        public void TrmBootstrapReplyDecodesAsTheBootstrapReadsIt()
        {
            ITrmClientBootstrapRequest request = TrmMessageFactory.Instance.CreateNewTrmClientBootstrapRequest();
            request.BusName = "bus";
            request.UserId = "user";
            request.BootstrapTransportChain = "BootstrapBasicMessaging";
            byte[] requestBytes = request.Encode(null);
            ITrmFirstContactMessage inboundRequest = TrmMessageFactory.Instance.CreateInboundTrmFirstContactMessage(requestBytes, 0, requestBytes.Length);
            Assert.Equal(TrmFirstContactMessageType.ClientBootstrapRequest, inboundRequest.MessageType);
            ITrmClientBootstrapRequest gotRequest = inboundRequest.MakeInboundTrmClientBootstrapRequest();
            Assert.Equal("bus", gotRequest.BusName);
            Assert.Equal("user", gotRequest.UserId);
            // No password was set, and it decodes as null.
            Assert.Null(gotRequest.Password);
            Assert.Equal("BootstrapBasicMessaging", gotRequest.BootstrapTransportChain);

            ITrmClientBootstrapReply ok = TrmMessageFactory.Instance.CreateNewTrmClientBootstrapReply();
            ok.ReturnCode = (int)TrmReturnCode.OK;
            ok.MessageEngineName = "ME1";
            ITrmClientBootstrapReply gotOk = Inbound(ok);
            Assert.Equal(TrmReturnCode.OK, (TrmReturnCode)gotOk.ReturnCode);
            Assert.Equal("ME1", gotOk.MessageEngineName);
            // An OK reply's FailureReason comes back as an empty collection, not null.
            Assert.Empty(gotOk.FailureReason);

            ITrmClientBootstrapReply redirect = TrmMessageFactory.Instance.CreateNewTrmClientBootstrapReply();
            redirect.ReturnCode = (int)TrmReturnCode.Redirect;
            redirect.MessageEngineName = "ME2";
            redirect.BusName = "bus";
            redirect.SubnetName = "subnet";
            // The endpoint XML names the chain, host and port, and lists its channels with order 1
            // before order 0.
            redirect.EndPointData = Encoding.UTF8.GetBytes(
                "<endpoint name=\"InboundBasicMessaging\" host=\"127.0.0.1\" port=\"7277\">"
                + "<channel order=\"1\" factory=\"com.ibm.ws.tcp.channel.impl.WSTCPChannelFactory\"/>"
                + "<channel order=\"0\" factory=\"com.ibm.ws.sib.jfapchannel.impl.WSJFapChannelFactory\"/>"
                + "</endpoint>");
            ITrmClientBootstrapReply gotRedirect = Inbound(redirect);
            Assert.Equal(TrmReturnCode.Redirect, (TrmReturnCode)gotRedirect.ReturnCode);

            SICoreConnectionProperties props = new SICoreConnectionProperties();
            props.BootstrapParameters = new BootstrapParameters();
            // The private static method is called through reflection. It returns the attach
            // properties and also writes into props: Transport, and the XML's endpoint name as
            // BootstrapParameters.TargetTransportChain, which is why BootstrapParameters must
            // exist beforehand.
            MethodInfo deserialize = typeof(TrmSICoreConnectionFactoryImpl).GetMethod("DeserializeBootstrapReply", BindingFlags.NonPublic | BindingFlags.Static);
            ClientAttachProperties cap = (ClientAttachProperties)deserialize.Invoke(null, new object[] { gotRedirect, props });
            Assert.Equal("127.0.0.1", cap.AttachEndpoint.Host);
            Assert.Equal(7277, cap.AttachEndpoint.Port);
            Assert.Equal(TransportChain.TCP, props.Transport);
            Assert.Equal("ME2", cap.MEName);
            Assert.Equal("bus", cap.BusName);
            Assert.Equal("subnet", cap.Subnet);
            Assert.Equal("InboundBasicMessaging", props.BootstrapParameters.TargetTransportChain);

            ITrmClientAttachReply nok = TrmMessageFactory.Instance.CreateNewTrmClientAttachReply();
            nok.ReturnCode = (int)TrmReturnCode.NOK;
            // The failure reason is a list of strings; the asserts require both entries back in
            // the order added.
            nok.FailureReason.Add("AUTH_FAILED_CWSIT0001");
            nok.FailureReason.Add("user");
            byte[] nokBytes = nok.Encode(null);
            ITrmClientAttachReply gotNok = TrmMessageFactory.Instance.CreateInboundTrmFirstContactMessage(nokBytes, 0, nokBytes.Length).MakeInboundTrmClientAttachReply();
            Assert.Equal(TrmReturnCode.NOK, (TrmReturnCode)gotNok.ReturnCode);
            // Copying into an ArrayList gives an object[], so order and contents are compared
            // element by element.
            Assert.Equal(new object[] { "AUTH_FAILED_CWSIT0001", "user" }, new ArrayList(gotNok.FailureReason).ToArray());
        }
    }
}
