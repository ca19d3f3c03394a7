using System;

using IBM.XMS;
using IBM.XMS.Util;

namespace IBM.XMS.Match
{
  /// <summary>
  ///  SI matching does the following:<ul>
  ///<li>It parses selector strings into ISelector objects.
  ///<br>
  ///<li>Given an ISelector, it finds a set of identifiers (properties) 
  /// referenced in the selector, and knows how to bind a PositionMap object that maps
  /// identifiers to their value in a message.
  ///<br>
  ///<li>Given an ISelector, it creates an IMatchSpaceKey object that has a
  /// getIdValue method.  This method returns
  /// the value for any identifier referenced in the selector given
  /// the PositionMap object from a message.
  ///<br>
  ///<li>It provides an IEvalCache object that caches query evaluations. 
  ///This is useful when a query has many components that 
  ///share sub-expressions. These calculations can be cached to avoid
  ///doing all of the calculations. 
  ///<br>
  ///<li>It provides Match Space implementations that are different ways of thinking about a matching query.
  /// That is, it is easy to go from a topic to a selector that matches the topic. 
  /// Also, there are approaches to matching that are based on tries and bit vectors.  These
  /// approaches match simple queries, but cannot match complex queries.
  ///<br>
  ///<li>Given a query selector it creates a test which returns when 
  ///the query matches, or if the selector is simple, it returns the
  ///initial type of the identifier or data field in the selector. 
  ///</ul><p>
  ///
  /// Matching objects are singletons.  Use CreateMatching to get an instance of the singleton.
  /// </summary>
  public abstract class Matching
  {
    /// <summary>
    /// Static field initializers run before the static constructor body, so tc is ready when
    /// CreateFactoryInstance traces.
    /// </summary>
    private static IBM.XMS.Util.TraceComponent tc =
      IBM.XMS.Util.Tr.Register(typeof(Matching),
      MatchSpaceConstants.MSG_GROUP, MatchSpaceConstants.MSG_BUNDLE);

    /// <summary> Singleton instance. Because create only allocates one instance it'd be OK
    /// to set this lazily and not add the overhead of synchronization.
    /// </summary>
    /// <returns>
    /// The matching singleton instance.
    /// </returns>
    public static Matching Instance
    {
      get
      {
        if (tc.EntryEnabled)
          Tr.Entry(tc, "getInstance");
        // A creation failure is recorded once by the static constructor and rethrown on every
        // access. Creation is never retried, so every later call fails the same way.
        if (instance == null)
        {
          // Couldn't create the FactoryFactory (eg client running
          // without shared library) - nothing to do but throw exception
          // to client - XMS method can handle this gracefully.
          throw createException;
        }
        if (tc.EntryEnabled)
          Tr.Exit(tc, "getInstance", "instance=" + instance);
        return instance;
      }
    }

    /// <summary>
    /// Assigned only by CreateFactoryInstance. This initializer, like the one for createException,
    /// runs before the static constructor body, so it cannot overwrite the result.
    /// </summary>
    private static Matching instance = null;

    /// <summary>
    /// Internal, and never assigned in this class. Evaluator and Transformer return null unless
    /// other code in the assembly stores a value.
    /// </summary>
    internal static IEvaluator eval = null;
    internal static ITransformer transformer = null;

    static Matching()
    {
      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "Source info: @(#) 1.4 clients/dotnetclient/src/code/Match/Api/Matching.cs, netClient, nn00");
      }
      // The runtime runs a static constructor once, before the first access to a static member, so
      // this one-time set of instance needs no lock.
      CreateFactoryInstance();
    }

    private static Exception createException = null;

    private static void CreateFactoryInstance()
    {
      if (tc.EntryEnabled)
        Tr.Entry(tc, "CreateFactoryInstance");
      try
      {
        // Type.GetType with a name that is not assembly-qualified searches only the calling
        // assembly and mscorlib, and returns null when the type is not found. CreateInstance then
        // throws ArgumentNullException, which the catch below handles like any other failure. The
        // type needs a public parameterless constructor and must derive from Matching, or the cast
        // throws.
        instance = (Matching) Activator.CreateInstance(Type.GetType(
          MatchSpaceConstants.MATCHING_CLASS_NAME));
      }
      catch (Exception e)
      {
        IBM.XMS.Util.FFDCFilter.ProcessException(e, "IBM.XMS.Match.Matching", "XMS_MATCH_2", MatchSpaceConstants.MATCHING_CLASS_NAME);
        IBM.XMS.Util.Tr.Error(tc, "UNABLE_TO_CREATE_MATCHING_INSTANCE_SIMA007", e);
        // Swallowing the exception keeps the type initializer from failing. A failed initializer
        // would throw TypeInitializationException on every static member, IsSimple included;
        // Instance reports the cause instead.
        createException = e;
      }
      if (tc.EntryEnabled)
        Tr.Exit(tc, "CreateFactoryInstance");
    }

    public static IEvaluator Evaluator
    {
      get { return eval; }
    }

    public static ITransformer Transformer
    {
      get { return transformer; }
    }

    /* Public methods */

    /// <summary> Use this call to create new factory objects from the SI matching
    /// package. 
    /// </summary>
    /// <returns> 
    /// A new empty match space.
    /// </returns>
    public abstract IMatchSpace CreateMatchSpace(Identifier rootId,
      bool enableCacheing);

    /// <summary>Create an evaluation cache.
    /// </summary>
    /// <returns> 
    /// Returns a new IEvalCache object for the query engine.
    /// </returns>
    public abstract IEvalCache CreateEvalCache();

    /// <summary> Reuse the supplied parser (or create a new one if reuse is passed as null) 
    /// but initialized with a full, parameterized match selector string.
    /// </summary>
    /// <param name="reuse">
    /// may be a MatchParser instance. If supplied, the MatchParser
    /// instance is reused after the ReInit method has been called to resuse the memory allocated by 
    /// the MatchParser object.
    /// </param>
    /// <param name="selector">
    /// A string containing a full, parameterized selector.
    /// </param>
    /// <param name="strict">
    /// true if strict evaluation of the parameterized selector should
    /// be checked. (Strictly speaking, this is not used by the match space
    /// implementations we've built, so it doesn't really matter what value you
    /// pass here.)
    /// </param>
    public abstract MatchParser PrimeMatchParser(MatchParser reuse, System.String selector, bool strict);

    public abstract IPositionAssigner CreatePositionAssigner();

    public abstract IResolver CreateMinimalResolver();

    public abstract IConjunction CreateConjunction();

    public abstract IConjunction CreateConjunction(ISelector sel);

    public abstract IConjunction CreateConjunction(ISimpleTest test);

    public abstract ILiteral CreateLiteral(System.Object obj);

    /**
     * Create a unary operator on an selector. The operator is int that must be a valid SelectorConstants operator.
     * The return value is a selector.
     * @param op one of the unary operator types in SelectorConstants class.
     * @param operand a selector for left hand size of the operator. 
     * @return a selector reprsenting a unary operator expression.
     * 
     */
    public abstract IOperator CreateOperator(int op, ISelector operand);

    /**
     * Create a binary operator on two selectors. The operator is int that must be a valid SelectorConstants operator.
     * The return value is a selector.
     * @param op one of the binary operator types in SelectorConstants class.
     * @param operand1 a selector for left hand side of the operator.  
     * @param operand2 a selector for right hand side of the operator. 
     * @return a selector representing a binary operator expression.
     * @throw TypeConversionMatchingException if evaluation of the operand types 
     * generates an inpossible conversion.
     * 
     */
    public abstract IOperator CreateOperator(int op, ISelector op1, ISelector op2);

    /**
     * A LIKE operator performs pattern matching on a string.
     * @param ar  a selector expression on an object.
     * @param pattern  a selector pattern to match.
     * @return 
     * @throw TypeConversionMatchingException if the ar doesn't evaluate to a String.
     **/

    public abstract IOperator CreateLikeOperator(ISelector ar, System.String pattern,
      bool escaped, char escape);

    /**
     * A topic operator performs pattern matching specifically on a topic. Using a
     * specific LIKE operator for topics allows some optimisations to be performed as there
     * are some differences in the wildcarding behaviour (see JMS specifications).
     * @param ar  a selector expression on an object.
     * @param pattern  a topic pattern to match.
     */
    public abstract IOperator CreateTopicLikeOperator(ISelector ar, System.String pattern);

    /**
     * Create an Identifier for the supplied string
     * @param name valid identifier string.
     * @return Identifier
     */
    public abstract Identifier CreateIdentifier(System.String name);

    /// <summary>
    /// True only when the selector references exactly one identifier; zero or several return false.
    /// A null selector throws NullReferenceException.
    /// </summary>
    public static bool IsSimple(ISelector sel)
    {
      return sel.NumIds == 1;
    }
  }
}
