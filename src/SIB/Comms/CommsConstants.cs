/*
 * Collects the numeric codes shared by the client handshake and the flows after it: handshake
 * kinds, handshake field ids, event ids, consumer flag bits, exception codes and the ids of
 * exception data items, plus a few sentinel values. Every member is a public const, so the
 * compiler copies each value into the code that uses it, and the class holds no state. Most codes
 * are Int16; the handshake kinds are bytes and NO_TRANSACTION is the one Int32.
 */
using System;

namespace IBM.XMS.SIB.Comms
{
    /// <summary>
    /// Holds constant values used by the client handshakes
    /// </summary>
    internal class CommsConstants
    {
        // Handshake states
        public const byte HANDSHAKE_CLIENT = 1;
        /// <summary>
        /// The two handshake kinds take the distinct byte values 1 and 2, so a single byte is
        /// enough to tell them apart.
        /// </summary>
        public const byte HANDSHAKE_ME = 2;

        /// <summary>
        /// Handshake field ids run consecutively from 1 to 10, so any new field needs a value not
        /// yet used here to keep the ids distinct.
        /// </summary>
        public const Int16 FIELDID_PRODUCT_VERSION = 1;

        public const Int16 FIELDID_FAP_LEVEL = 2;

        public const Int16 FIELDID_MAX_MESSAGE_SIZE = 3;

        public const Int16 FIELDID_MAX_TRANSMISSION_SIZE = 4;

        public const Int16 FIELDID_HEARTBEAT_INTERVAL = 5;

        public const Int16 FIELDID_SOURCE_ME_NAME = 6;

        public const Int16 FIELDID_CAPABILITIES = 7;

        public const Int16 FIELDID_CONNECTION_OBJECT_ID = 8;

        public const Int16 FIELDID_USERID = 9;

        public const Int16 FIELDID_PASSWORD = 10;

        /* Values for event ids */
        public const Int16 EVENTID_CONNECTION_QUIESCING = 1;
        /// <summary>
        /// Event ids 1 to 4 form their own numbering, separate from the field ids, so the same
        /// small numbers appear in both groups with unrelated meanings.
        /// </summary>
        public const Int16 EVENTID_ME_QUIESCING = 2;
        public const Int16 EVENTID_ME_TERMINATED = 3;
        public const Int16 EVENTID_ASYNC_EXCEPTION = 4;

        /// <summary>
        /// Each CF_ flag is a single bit, from 0x0001 up to 0x0020, so flags combine with bitwise
        /// OR and are tested with AND.
        /// </summary>
        public const Int16 CF_READAHEAD = 0x0001;
        public const Int16 CF_NO_LOCAL = 0x0002;
        public const Int16 CF_MULTI_CONSUMER = 0x0004;
        public const Int16 CF_UNICAST = 0x0008;
        public const Int16 CF_MULTICAST = 0x0010;
        public const Int16 CF_RELIABLE_MULTICAST = 0x0020;
        /// <summary>
        /// Worked value: 0x0001 | 0x0002 | 0x0004 | 0x0008 | 0x0020 is 0x002F, or 47; the 0x0010
        /// bit lies outside this combined value.
        /// </summary>
        public const Int16 CF_MAX_VALID = CF_READAHEAD | CF_NO_LOCAL | CF_MULTI_CONSUMER | CF_UNICAST | CF_RELIABLE_MULTICAST;

        /// <summary>
        /// Exception codes 0 to 29 are consecutive; 0 reports that no exception occurred, and each
        /// trailing comment names the exception type paired with that code.
        /// </summary>
        public const Int16 SI_NO_EXCEPTION = 0;
        public const Int16 SI_EXCEPTION = 1;                                        //SIException
        public const Int16 SI_INCORRECT_CALL_EXCEPTION = 2;                         //SIIncorrectCallException
        public const Int16 SI_INVALID_DESTINATION_PREFIX_EXCEPTION = 3;             //SIDestinationPrefixException
        public const Int16 SI_DISCRIMINATOR_SYNTAX_EXCEPTION = 4;                   //SIDiscriminatorSyntaxException
        public const Int16 SI_SELECTOR_SYNTAX_EXCEPTION = 5;                        //SISelectorSyntaxException
        public const Int16 SI_INSUFFICIENT_DATA_FOR_FACT_EXCEPTION = 6;             //SIFactRejectedException
        public const Int16 SI_AUTHENTICATION_EXCEPTION = 7;                         //SIAuthenticationException
        public const Int16 SI_NOT_POSSIBLE_IN_CUR_CONFIG_EXCEPTION = 8;             //SINotPossibleInCurrentConfigurationException
        public const Int16 SI_NOT_AUTHORISED_EXCEPTION = 9;                         //SINotAuthorizedException
        public const Int16 SI_SESSION_UNAVAILABLE_EXCEPTION = 10;                   //SISessionUnavailableException
        public const Int16 SI_SESSION_DROPPED_EXCEPTION = 11;                       //SISessionDroppedException
        public const Int16 SI_DURSUB_ALREADY_EXISTS_EXCEPTION = 12;                 //SIDurableSubscriptionAlreadyExistsException
        public const Int16 SI_DURSUB_MISMATCH_EXCEPTION = 13;                       //SIDurableSubscriptionMismatchException
        public const Int16 SI_DURSUB_NOT_FOUND_EXCEPTION = 14;                      //SIDurableSubscriptionNotFoundException
        public const Int16 SI_CONNECTION_UNAVAILABLE_EXCEPTION = 15;                //SIConnectionUnavailableException
        public const Int16 SI_CONNECTION_DROPPED_EXCEPTION = 16;                    //SIConnectionDroppedException
        public const Int16 SI_DATAGRAPH_FORMAT_MISMATCH_EXCEPTION = 17;             //SIDataGraphFormatMismatchException
        public const Int16 SI_DATAGRAPH_SCHEMA_NOT_FOUND_EXCEPTION = 18;            //SIDataGraphSchemaNotFoundException
        public const Int16 SI_DESTINATION_LOCKED_EXCEPTION = 19;                    //SIDestinationLockedException
        public const Int16 SI_TEMPORARY_DEST_NOT_FOUND_EXCEPTION = 20;              //SITemporaryDestinationNotFoundException

        public const Int16 SI_MESSAGE_EXCEPTION = 21;                               //SIMessageException
        public const Int16 SI_RESOURCE_EXCEPTION = 22;                              //SIResourceException
        public const Int16 SI_LIMIT_EXCEEDED_EXCEPTION = 23;                        //SILimitExceededException
        public const Int16 SI_CONNECTION_LOST_EXCEPTION = 24;                       //SIConnectionLostException
        public const Int16 SI_ROLLBACK_EXCEPTION = 25;                              //SIRollbackException
        public const Int16 SI_NOT_SUPPORTED_EXCEPTION = 26;                         //SINotSupportedException
        public const Int16 SI_MSG_DOMAIN_NOT_SUPPORTED_EXCEPTION = 27;              //SIMessageDomainNotSupportedException

        public const Int16 SI_DATAGRAPH_EXCEPTION = 28;                             //SIDataGraphException

        public const Int16 SI_ERROR_EXCEPTION = 29;                                 //SIErrorException

        /// <summary>
        /// These two codes, 0x100 (256) and 0x101 (257), lie above the 0 to 29 range, so they
        /// cannot clash with the SI_ codes.
        /// </summary>
        public const Int16 EXCEPTION_INTERNAL_ERROR = 0x100; //INTERNAL
        public const Int16 EXCEPTION_XAEXCEPTION = 0x101; //XA

        /// <summary>
        /// Data item ids 1 to 3 label the parts carried with an exception: a probe id, a message
        /// and a reason.
        /// </summary>
        public const Int16 DATAID_EXCEPTION_PROBEID = 1;
        public const Int16 DATAID_EXCEPTION_MESSAGE = 2;
        public const Int16 DATAID_EXCEPTION_REASON = 3;

        /// <summary>
        /// Sentinels: zero stands for no transaction and no order context, and -1 for no
        /// destination type, which fits because Int16 is signed.
        /// </summary>
        public const Int32 NO_TRANSACTION = 0;
        public const Int16 NO_ORDER_CONTEXT = 0;
        public const Int16 NO_DEST_TYPE = -1;
    }
}
