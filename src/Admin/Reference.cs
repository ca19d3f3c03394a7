/*
 * Describes an administered object as a class name plus a table of string properties and turns it
 * into a live object. The table is built from LDAP reference addresses, from a JNDI-style property
 * table (Lookup) or from a decoded web service map. Every construction path runs
 * RegisterFactories, which fills a shared static list of factory types once. Dereference calls
 * each factory's static GetObject(Reference) in list order and keeps or combines the results. For
 * COS naming, the WMQ factory first gets its properties rewritten by GetWMQAdminObject, which uses
 * the two Parse helpers to turn decoded property names into short keys.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Reflection;

using System.Diagnostics;

using IBM.XMS.Util;

namespace IBM.XMS.Admin
{
	/// <summary>
	/// Internal reference class to retrieve administered objects
	/// </summary>
	public class Reference
	{
        private static TraceComponent tc = Tr.Register(typeof(Reference), "XmsAdmin", "IBM.XMS.XMSAOMessages");

        /// <summary>
        /// Types of initial context instance, used to control lookup
        /// and dereference operations
        /// </summary>
        internal enum AdminInstanceType
        {
            /// <summary>
            /// Numbering starts at 1, so the default 0 of instanceType matches no member until a
            /// context sets one.
            /// </summary>
            FileContext = 1,
            LdapContext,
            CosnamingContext
        }

        /// <summary>
        /// Fully qualified class name of the administered object.
        /// </summary>
        private string className;

        /// <summary>
        /// Set by the creating context; only CosnamingContext changes Dereference behaviour.
        /// </summary>
        private AdminInstanceType instanceType;

        /// <summary>
        /// Key-value pairs the factories read via Properties; replaced wholesale by the Hashtable
        /// constructor and, for COS naming, by Dereference.
        /// </summary>
        private Hashtable properties = new Hashtable();

        /// <summary>
        /// Shared by all instances and filled on first construction or Lookup; Dereference iterates
        /// it, so it must be set before Dereference runs.
        /// </summary>
        private static Type[] registeredFactories;
        
        /// <summary>
        /// Used only by Lookup, which fills properties itself and then calls RegisterFactories.
        /// </summary>
        private Reference(string className)
        {
            this.className = className;
        }

        internal Reference(string className, ArrayList javaRefProps)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Reference");
            
            this.className = className;

            for (int i = 0;
                i < javaRefProps.Count;
                i++)
            {
                string refProp = (string)javaRefProps[i];

                // The split has a limit of four, so "a#b#QU#Q1" gives key "QU" and value "Q1", and
                // any further '#' stays inside the value; the first two parts are ignored.
                string[] components = refProp.Split(new Char[] { '#' }, 4);

                if (components.Length != 4)
                {
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "Ignoring property", refProp);
                    continue;
                }

                // Hashtable.Add throws ArgumentException if two addresses carry the same key.
                properties.Add(components[2],
                               components[3]);
            }

            RegisterFactories();

            if (tc.DebugEnabled) {
                Tr.Debug(tc, "className: " + className);
                foreach (DictionaryEntry p in properties)
                {
                    Tr.Debug(tc, "Prop: " + (string)p.Key + " = " + (string)p.Value);
                }
            }
            if (tc.EntryEnabled) Tr.Exit(tc, "Reference");
        }

        internal Reference(String className, Hashtable properties)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Reference");

            this.className = className;
            // The caller's table is kept, not copied, so later changes by either side are shared.
            this.properties = properties;

            RegisterFactories();

            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "className: " + className);
                foreach (DictionaryEntry p in properties)
                {
                    Tr.Debug(tc, "Prop: " + p.Key + " = " + p.Value);
                }
            }
            if (tc.EntryEnabled) Tr.Exit(tc, "Reference");
        }

        private static void RegisterFactories()
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "RegisterFactories");

            // The list is filled only once; later calls just trace.
            if (registeredFactories == null)
            {
                Type wmqFactoryType = typeof(IBM.XMS.Client.Impl.WmqFactoryFactoryImpl);
                Type wpmFactoryType = typeof(IBM.XMS.Impl.WpmFactoryFactoryImpl);
                Type advFactoryType = typeof(IBM.XMS.Impl.WmqiFactoryFactoryImpl);
                if (wmqFactoryType != null &&
                    wpmFactoryType != null &&
                    advFactoryType != null)
                {
                    // Order matters: Dereference tries the WPM factory first, then WMQI, then WMQ,
                    // and the first non-null result has priority.
                    registeredFactories = new Type[3];
                    registeredFactories[0] = wpmFactoryType;
                    registeredFactories[1] = advFactoryType;
                    registeredFactories[2] = wmqFactoryType;
                }
                else
                {
                    registeredFactories = new Type[0];
                }
            }
            if (tc.EntryEnabled) Tr.Exit(tc, "RegisterFactories");
        }

        public static Reference Lookup(string name, Hashtable jndiProps)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Lookup");

            // Keys follow a name/ClassName, name/RefAddr/N/Type, /Encoding and /Content layout;
            // with no class name entry the name is unknown and null is returned.
            string className = (string)jndiProps[name + "/ClassName"];

            if (className == null)
                return null;

            Reference reference = new Reference(className);

            string refAddrPrefix = name + "/RefAddr/";

            foreach (string key in jndiProps.Keys)
            {
                if (key.StartsWith(refAddrPrefix))
                {
                    string keyTail = key.Substring(refAddrPrefix.Length);

                    // For a key "cf/RefAddr/0/Type" the tail "0/Type" splits into "0" and "Type";
                    // the Encoding and Content keys of the same address are read directly below
                    // rather than matched here.
                    String[] keyComponents = keyTail.Split('/');
                    if (keyComponents.Length == 2) 
                    {
                        //We're interested in /Type attributes
                        if (keyComponents[1] == "Type")
                        {
                            // A non-numeric index makes Convert.ToInt32 throw FormatException out
                            // of Lookup.
                            int pos = Convert.ToInt32(keyComponents[0]);

                            string encoding = (string)jndiProps[refAddrPrefix + pos + "/Encoding"];
                            string content = (string)jndiProps[refAddrPrefix + pos + "/Content"];

                            // Add in a little core of robustness - the spec doesn't say anything about whitespace,
                            // but it's not unreasonable for it appear if someone is manully editing the file.
                            if (encoding != null) encoding = encoding.Trim();
                            if (content != null) content = content.Trim();

                            // Only the String encoding is supported
                            if (encoding != null && encoding != "String")
                            {
                                               // A missing encoding is accepted as String; any
                                               // other value aborts the whole lookup with
                                               // NotSupportedException.
                                               throw ExceptionHelper.Create(typeof(System.NotSupportedException),
                                                            "ENCODING_NOT_SUPPORTED_XMSAO0160",
                                                            new object[] {encoding, name},
                                                            tc.NLSHelper, null, null, "XMS_ADMIN_1");
                            }

                            string propValue = (string)jndiProps[key];

                            if (propValue != null)
                            {
                                propValue = propValue.Trim();
                                // The Type entry's value is the property name and Content is its
                                // value, so Type "QU" with Content "Q1" sets properties["QU"] =
                                // "Q1"; a missing Content stores null, and a repeated name
                                // overwrites.
                                reference.properties[propValue] = content;
                            }
                        }
                    }
                }
            }

            RegisterFactories();

            if (tc.EntryEnabled) Tr.Exit(tc, "Lookup");

            return reference;
        }

        public object Dereference()
        {
            object o = null;

            if (tc.EntryEnabled) Tr.Entry(tc, "Dereference");

            try
            {

                // The loop stops after the second non-null result, so at most two factory objects
                // are combined.
                foreach (Type registeredFactory in registeredFactories)
                {
                    // Each factory must expose a public static GetObject(Reference); one without
                    // it aborts dereferencing with NotSupportedException, even if an earlier
                    // factory already produced an object.
                    MethodInfo method = registeredFactory.GetMethod("GetObject", new Type[] { typeof(Reference) });

                    if (method == null)
                        throw ExceptionHelper.Create(typeof(NotSupportedException),
                                                     "BAD_CLASS_REFERENCE_XMSAO0161",
                                                     new object[] { className },
                                                     tc.NLSHelper, this, null, "XMS_ADMIN_10");

                    if (instanceType == AdminInstanceType.CosnamingContext
                        && registeredFactory.Name.Equals("WmqFactoryFactoryImpl"))
                    {
                        // The rewritten table replaces properties on this Reference, so it is what
                        // this factory and Properties see from here on.
                        properties = GetWMQAdminObject(properties);
                    }

                    // Invoked with a null target because GetObject is static; a factory that does
                    // not recognise the reference returns null and the next one is tried.
                    object tmpObject = method.Invoke(null, new Object[] { this });

                    if (tmpObject == null)
                    {
                        continue;
                    }

                    // The first result wins, but if a second arrives and either is an
                    // ISyncDestination, that one becomes the result and holds the other as its
                    // synchronised destination; the IDestination cast throws InvalidCastException
                    // if the other is not a destination, and otherwise the second is dropped.
                    if (o == null)
                    {
                        o = tmpObject;
                    }
                    else if (o is ISyncDestination)
                    {
                        if (tc.DebugEnabled)
                            Tr.Debug(tc, "Multiple classes returned, wrapping second in first");
                        ((ISyncDestination)o).SynchronisedDestination = (IDestination)tmpObject;
                        break;
                    }
                    else if (tmpObject is ISyncDestination)
                    {
                        if (tc.DebugEnabled)
                            Tr.Debug(tc, "Multiple classes returned, wrapping first in second");
                        ((ISyncDestination)tmpObject).SynchronisedDestination = (IDestination)o;
                        o = tmpObject;
                        break;
                    }
                    else
                    {
                        if (tc.DebugEnabled)
                            Tr.Debug(tc, "Multiple classes returned, using first");
                        break;
                    }
                }
            }
            finally
            {
                if (tc.EntryEnabled) Tr.Exit(tc, "Dereference");
            }
            // Null when no factory recognised the reference.
            return o;
        }

        public string ClassName
        {
            get { return className; }
        }

        public Hashtable Properties
        {
            get
            {
                return properties;
            }
        }

        internal AdminInstanceType InstanceType
        {
            get { return instanceType; }
            set { instanceType = value; }
        }

        /// <summary>
        /// The map is scanned in hash order, and the first key named managedconnectionfactory,
        /// queuename or topicname (any case) decides the result; with none of them an empty table
        /// is returned.
        /// </summary>
        public static Hashtable GetWMQAdminObject(IDictionary decodedMap)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "GetWMQAdminObject");
            
            Hashtable ht = new Hashtable();

            IDictionaryEnumerator valEnum = decodedMap.GetEnumerator();

            while (valEnum.MoveNext())
            {
                string valKey = (string)valEnum.Key;
                string decodedVal = (string)valEnum.Value;

                try
                {
                    if(valKey != null && valKey.ToLower().Equals("managedconnectionfactory"))
                    {
                        // A connection factory is encoded in this one string value, while a
                        // destination is parsed from the whole map.
                        ht = ParseDecodedConnectionFactory(decodedVal);
                        break;
                    }
                    else if(valKey != null && (valKey.ToLower().Equals("queuename") 
                        || valKey.ToLower().Equals("topicname")))
                    {
                        ht = ParseDecodedDestination(decodedMap);
                        break;
                    }
                }
                catch (Exception e)
                {
                    // A parse failure is only traced and scanning continues with the next key, so
                    // a bad value can give an empty result instead of an error.
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "GetWMQAdminObject: Error decoding string to object: " + e.ToString());
                }
            }
            if (tc.EntryEnabled)
                Tr.Exit(tc, "GetWMQAdminObject");

            return ht;
        }

        public static Hashtable ParseDecodedConnectionFactory(string encodedVal)
        {
            Hashtable ht = new Hashtable();

            string[] propKeypair = null;

            // Without "properties" in the text an empty table is returned.
            if (encodedVal.Contains("properties"))
            {
                int startIndex = encodedVal.IndexOf('{');
                int endIndex = encodedVal.IndexOf('}');

                // Takes the text between the first '{' and the first '}', so "x properties {a=1,
                // b=2}" yields "a=1, b=2".
                string stripped = encodedVal.Substring(startIndex + 1, endIndex - startIndex - 1);

                Regex newProp = new Regex(", ");
                // Pairs are separated by a comma followed by a space; a comma inside a value
                // without the space stays in that value.
                propKeypair = newProp.Split(stripped);


                if (propKeypair != null)
                {
                    for (int i = 0; i != propKeypair.Length; i++)
                    {
                        Regex keypairRegex = new Regex("=");
                        // An entry with no '=' leaves one element, and reading keypairs[1] throws
                        // IndexOutOfRangeException, caught by GetWMQAdminObject; with a second '='
                        // only the text between the first and second is kept as value.
                        string[] keypairs = keypairRegex.Split(propKeypair[i]);
                        string key = keypairs[0];
                        string val = keypairs[1];

                        if (key != null)
                        {
                            if (val == null)
                            {
                                val = "";
                            }
                            // Keys and values are trimmed; a repeated key makes Add throw
                            // ArgumentException.
                            ht.Add(key.Trim(), val.Trim());
                        }
                    }
                }
            }
            return ht;
        }

        public static Hashtable ParseDecodedDestination(IDictionary decodedMap)
        {
            Hashtable ht = new Hashtable();

            IDictionaryEnumerator valEnum = decodedMap.GetEnumerator();

            while (valEnum.MoveNext())
            {
                string valKey = (string)valEnum.Key;
                string decodedVal = (string)valEnum.Value;

                // Matching is case-sensitive and keys not listed are dropped, so queueName itself
                // never reaches the result; the destination name comes from baseQueueName or
                // baseTopicName.
                switch (valKey)
                {
                    case "targetClient":
                        ht.Add("TCM", decodedVal);
                        break;
                    case "failIfQuiesce":
                        ht.Add("FIQ", decodedVal);
                        break;
                    case "CCSID":
                        ht.Add("CCSID", decodedVal);
                        break;
                    case "encoding":
                        ht.Add("ENC", decodedVal);
                        break;
                    case "expiry":
                        ht.Add("EXP", decodedVal);
                        break;
                    case "priority":
                        ht.Add("PRI", decodedVal);
                        break;
                    case "persistence":
                        ht.Add("PER", decodedVal);
                        break;
                    // Both names map to QU, so a map holding both makes Add throw
                    // ArgumentException.
                    case "baseQueueName":
                    case "baseTopicName":
                        ht.Add("QU", decodedVal);
                        break;
                    case "baseQueueManagerName":
                        ht.Add("BQM", decodedVal);
                        break;
                    case "brokerDurSubQueue":
                        ht.Add("BDSUB", decodedVal);
                        break;
                    case "brokerPubQueue":
                        ht.Add("BPUB", decodedVal);
                        break;
                    case "brokerVersion":
                        ht.Add("BVER", decodedVal);
                        break;
                    case "brokerPubQueueManager":
                        ht.Add("BPQM", decodedVal);
                        break;
                }
            }
            return ht;
        }
    }
}
