namespace IBM.XMS.WMQI
{
	/// <summary>
	/// This class contains the WMQI Subscription mode constants
	/// </summary>
    internal enum SubscriptionMode
    {
        /// <summary> Types of non durable or durable subscription mode </summary>
        BestEffort = 1,
        JmsCompliant = 2,
        Guaranteed = 3,
        Durable = 4,
        /// <summary>
        /// NonDurable and Default both alias JmsCompliant (2), so all three compare equal.
        /// </summary>
        NonDurable = JmsCompliant,
        Default = JmsCompliant
    }
}
