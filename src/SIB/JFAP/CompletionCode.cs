/*
 * Names short completion codes with explicit values. The numbering skips 17, 18, 21 and 26 to 28,
 * so a value cannot be inferred from a member's position.
 */
namespace IBM.XMS.SIB.JFAP
{
    /// <summary>
    /// The short base type lets a short value be cast straight to a member; a value with no member
    /// still casts but matches no name.
    /// </summary>
    internal enum CompletionCode : short
    {
        NoException = 0,
        Exception = 1,
        IncorrectCallException = 2,
        InvalidDestinationPrefixException = 3,
        DiscriminatorSyntaxException = 4,
        SelectorSyntaxException = 5,
        InsufficientDataForFactoryTypeException = 6,
        AuthenticationException = 7,
        NotPossibleInCurrentConfigurationException = 8,
        NotAuthorizedException = 9,
        SessionUnavailableException = 10,
        SessionDroppedException = 11,
        DurableSubscriptionAlreadyExistsException = 12,
        DurableSubscriptionMismatchException = 13,
        DurableSubscriptionNotFoundException = 14,
        ConnectionUnavailableException = 15,
        ConnectionDroppedException = 16,
        DestinationLockedException = 19,
        TemporaryDestinationNotFoundException = 20,
        ResourceException = 22,
        LimitExceededException = 23,
        ConnectionLostException = 24,
        RollbackException = 25,
        ErrorException = 29
    }
}
