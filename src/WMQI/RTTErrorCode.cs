namespace IBM.XMS.WMQI
{
    /// <summary>
    /// All values are negative and explicit, with gaps at -6 and from -8 to -14; no member is 0, so
    /// default(RTTErrorCode) matches none.
    /// </summary>
    internal enum RTTErrorCode 
    {
	    /* Error Code for errorConnectionDropped */
	    ErrorConnectionDropped = -5,

	    /* Error code for Authorization failure on subscription */
	    ErrorSubscribeNotAuthorized  = -7,

	    /* Error code for invalid Subject syntax */
	    ErrorInvalidSubjectSyntax	 = -15,

	    /* Error code for invalid query syntax */
	    ErrorInvalidQuerySyntax		= -16,

	    /* Error code for Invalid Subscription Mode */
	    ErrorInvalidSubscriptionMode	= -17,

	    /* Error code for any general security policy error */
	    ErrorSecurityGeneral			= -18,

	    /* Error code Temporary Problem on Duarable Service */
	    ErrorDurableServiceTempUnavailable = -19,

	    /* Error code Invalid ReconnId */
	    ErrorInvalidReconnId			= -20,

	    /* Error code Problem on Persisten File System */
	    ErrorPFSProblem					= -21,

	    /* Error code Invalid Client Id */
	    ErrorInvalidCPId				= -22,

	    /* Duplicate Client Id */
	    ErrorDuplicateCPId				= -23,

	    /* Error code for Illegal Client State */
	    ErrorIllegalState				= -24,

	    /* Error code Durable Subscription does not exist */
	    ErrorDSNotExist					= -25,

	    /* Error code No Match Space */
	    ErrorNoMatchSpace				= -26,

	    /* Error code No Durable Subscription */
	    ErrorNoDurableSubs				= -27,

	    /* Error code  Broker Error */
	    ErrorBrokerError				= -28,

	    /* Error Topic not a valid JMS Topic string */
	    ErrorNonJMSTopic				= -29,

            /// <summary>
            /// Values must stay distinct, because a duplicate would make two codes compare equal.
            /// </summary>
            ErrorConnectionMonitorTimeout = -30
    }
}
