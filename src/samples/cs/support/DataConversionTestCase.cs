/*
 * Console-driven checks of how XMS destinations for IBM MQ carry the receive-CCSID and
 * receive-conversion settings, and of the character set reported on messages that come back. Each
 * public test method builds its own connection factory, and most call configCF, which sets the
 * connection properties and then drains the shared queue so that the test's first receive or
 * browse sees only its own message. Tests set the two properties either through query parameters
 * appended to the destination name or through SetIntProperty. They then send a text or bytes
 * message, receive it with a 15-second timeout, and print the JMS_IBM_Character_Set property
 * beside a boolean comparing it with the expected values. Results appear only on the console,
 * because exceptions are caught and printed rather than rethrown. The asynchronous test shares
 * asyncExpected and asyncTotalReceived with onMessage and must set them before each send.
 */
using IBM.XMS;
using System;
using System.Collections;

namespace IBM.XMS.Client.WMQ.Test
{
    /// <summary>
    /// Groups the test methods; apart from the two async fields, the tests share only the constant
    /// connection settings and destination names below.
    /// </summary>
    public class DataConversionTestCase
    {
        /// <summary>
        /// Passed as WMQ_PROVIDER_VERSION by both configCF and testzOS, so changing it affects
        /// every test that connects.
        /// </summary>
        private static int PROVIDERVERSION = 7;        
        /// <summary>
        /// Passed as WMQ_CONNECTION_MODE by configCF and testzOS.
        /// </summary>
        private static int CONNECTIONMODE = 1;       

        /// <summary>
        /// Base name of the queue that configCF drains. The code-page tests also reuse it as a
        /// topic name, and many tests append a "?receiveCCSID=...&amp;receiveConversion=..." query
        /// to it.
        /// </summary>
        private string qname = "QA";       

        /// <summary>
        /// Topic name used only by testURIT.
        /// </summary>
        private string tname = "TopicA";

        /// <summary>
        /// Charset strings that onMessage accepts. testAsyncConsumeQ replaces the array before each
        /// send so the listener checks against the current phase. It stays null until that test
        /// runs; if onMessage runs first, its loop throws and the catch prints the exception.
        /// </summary>
        private string[] asyncExpected;

        /// <summary>
        /// Count of messages seen by onMessage. testAsyncConsumeQ resets it to zero and polls it to
        /// learn when delivery happened.
        /// </summary>
        private int asyncTotalReceived = 0;
        /// <summary>
        /// Listener callback for testAsyncConsumeQ. It counts the delivery first, so the waiting
        /// loop is released even if the charset check below throws. It then prints whether the
        /// message's JMS_IBM_Character_Set is one of asyncExpected.
        /// </summary>
        public void onMessage(IMessage rcv)
        {
            asyncTotalReceived++;
            try
            {
                Console.WriteLine("Received message: " + rcv);
                // Read as a string. A null result compares unequal to every expected entry and so
                // is reported as unexpected.
                String received = rcv.GetStringProperty("JMS_IBM_Character_Set");
                Console.WriteLine("received charset=" + received);
                // ORs together exact, case-sensitive matches. For example, with
                // {"IBM500","IBM-500"} a received "IBM-500" sets other on the second pass and
                // nothing is printed.
                bool other = false;
                for (int i = 0; i < asyncExpected.Length; i++)
                {
                    other = other || asyncExpected[i].Equals(received);
                }

                if (!other)
                {
                    // Builds a space-separated list for the report, for example "IBM500 IBM-500 ".
                    String list = "";
                    for (int i = 0; i < asyncExpected.Length; i++)
                    {
                        list = list + asyncExpected[i] + " ";
                    }
                    Console.WriteLine("Unexpected charset " + received + " expected " + list);
                }

            }
            catch (Exception e)
            {
                // Exceptions are only written out and never rethrown, so nothing propagates back
                // out of the listener.
                Console.Write(e);
            }
        }

         /// <summary>
         /// Points the factory at the local test queue manager, then drains qname. The connection
         /// properties must be set first because clearQueue opens a connection from this same
         /// factory.
         /// </summary>
         private void configCF(IConnectionFactory cf) {
            cf.SetIntProperty(XMSC.WMQ_PORT, 2321);
            cf.SetStringProperty (XMSC.WMQ_HOST_NAME, "localhost");          
            cf.SetIntProperty(XMSC.WMQ_CONNECTION_MODE, CONNECTIONMODE);           
            cf.SetStringProperty(XMSC.WMQ_QUEUE_MANAGER, "NEW7");
            cf.SetIntProperty(XMSC.WMQ_PROVIDER_VERSION, PROVIDERVERSION);
 
            // Emptying the queue here means a test's first Receive or browse returns the message
            // it just sent rather than a leftover from an earlier run.
            clearQueue(cf);
        }
         
         /// <summary>
         /// Opens a short-lived connection and session of its own, consumes every message currently
         /// on qname, then closes all three, so the caller's later connection starts against an
         /// empty queue. Only this queue is drained; topics are untouched.
         /// </summary>
         private void clearQueue(IConnectionFactory cf) {
            IConnection c = cf.CreateConnection();
            ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                       
            IDestination q = s.CreateQueue(qname);
            IMessageConsumer consumer = s.CreateConsumer(q);
            // Start is needed before the consumer is handed any messages; without it ReceiveNoWait
            // would return null at once and nothing would be removed.
            c.Start();
            IMessage message = null;
            // ReceiveNoWait returns null as soon as no message is immediately available, which
            // ends the loop; auto-acknowledge removes each received message.
            do {            
                  message = consumer.ReceiveNoWait();                                  
            } while (message != null);
            consumer.Close();
            s.Close();
            c.Close();
         }

        /// <summary>
        /// Prints each receive-conversion constant with a check of its value: 2 for queue-manager
        /// conversion, 1 for client-message conversion and 0 for the default CCSID. The last two
        /// pairs compare a string literal with itself, so they always print True; they only echo
        /// the URI parameter names used elsewhere.
        /// </summary>
        public void testConstants() {
            Console.WriteLine("WMQ_RECEIVE_CONVERSION_QMGR=" + XMSC.WMQ_RECEIVE_CONVERSION_QMGR);
            Console.WriteLine (XMSC.WMQ_RECEIVE_CONVERSION_QMGR == 2);
            Console.WriteLine("WMQ_RECEIVE_CONVERSION_CLIENT_MSG=" + XMSC.WMQ_RECEIVE_CONVERSION_CLIENT_MSG);
            Console.WriteLine (XMSC.WMQ_RECEIVE_CONVERSION_CLIENT_MSG == 1);
            Console.WriteLine("WMQ_RECEIVE_CCSID_JVM_DEFAULT=" + XMSC.WMQ_RECEIVE_CCSID_JVM_DEFAULT);
            Console.WriteLine (XMSC.WMQ_RECEIVE_CCSID_JVM_DEFAULT == 0);
            Console.WriteLine("WMQ_RECEIVE_CCSID=receiveCCSID");
            Console.WriteLine ("receiveCCSID".Equals("receiveCCSID"));
            Console.WriteLine("WMQ_RECEIVE_CONVERSION=receiveConversion");
            Console.WriteLine ("receiveConversion".Equals("receiveConversion"));                      
        }

        /// <summary>
        /// Checks a queue's default receive settings and that SetIntProperty changes them, without
        /// starting the connection or sending any message.
        /// </summary>
        public void testDefaultsFF() {
            try {
                XMSFactoryFactory  xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IConnectionFactory cf = xmsFF.CreateConnectionFactory();

                configCF(cf);
                    

                IConnection c = cf.CreateConnection();
                ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                IDestination q = s.CreateQueue(qname);
                // Prints the destination's CCSID property alongside the receive CCSID, whose
                // default is expected to be 1208.
                Console.WriteLine("q.getCCSID()="+q.GetIntProperty(XMSC.CCSID));
                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID));
                Console.WriteLine (q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID) == 1208);
                
                // Zero is the value held by the default-CCSID constant, as checked in
                // testConstants.
                q.SetIntProperty(XMSC.WMQ_RECEIVE_CCSID, 0);
        
                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID));
                Console.WriteLine (q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID) == 0);

                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION));
                // The default conversion is expected to be client-message; it is then switched to
                // queue-manager conversion and read back.
                Console.WriteLine(q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION) == XMSC.WMQ_RECEIVE_CONVERSION_CLIENT_MSG);
                q.SetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION, XMSC.WMQ_RECEIVE_CONVERSION_QMGR);

                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION));
                Console.WriteLine(q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION) == XMSC.WMQ_RECEIVE_CONVERSION_QMGR);

                s.Close();
                c.Close();
                Console.WriteLine("Success");
            } catch (XMSException e) {
                Console.Write(e);
            }
        }

        /// <summary>
        /// Runs the same checks as testDefaultsFF, then reads both settings into locals and
        /// compares them with the named constants. This shows that the 0 written earlier equals
        /// WMQ_RECEIVE_CCSID_JVM_DEFAULT.
        /// </summary>
        public void testDefaultsMQ() {
            try {
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IConnectionFactory cf = xmsFF.CreateConnectionFactory();
      
                configCF(cf);
                IConnection c = cf.CreateConnection();
                ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                IDestination q = s.CreateQueue(qname);
                // Labelled getCCSID, yet this line and the next both read WMQ_RECEIVE_CCSID.
                Console.WriteLine("q.getCCSID()="+q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID));
                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID));
                Console.WriteLine (q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID) == 1208);
                
                q.SetIntProperty(XMSC.WMQ_RECEIVE_CCSID, 0);

                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID));
                Console.WriteLine(q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID) == 0);

                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION));
                Console.WriteLine(q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION) == XMSC.WMQ_RECEIVE_CONVERSION_CLIENT_MSG);
                q.SetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION, XMSC.WMQ_RECEIVE_CONVERSION_QMGR);

                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION));
                Console.WriteLine(q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION) == XMSC.WMQ_RECEIVE_CONVERSION_QMGR);

                // These reads see the values set above: 0 and the queue-manager constant.
                int receiveCCSID = q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID);
                Console.WriteLine("receiveCCSID="+receiveCCSID);
                Console.WriteLine (receiveCCSID == XMSC.WMQ_RECEIVE_CCSID_JVM_DEFAULT);

                int receiveConversion = q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION);
                Console.WriteLine("receiveConversion="+receiveConversion);
                Console.WriteLine(receiveConversion == XMSC.WMQ_RECEIVE_CONVERSION_QMGR);

                Console.WriteLine("Success");
            } catch (XMSException e) {
                Console.Write(e);
            }
        }
        
        /// <summary>
        /// Parses receive settings from a queue URI built by the factory itself, so no connection
        /// or queue manager is needed.
        /// </summary>
        public void testURIQ() {
            try {
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IDestination q = xmsFF.CreateQueue ("queue:///" + qname + "?receiveCCSID=1202&receiveConversion=" + 
                  XMSC.WMQ_RECEIVE_CONVERSION_QMGR);

                // Both values come only from the URI query, so 1202 and the queue-manager constant
                // are expected back.
                int receiveCCSID = q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID);
                Console.WriteLine("receiveCCSID="+receiveCCSID);
                Console.WriteLine (receiveCCSID == 1202);

                int receiveConversion = q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION);
                Console.WriteLine("receiveConversion="+receiveConversion);
                Console.WriteLine (receiveConversion == XMSC.WMQ_RECEIVE_CONVERSION_QMGR);

                Console.WriteLine ("Success");
              } catch (XMSException e) {
                  Console.Write(e);
              }
        }
        
        public void testURIT() {
            try {
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IDestination t = xmsFF.CreateTopic ("topic://" + tname + "?receiveCCSID=1202&receiveConversion=" + 
                  XMSC.WMQ_RECEIVE_CONVERSION_QMGR);

                int receiveCCSID = t.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID);
                Console.WriteLine("receiveCCSID="+receiveCCSID);
                Console.WriteLine (receiveCCSID == 1202);

                int receiveConversion = t.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION);
                Console.WriteLine("receiveConversion="+receiveConversion);
                Console.WriteLine (receiveConversion == XMSC.WMQ_RECEIVE_CONVERSION_QMGR);
                Console.WriteLine ("Success");
              } catch (XMSException e) {
                  Console.Write(e);
              }
        }

        /// <summary>
        /// Checks that a temporary queue created by the session starts with receive CCSID 1208 and
        /// client-message conversion. Nothing is sent and the connection is not started, because
        /// only properties are read.
        /// </summary>
        public void testDefaultTempQ() {
            try {
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IConnectionFactory cf = xmsFF.CreateConnectionFactory();
      
                configCF(cf);
                IConnection c = cf.CreateConnection();
                ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                IDestination tempq = s.CreateTemporaryQueue();
                int receiveCCSID = tempq.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID);
                Console.WriteLine("receiveCCSID="+receiveCCSID);
                Console.WriteLine (receiveCCSID == 1208);

                int receiveConversion = tempq.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION);
                Console.WriteLine("receiveConversion="+receiveConversion);
                Console.WriteLine (receiveConversion == XMSC.WMQ_RECEIVE_CONVERSION_CLIENT_MSG);
                Console.WriteLine ("Success");
              } catch (Exception e) {
                Console.Write(e);
              }
        }                        

        /// <summary>
        /// Runs the same default check as testDefaultTempQ for a temporary topic.
        /// </summary>
        public void testDefaultTempTopic() {
            try {
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IConnectionFactory cf = xmsFF.CreateConnectionFactory();
                configCF(cf);    
                IConnection c = cf.CreateConnection();
                ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                IDestination temptopic = s.CreateTemporaryTopic();

                int receiveCCSID = temptopic.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID);
                Console.WriteLine("receiveCCSID="+receiveCCSID);
                Console.WriteLine (receiveCCSID == 1208);

                int receiveConversion = temptopic.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION);
                Console.WriteLine("receiveConversion="+receiveConversion);
                Console.WriteLine (receiveConversion == XMSC.WMQ_RECEIVE_CONVERSION_CLIENT_MSG);
                Console.WriteLine ("Success");
              } catch (Exception e) {
                Console.Write(e);
              }
        }
        
        /// <summary>
        /// Round-trips a text message through qname with the receive CCSID set to the default-CCSID
        /// constant and queue-manager conversion. It then prints whether the reported charset is
        /// one of three accepted spellings.
        /// </summary>
        public void testZeroCcsid () {
            try {
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IConnectionFactory cf = xmsFF.CreateConnectionFactory();
      
                configCF(cf);
                IConnection c = cf.CreateConnection();
                ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                IDestination q = s.CreateQueue(qname+"?receiveCCSID="+XMSC.WMQ_RECEIVE_CCSID_JVM_DEFAULT+
                    "&receiveConversion="+XMSC.WMQ_RECEIVE_CONVERSION_QMGR);
                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID));
                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION));            
                
                IMessageProducer mp = s.CreateProducer(q);
                IMessageConsumer mc = s.CreateConsumer(q);
                                        
                // Ticks are 100-nanosecond units, so dividing by 10000 gives milliseconds and %
                // 1000 keeps 0 to 999. For example, Ticks 638000000012345678 gives 63800000001234
                // ms and then 234. The value only varies the message text.
                long uniqueNumber = DateTime.UtcNow.Ticks/10000L %1000;
                ITextMessage sendMessage = s.CreateTextMessage("SimplePTP: Your lucky number today is " + uniqueNumber);

                // Started after the producer and consumer exist and before the send, so Receive
                // can be handed the message.
                c.Start();
                mp.Send(sendMessage);         
                Console.WriteLine("Sent message: " + sendMessage);
                // Waits at most 15000 ms; Receive returns null if nothing arrives in that time.
                IMessage rcv = mc.Receive(15000);
                
                Console.WriteLine("Received message: " + rcv);
                String received = rcv.GetStringProperty("JMS_IBM_Character_Set");

                Console.WriteLine("received charset=" + received);
                // The trailing boolean is True when the charset equals one of the three listed
                // strings.
                Console.WriteLine("Unexpected charset=" + received + " expected windows-1252 or UTF-8 or 1208 " + ("windows-1252".Equals(received) || 
                    "UTF-8".Equals(received) || "1208".Equals(received)));

                mp.Close();
                mc.Close();
                s.Close();
                c.Close();
                Console.WriteLine("Success");
            } catch (XMSException e) {
                Console.Write(e);
            }
        }

        /// <summary>
        /// Builds a non-transacted, auto-acknowledge session the same way the tests do, including
        /// the queue drain in configCF. The connection is left unstarted.
        /// </summary>
        public ISession getSession() {
            XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
            IConnectionFactory cf = xmsFF.CreateConnectionFactory();
  
            configCF(cf);
            IConnection c = cf.CreateConnection();
            ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
            return s;
        }

        /// <summary>
        /// Sends one text message per listed code page over a topic whose receiveCCSID is that code
        /// page, with queue-manager conversion, and logs whether the receive succeeds or throws.
        /// 65001 appears at both ends of the list, so it is tried twice.
        /// </summary>
        public void testDotNetCodepagesFailureCodepages() {
        int[] codes = {     65001,708,949,
                            1200, 1201, 1361,
                            10000, 10001, 10002,10003,10004,
                            10005, 
                            10006,
                            10007,
                            10008, 10010, 
                            10017 ,10021, 10029 ,
                            10079, 10081, 10082, 
                            12000, 12001,
                            20000, 20001, 20002, 20003, 20004, 20005, 20105, 20106, 20107, 20108,
                            20127, 20261, 20269, 20273, 20277, 20278, 20280, 20284, 20285, 20290,
                            20297, 20420, 20423, 20424, 20833, 20838, 20866, 20871, 20880, 20905,
                            20924, 20932, 20936, 20949, 21025, 21866, 28591, 28592, 28593, 28594,
                            28595, 28596, 28597, 28598, 28599, 28603, 28605, 29001, 38598, 50220,
                            50221, 50222, 50225, 50227, 51932, 51936, 51949, 52936, 54936, 57002,
                            57003, 57004, 57005, 57006, 57007, 57008, 57009, 57010, 57011, 65000,
                            65001 };
            try {
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IConnectionFactory cf = xmsFF.CreateConnectionFactory();
      
                configCF(cf);
                   
                IConnection c = cf.CreateConnection();
                ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                c.Start();

                for (int i = 0; i < codes.Length; i++) {
                    Console.WriteLine("");
                    Console.WriteLine("Code page: " + codes[i]);
                    // qname is reused as the topic name, for example
                    // "QA?receiveCCSID=949&receiveConversion=2" on the third pass.
                    IDestination t = s.CreateTopic(qname+"?receiveCCSID="+codes[i]+
                        "&receiveConversion="+XMSC.WMQ_RECEIVE_CONVERSION_QMGR);
                    IMessageProducer mp = s.CreateProducer(t);
                    // The consumer must exist before the send, because a non-durable topic
                    // subscriber only gets messages published after it subscribes.
                    IMessageConsumer mc = s.CreateConsumer(t);
                    
                    long uniqueNumber = DateTime.UtcNow.Ticks/10000L %1000;
                    ITextMessage sendMessage = s.CreateTextMessage("SimplePTP: Your lucky number today is " + uniqueNumber);
                    // Tags the outgoing message with the same code page as its character set.
                    sendMessage.SetIntProperty("JMS_IBM_Character_Set", codes[i]);

                    mp.Send(sendMessage);
                
                    // Only a failure while receiving or reading the property is caught per code
                    // page, so the loop moves on. An exception from Send or CreateTopic leaves the
                    // loop and reaches the outer handlers.
                    try {
                        ITextMessage rcv = (ITextMessage) mc.Receive(15000);
                        // A null result means nothing arrived within 15 s; that case prints
                        // nothing.
                        if (rcv != null) {
                            Console.WriteLine("Received JMS_IBM_Character_set "+rcv.GetIntProperty("JMS_IBM_Character_Set"));
                        }
                    } catch (XMSException xmsexp) {
                        Console.WriteLine("Unable to convert "+codes[i]);
                        Console.Write(xmsexp);                        
                    }
                                    
                    mc.Close();
                    mp.Close();
                    // Producer, consumer and destination are released on each pass so the loop
                    // does not accumulate one of each per code page.
                    t.Dispose();
                }

            } catch (DetailedMessageFormatException maybe) {
                // DetailedMessageFormatException is handled first so that its LinkedException is
                // printed as well.
                Console.Write(maybe);
                Console.Write(maybe.LinkedException);
            } catch (XMSException xc) {
                Console.Write(xc);
            }
        }
    
        /// <summary>
        /// Test each of the code pages converting a single message
        /// </summary>
        public void testDotNetCodepages() {
            // Iterates over every encoding the .NET runtime reports. Unlike the fixed-list test,
            // the topic has no receive settings in its name, so only the JMS_IBM_Character_Set
            // property on the sent message varies.
            try {
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IConnectionFactory cf = xmsFF.CreateConnectionFactory();
      
                configCF(cf);
                                   
                IConnection c = cf.CreateConnection();
           
                ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                c.Start();
                
                // GetEncodings lists the encodings available to the runtime, so the number of
                // passes depends on the platform.
                System.Text.EncodingInfo[] codePages = System.Text.Encoding.GetEncodings();
                for (int i = 0; i < codePages.Length; i++) {
                    System.Text.Encoding e = codePages[i].GetEncoding();
                                                                    
                    Console.WriteLine("");
                    Console.WriteLine("Code page: " + e.CodePage);           
                    // A topic object is created on each pass from the plain name, with default
                    // receive settings.
                    IDestination t = s.CreateTopic(qname);
                    IMessageProducer mp = s.CreateProducer(t);
                    IMessageConsumer mc = s.CreateConsumer(t);
                    
                    long uniqueNumber = DateTime.UtcNow.Ticks/10000L %1000;
                    ITextMessage sendMessage = s.CreateTextMessage("SimplePTP: Your lucky number today is " + uniqueNumber);
                    // Each pass labels the message with the encoding's numeric code page.
                    sendMessage.SetIntProperty("JMS_IBM_Character_Set", e.CodePage);
            
                    mp.Send(sendMessage);
                
                    // As in the fixed-list test, an XMSException at receive time is logged for
                    // that encoding and the loop continues.
                    try {
                        ITextMessage rcv = (ITextMessage) mc.Receive(15000);
                        if (rcv != null) {
                            Console.WriteLine("Received JMS_IBM_Character_set "+rcv.GetIntProperty("JMS_IBM_Character_Set")); ;
                        }
                    } catch (XMSException xmsexp) {
                        Console.WriteLine("Unable to convert "+e.CodePage);
                        Console.WriteLine("Exception "+xmsexp);                        
                    }
                    // Closed and disposed on each pass, as in testDotNetCodepagesFailureCodepages.
                    mc.Close();
                    mp.Close();
                    t.Dispose();
                }

            } catch (DetailedMessageFormatException maybe) {
                Console.Write(maybe);
                Console.Write(maybe.LinkedException);
            } catch (XMSException xc) {
                Console.Write(xc);
            }
        }

        /// <summary>
        /// A queue isn't usually defined with a bad ccsid... but the qmgr on Windows returns a bad
        /// ccsid by Default            
        /// </summary>
        public void testBadCcsidConvQMgr() {
            // Sends and receives one text message on qname with receive CCSID 1000 and
            // queue-manager conversion. The outcome shows only as printed exceptions, since the
            // received message is not inspected.
            try {
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IConnectionFactory cf = xmsFF.CreateConnectionFactory();
      
                configCF(cf);
                                               
                IConnection c = cf.CreateConnection();
                ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                // The literal 1000 is concatenated as text, giving
                // "QA?receiveCCSID=1000&receiveConversion=2" when the constant is 2.
                IDestination q = s.CreateQueue(qname+"?receiveCCSID="+1000+
                    "&receiveConversion="+XMSC.WMQ_RECEIVE_CONVERSION_QMGR);
                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID));
                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION));            
                
                IMessageProducer mp = s.CreateProducer(q);
                IMessageConsumer mc = s.CreateConsumer(q);
                                        
                long uniqueNumber = DateTime.UtcNow.Ticks/10000L %1000;
                ITextMessage sendMessage = s.CreateTextMessage("SimplePTP: Your lucky number today is " + uniqueNumber);

                c.Start();
                mp.Send(sendMessage);         
                Console.WriteLine("Sent message: " + sendMessage);
                // Any conversion failure raised here lands in the catch blocks below.
                IMessage rcv = mc.Receive(15000);

            } catch (DetailedMessageFormatException maybe) {
                Console.Write(maybe);
                Console.Write(maybe.LinkedException);
            } catch (XMSException xc) {
                Console.Write (xc);
            }
        }
        
        /// <summary>
        /// We know we have one (unexpected) negative ccsid that causes issues
        /// This should throw an exception
        /// </summary>
        public void testNegativeCcsidConvQMgr() {
            // Only builds the destination and sends nothing, so any result comes from parsing the
            // name.
            try {
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IConnectionFactory cf = xmsFF.CreateConnectionFactory();
      
                configCF(cf);
                    
                IConnection c = cf.CreateConnection();
                ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                // ...?receiveCCSID=-1&receiveConversion=2
                IDestination q = s.CreateQueue(qname+"?receiveCCSID="+-1+
                    "&receiveConversion="+XMSC.WMQ_RECEIVE_CONVERSION_QMGR);
            } catch (XMSException xc) {
                // Any XMSException from creating the destination is printed here.
                Console.Write(xc);
            }
        }

        /// <summary>
        /// Setting the ccsid of a queue to a bad codepage will throw an exception
        /// at send time    
        /// </summary>
        public void testBadCcsidConvClient() {
            // Sets a receive CCSID of 1140 with client-message conversion through SetIntProperty
            // instead of the URI, then round-trips a text message. It reports Success only if the
            // received charset is "1208".
            try {
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IConnectionFactory cf = xmsFF.CreateConnectionFactory();
      
                configCF(cf);
                        
                IConnection c = cf.CreateConnection();
                ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                // For the second test, we will set the WMQ_RECEIVE_CCSID explicitly to a bad codepage
                IDestination q = s.CreateQueue(qname);
                // Set before the producer and consumer are created from this destination.
                q.SetIntProperty(XMSC.WMQ_RECEIVE_CCSID, 1140);
                q.SetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION, XMSC.WMQ_RECEIVE_CONVERSION_CLIENT_MSG);
                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID));
                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION));            

                IMessageProducer mp = s.CreateProducer(q);
                IMessageConsumer mc = s.CreateConsumer(q);
                                        
                long uniqueNumber = DateTime.UtcNow.Ticks/10000L %1000;
                ITextMessage sendMessage = s.CreateTextMessage("SimplePTP: Your lucky number today is " + uniqueNumber);

                c.Start();
                mp.Send(sendMessage);         
                Console.WriteLine("Sent message: " + sendMessage);
                IMessage rcv = mc.Receive(15000);
                Console.WriteLine("Received message: " + rcv);
                String received = rcv.GetStringProperty("JMS_IBM_Character_Set");
                Console.WriteLine("received charset=" + received);
                // For strings, == compares contents, so this matches any received value equal to
                // "1208"; a null property gives Failure.
                if (received == "1208") {
                    Console.WriteLine("Expected charset");
                    Console.WriteLine("Success");
                } else {
                    Console.WriteLine("Unexpected charset");
                    Console.WriteLine("Failure");
                }

                mp.Close();
                mc.Close();
                s.Close();
                c.Close();
            } catch (XMSException xc) {
                Console.Write(xc);
            }   
        }

        /// <summary>
        /// Feeds the receiveConversion values -2, -1, 3 and 4, none of them the 1 or 2 that
        /// testConstants checks, into both the URI parser and SetIntProperty, printing whatever
        /// exceptions result.
        /// </summary>
        public void testBadReceiveConv() {
            try {
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IConnectionFactory cf = xmsFF.CreateConnectionFactory();
      
                configCF(cf);            
            
                IConnection c = cf.CreateConnection();
                ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);

                // One destination is kept for the SetIntProperty attempts, while a new one is
                // parsed for each value.
                IDestination dest = s.CreateQueue ("queue:///" + qname);

                int[] badVals = {-2,-1,3,4};
                
                for (int j = 0; j < badVals.Length; j++) {
                // Each attempt has its own try, so a rejected URI still lets the SetIntProperty
                // attempt for the same value run, and vice versa. For example, for -2 both are
                // tried before moving on to -1.
                try {
                    IDestination q = s.CreateQueue ("queue:///" + qname + "?receiveConversion=" + badVals[j]);
                } catch (XMSException maybe) {
                    Console.Write(maybe);
                }
                
                try {
                    dest.SetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION, badVals[j]);
                } catch (XMSException maybe) {
                    Console.Write(maybe);
                }
                }
                                    
                s.Close();
                c.Close();
                // Success is printed whenever the loop finishes, whether or not any value was
                // rejected.
                Console.WriteLine ("Success");
                                
            } catch (Exception e) {
                Console.Write(e);
            }
        }        

        /// <summary>
        /// Try through the range of CCSIDs converting the same message            
        /// </summary>
        public void testLoopThruBadCcsids () {
                    
            // Walks receive CCSIDs 1 through 2999 with queue-manager conversion, sending the same
            // text message each time and printing the charset reported on receipt.
            try {
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IConnectionFactory cf = xmsFF.CreateConnectionFactory();
                configCF(cf);

                IConnection c = cf.CreateConnection();
                // The connection is started once before the loop so that each consumer created
                // inside it can receive immediately.
                c.Start();      
                ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                long uniqueNumber = DateTime.UtcNow.Ticks/10000L %1000;
                // One message object is reused for every send.
                ITextMessage sendMessage = s.CreateTextMessage("SimplePTP: Your lucky number today is " + uniqueNumber);

                System.Collections.Hashtable h = new System.Collections.Hashtable(10);        
                System.Collections.ArrayList exceptions = new System.Collections.ArrayList();                                       
   
                // i runs from 1 to 2999, with one queue destination per CCSID.
                for (int i = 1; i < 3000; i++) {                      
                    // Kept null until created so that finally closes only what exists; when
                    // CreateQueue throws, both stay null.
                    IMessageProducer mp = null;
                    IMessageConsumer mc = null;
                    // Only CCSIDs 700, 780, 803 and 806 get an extra marker line before their
                    // attempt; every other value passes silently.
                    switch (i) {
                        case 700:
                        case 780:
                        case 803:
                        case 806:
                            Console.WriteLine("CCSID " + i);
                         break;
                         default:             
                         break;
                     }

                    
                    try {
                        IDestination q = s.CreateQueue(qname+"?receiveCCSID="+i+
                            "&receiveConversion="+XMSC.WMQ_RECEIVE_CONVERSION_QMGR);
                        mp = s.CreateProducer(q);
                        mc = s.CreateConsumer(q);
                                                               
                        mp.Send(sendMessage);         
                    
                        
                        // Each pass receives its own message back, so when the round trip succeeds
                        // the queue does not fill up across iterations.
                        IMessage rcv = mc.Receive(15000);
                        String received = rcv.GetStringProperty("JMS_IBM_Character_Set");
                        Console.WriteLine("received ccsid=" + i + " charset=" + received);
                                              
                    } catch (DetailedMessageFormatException maybe) {
                        // Format errors are printed as is, and other XMSExceptions get a labelled
                        // line. Either way the loop continues with the next CCSID.
                        Console.Write(maybe); 
                    } catch (XMSException xc) {
                        Console.WriteLine("Exception : " + xc);  
                    } finally {                    
                        // Runs on success and failure alike, so producers and consumers do not
                        // pile up over the 2999 passes.
                        if (mp != null) mp.Close();
                        if (mc != null) mc.Close();
                    }
                                        
                  }

                s.Close();
                c.Close();                    
            } catch (XMSException ex) {
                Console.Write(ex);
            }
        }
    
        /// <summary>
        /// Runs putget with a bytes message.
        /// </summary>
        public void testPutGetBytes () {
            putget("bytes");
        }

        /// <summary>
        /// Runs putget with a text message.
        /// </summary>
        public void testPutGetText () {
            putget("text");
        }
        
        /// <summary>
        /// Does two round trips on the same destination object: first with receive CCSID 500 and
        /// queue-manager conversion, then with client-message conversion and CCSID 819, printing
        /// the received charset each time. type must be "bytes" or "text"; any other value only
        /// prints a warning and leaves sendMessage null for Send.
        /// </summary>
        public void putget (string type) {
            try {
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IConnectionFactory cf = xmsFF.CreateConnectionFactory();
      
                configCF(cf);
                        
                IConnection c = cf.CreateConnection();
                ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                IDestination q = s.CreateQueue(qname+"?receiveCCSID="+500+
                    "&receiveConversion="+XMSC.WMQ_RECEIVE_CONVERSION_QMGR);
                Console.WriteLine("q.getReceiveCCSID()="+q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID));
                Console.WriteLine("q.getReceiveConversion()="+ q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION));
                    
                IMessageProducer mp = s.CreateProducer(q);
                IMessageConsumer mc = s.CreateConsumer(q);
                                        
                long uniqueNumber = DateTime.UtcNow.Ticks/10000L %1000;
                String messageText = "SimplePTP: Your lucky number today is " + uniqueNumber;
                IMessage sendMessage = null;
                
                if ("bytes".Equals(type)) {
                    IBytesMessage m = s.CreateBytesMessage();
                    // The body is the text turned into one byte per character by ConvertToBytes.
                    m.WriteBytes(ConvertToBytes(messageText));
                    sendMessage=m;
                } else if ("text".Equals(type)) {
                   sendMessage = s.CreateTextMessage(messageText);
                } else {
                    Console.WriteLine("Unknown type "+type);
                }

                c.Start();
                mp.Send(sendMessage);         
                Console.WriteLine("Sent message: " + sendMessage);
                IMessage rcv = mc.Receive(15000);
                                    
                Console.WriteLine("Received message: " + rcv);
                String received = rcv.GetStringProperty("JMS_IBM_Character_Set");

                // A bytes message is expected to report 1208, and a text message one of three
                // spellings of 500.
                if ("bytes".Equals(type)) {
                    Console.WriteLine("Received charset="+received+" expected=1208 " + "1208".Equals(received));
                } else {
                    Console.WriteLine ("Received charset=" + received + " expected IBM500 or IBM-500 or 500 " + 
                        ("IBM500".Equals(received) || "IBM-500".Equals(received) || "500".Equals(received)));
                }

                // The first producer and consumer are closed before the settings change; fresh
                // ones are created below from the updated destination.
                mp.Close();
                mc.Close();

                // The properties are changed on the existing destination object rather than by
                // rebuilding its URI.
                q.SetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION, XMSC.WMQ_RECEIVE_CONVERSION_CLIENT_MSG);
                q.SetIntProperty(XMSC.WMQ_RECEIVE_CCSID, 819);

                Console.WriteLine("q.getReceiveConversion()="+ q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION));
    
                mp = s.CreateProducer(q);
                mc = s.CreateConsumer(q);
                                        
                uniqueNumber = DateTime.UtcNow.Ticks/10000L %1000;
                if ("bytes".Equals(type)){
                    IBytesMessage m = s.CreateBytesMessage();
                    m.WriteBytes(ConvertToBytes(messageText));
                    sendMessage=m;
                } else if ("text".Equals(type)) {
                   sendMessage = s.CreateTextMessage(messageText);
                } else {
                    Console.WriteLine("Unknown type "+type);
                }

                c.Start();
                mp.Send(sendMessage);         
                Console.WriteLine("Sent message: " + sendMessage);
                // Both message types are expected to report 1208 in this second phase.
                rcv = mc.Receive(15000);
                                    
                Console.WriteLine("Received message: " + rcv);
                received = rcv.GetStringProperty("JMS_IBM_Character_Set");
                Console.WriteLine("Received charset=" + received + " expected=1208 " + "1208".Equals(received));

                mp.Close();
                mc.Close();

                s.Close();
                c.Close();
                Console.WriteLine ("Success");
            
                } catch (Exception xc) {
                    Console.Write(xc);
                }             
        }

        /// <summary>
        /// Applies receive CCSID 500 and queue-manager conversion to a fresh temporary queue via
        /// SetIntProperty, then checks that the received text message reports 500 in one of three
        /// spellings. Being new, the temporary queue holds no leftovers, though configCF still
        /// drains qname.
        /// </summary>
        public void testPutGetTempQ() {
            try {
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IConnectionFactory cf = xmsFF.CreateConnectionFactory();
      
                configCF(cf);
                        
                IConnection c = cf.CreateConnection();
                ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);

                IDestination q = s.CreateTemporaryQueue();
                q.SetIntProperty(XMSC.WMQ_RECEIVE_CCSID, 500);
                q.SetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION, XMSC.WMQ_RECEIVE_CONVERSION_QMGR);

                IMessageProducer mp = s.CreateProducer(q);
                IMessageConsumer mc = s.CreateConsumer(q);
                                        
                long uniqueNumber = DateTime.UtcNow.Ticks/10000L %1000;
                ITextMessage sendMessage = s.CreateTextMessage("SimplePTP: Your lucky number today is " + uniqueNumber);

                c.Start();
                mp.Send(sendMessage);         
                Console.WriteLine("Sent message: " + sendMessage);
                IMessage rcv = mc.Receive(15000);
                                    
                Console.WriteLine("Received message: " + rcv);
                String received = rcv.GetStringProperty("JMS_IBM_Character_Set");
                Console.WriteLine("received charset=" + received);

                 // The trailing boolean is True on a match.
                 Console.WriteLine ("Unexpected charset=" + received + " expected IBM500 or IBM-500 or 500 " + 
                     ("IBM500".Equals(received) || "IBM-500".Equals(received) || "500".Equals(received)));
                 mp.Close();
                mc.Close();

                s.Close();
                c.Close(); 
                Console.WriteLine ("Success");
            } catch (XMSException xc) {
                Console.Write(xc);
            }
                  
        }        

        /// <summary>
        /// Asynchronous counterpart of putget for text. Each phase primes the shared fields, sends,
        /// attaches onMessage, and polls for up to about 10 s, then detaches and stops before the
        /// next phase.
        /// </summary>
        public void testAsyncConsumeQ() {
            try {
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IConnectionFactory cf = xmsFF.CreateConnectionFactory();
      
                configCF(cf);
                       
                IConnection c = cf.CreateConnection();
                ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);

                IDestination q = s.CreateQueue("queue:///" + qname + "?receiveCCSID="+500+
                    "&receiveConversion="+XMSC.WMQ_RECEIVE_CONVERSION_QMGR);
                    
                Console.WriteLine("q.getReceiveCCSID()="+q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID));
                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION));            
                 
                // One delegate is reused for both consumers.
                MessageListener ml = new MessageListener (this.onMessage);                    
                IMessageConsumer mc = s.CreateConsumer(q);     
                IMessageProducer mp = s.CreateProducer(q);
    
                long uniqueNumber = DateTime.UtcNow.Ticks/10000L %1000;
                ITextMessage sendMessage = s.CreateTextMessage("SimplePTP: Your lucky number today is " + uniqueNumber);

                // Reset before the send so that the poll below only counts this phase's delivery.
                asyncTotalReceived = 0;
                asyncExpected = new string[2];
                asyncExpected[0] = "IBM500";
                asyncExpected[1] = "IBM-500";
                Console.WriteLine("Before message listener "+ml);
                // Sent before Start; the message waits on the queue until the listener is attached
                // after Start.
                mp.Send(sendMessage);         
                c.Start();                
                mc.MessageListener = ml;
                Console.WriteLine("Sent message: " + sendMessage);
                    
                int waitedFor = 0;
                // Up to 1000 sleeps of 10 ms, about 10 s in all, ending early once onMessage has
                // counted a message.
                for (waitedFor = 0; waitedFor < 1000;waitedFor++) {
                    if (asyncTotalReceived > 0) break;
                    System.Threading.Thread.Sleep(10);      
                }
                // The listener is removed and the connection stopped before the consumer is closed
                // and the settings changed, so the next phase's setup does not overlap a delivery.
                mc.MessageListener = null;   
                c.Stop();           
                // Appends True when a message was counted.
                Console.WriteLine("IMessage not received" + (asyncTotalReceived > 0));
                mc.Close();

                                
                // Second phase: client-message conversion with CCSID 819, where "1208" is the only
                // accepted charset.
                q.SetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION, XMSC.WMQ_RECEIVE_CONVERSION_CLIENT_MSG);
                q.SetIntProperty(XMSC.WMQ_RECEIVE_CCSID, 819);
                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION));            

                // Only the consumer is recreated; the producer from the first phase is reused for
                // the second send.
                mc = s.CreateConsumer(q);

                                        
                uniqueNumber = DateTime.UtcNow.Ticks/10000L %1000;
                sendMessage = s.CreateTextMessage("SimplePTP: Your lucky number today is " + uniqueNumber);

                asyncTotalReceived = 0;
                asyncExpected = new string[1];
                asyncExpected[0] = "1208";
                Console.WriteLine("Before message listener "+ml);
                mp.Send(sendMessage);         
                // Restarts delivery after the Stop above.
                c.Start();                
                mc.MessageListener = ml;
                Console.WriteLine("Sent message: " + sendMessage);
                    
                waitedFor = 0;
                for (waitedFor = 0; waitedFor < 1000;waitedFor++) {
                    if (asyncTotalReceived > 0) break;
                    System.Threading.Thread.Sleep(10);      
                }
                mc.MessageListener = null;   
                c.Stop();           
                Console.WriteLine("IMessage not received" + (asyncTotalReceived > 0));
                mp.Close();
                mc.Close();

                s.Close();
                c.Close(); 
                Console.WriteLine ("Success");
            } catch (Exception xc) {
                Console.Write(xc);
            }       
        }

        /// <summary>
        /// Round-trips a bytes message on a separate queue manager configured inline rather than
        /// through configCF, so its queue is not drained first. It then compares the received bytes
        /// with those sent.
        /// </summary>
        public void testzOS() {
            try {
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IConnectionFactory cf = xmsFF.CreateConnectionFactory();
      
                cf.SetIntProperty(XMSC.WMQ_PORT, 8084);
                cf.SetStringProperty (XMSC.WMQ_HOST_NAME, "zos-host.example");                                            
                cf.SetIntProperty(XMSC.WMQ_CONNECTION_MODE, CONNECTIONMODE);       
                cf.SetStringProperty(XMSC.WMQ_QUEUE_MANAGER, "MQ81");
                cf.SetIntProperty(XMSC.WMQ_PROVIDER_VERSION, PROVIDERVERSION);
                        
                IConnection c = cf.CreateConnection();
                ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                IDestination q = s.CreateQueue("queue:///SYSTEM.DEFAULT.LOCAL.QUEUE");

                IMessageProducer mp = s.CreateProducer(q);
                                        
                long uniqueNumber = DateTime.UtcNow.Ticks/10000L %1000;
                String messageText = "SimplePTP: Your lucky number today is " + uniqueNumber;
                IBytesMessage sendMessage = s.CreateBytesMessage();
                byte[] messageBytes = ConvertToBytes(messageText);
                sendMessage.WriteBytes(messageBytes);

                c.Start();
                mp.Send(sendMessage);         
                Console.Write("Sent message: " + sendMessage);
                // On a queue the consumer can be created after the send, because the message waits
                // on the queue.
                IMessageConsumer mc = s.CreateConsumer(q);
                IBytesMessage rcv = (IBytesMessage) mc.Receive(15000);         
                Console.Write("Sent message: " + rcv);                     

                // Sized from BodyLength, so ReadBytes fills the whole buffer.
                byte[] receivedBytes = new byte[rcv.BodyLength];
                rcv.ReadBytes(receivedBytes);
                // Stops at the first differing byte and prints one notice; equal bodies print
                // nothing here.
                for (int i = 0; i < rcv.BodyLength; i++) {
                    if (receivedBytes[i] != messageBytes[i]) {
                        Console.WriteLine("Sent and received messages are different");
                        break;
                    }
                }

                // Both bodies are printed as decimal byte values with no separator; for example,
                // "SP" becomes "8380".
                foreach (byte b in messageBytes) {
                    Console.Write((int)b);
                }
                Console.WriteLine("");
                foreach (byte b in receivedBytes) {
                    Console.Write((int)b);
                }
                Console.WriteLine("");

                mp.Close();
                mc.Close();

                s.Close();
                c.Close();
                Console.WriteLine ("Success");
            } catch (Exception xc) {
                Console.Write(xc);
            }

        }
        /// <summary>
        /// Runs browse with a bytes message.
        /// </summary>
        public void testBrowseBytes() {
            browse("bytes");
        }
        
        /// <summary>
        /// Runs browse with a text message.
        /// </summary>
        public void testBrowseText() {
            browse("text");
        }
        
        /// <summary>
        /// Converts each character of the text to a byte using the character's integer value.
        /// </summary>
        private byte[] ConvertToBytes(string text) {
            // One byte per UTF-16 character, so "Ab" becomes {65, 98}. Convert.ToByte throws
            // OverflowException for any character above 255, so only text within that range
            // converts.
            byte[] messageBytes = new byte[text.Length];
            for (int i = 0; i < text.Length; i++) {
                messageBytes[i]= Convert.ToByte(text[i]);
            }
                 
            return messageBytes;
        }
        
        /// <summary>
        /// Sends a message to the drained queue, peeks at it with a browser to check the reported
        /// charset, then consumes it so that the second phase's browse sees its own message first.
        /// The second phase always sends text, whatever type is.
        /// </summary>
        private void browse(string type) {
            try {                
                XMSFactoryFactory xmsFF = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);
                IConnectionFactory cf = xmsFF.CreateConnectionFactory();
      
                configCF(cf);
                                
                IConnection c = cf.CreateConnection();
                ISession s = c.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                IDestination q = s.CreateQueue ("queue:///" + qname + "?receiveCCSID="+500+
                    "&receiveConversion="+XMSC.WMQ_RECEIVE_CONVERSION_QMGR);
    
                Console.WriteLine("q.getReceiveCCSID()="+q.GetIntProperty(XMSC.WMQ_RECEIVE_CCSID));
                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION));            

                IMessageProducer mp = s.CreateProducer(q);

                long uniqueNumber = DateTime.UtcNow.Ticks/10000L %1000;
                string messageText = "SimplePTP: Your lucky number today is " + uniqueNumber;
                IMessage sendMessage = null;

                if ("bytes".Equals(type)) {
                     IBytesMessage m = s.CreateBytesMessage();
                     m.WriteBytes(ConvertToBytes(messageText));
                     sendMessage = m;
                } else if ("text".Equals(type)) {
                    sendMessage = s.CreateTextMessage(messageText);
                } else {
                    Console.WriteLine("Unknown type "+type);
                }
                c.Start();
                mp.Send(sendMessage);         
                Console.WriteLine("Sent message: " + sendMessage);
                                
                // Browsing leaves the message on the queue.
                IQueueBrowser browser = s.CreateBrowser(q);
                IEnumerator theMessageEnumeration = browser.GetEnumerator();
                // The result of MoveNext is not checked. Current is read as the first message,
                // which configCF's drain makes the one just sent.
                theMessageEnumeration.MoveNext();
                IMessage rcv = (IMessage)theMessageEnumeration.Current;
                Console.WriteLine("Browsed message: " + rcv);

                String received = rcv.GetStringProperty("JMS_IBM_Character_Set");

                Console.WriteLine("received charset=" + received);

                if ("bytes".Equals(type)) {
                    Console.WriteLine ("Received charset=" + received + "Expected=1208 " + "1208".Equals(received));
                } else {
                    Console.WriteLine ("Received charset=" + received + " Expected 500 or IBM500 or IBM-500 " + 
                        ("IBM500".Equals(received) || "IBM-500".Equals(received) || "500".Equals(received)));
                }
                // Removes the browsed message; without this the second browser would return the
                // first phase's message instead.
                IMessageConsumer mc = s.CreateConsumer(q);
                rcv = (IMessage) mc.Receive(15000);
                
                mp.Close();
                mc.Close();
                browser.Close();

                // As in putget, the same destination is switched to client-message conversion with
                // CCSID 819 before the second send.
                q.SetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION, XMSC.WMQ_RECEIVE_CONVERSION_CLIENT_MSG);
                q.SetIntProperty(XMSC.WMQ_RECEIVE_CCSID, 819);
                Console.WriteLine("q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION)=" + q.GetIntProperty(XMSC.WMQ_RECEIVE_CONVERSION));            

                mp = s.CreateProducer(q);
                                        
                uniqueNumber = DateTime.UtcNow.Ticks/10000L %1000;
                sendMessage = s.CreateTextMessage("SimplePTP: Your lucky number today is " + uniqueNumber);

                c.Start();
                mp.Send(sendMessage);         
                Console.WriteLine("Sent message: " + sendMessage);
                
                // A new browser is created from the updated destination for the second peek.
                browser = s.CreateBrowser(q);
                theMessageEnumeration = browser.GetEnumerator();
                theMessageEnumeration.MoveNext();
                rcv = (IMessage)theMessageEnumeration.Current;
                Console.WriteLine("Browsed message: " + rcv);
                received = rcv.GetStringProperty("JMS_IBM_Character_Set");
                Console.WriteLine("Received charset=" + received + " Expected=1208 " + "1208".Equals(received));
                
  
                // Consumes the second message so the queue is left empty.
                mc = s.CreateConsumer(q);
                rcv = (IMessage) mc.Receive(15000);
                
                mp.Close();
                mc.Close();

                s.Close();
                c.Close();
                Console.WriteLine ("Success");
            } catch (Exception xc) {
                Console.Write(xc);        
            }     
        }
    }
}
