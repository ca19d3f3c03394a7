/*
 * Builds an exception of a type chosen at run time by reflection, with a message formatted from a
 * key and its inserts by the given NLSHelper. The two shorter Create overloads pass null for the
 * linked exception and the probe id to the full one. Subclasses of XMSException get the message
 * key and a table of the inserts when they have a matching constructor, and their linked exception
 * is set through the LinkedException property. Other types get the linked exception as a
 * constructor argument when they can take one. When a probe id is given, the new exception also
 * goes to FFDCFilter before it is returned.
 */
using System;
using System.Collections;
using System.Reflection;

namespace IBM.XMS.Util
{
    /// <summary>
    /// Builds the exception a caller asks for, with the formatted message text and the linked exception.
    /// </summary>
    public sealed class ExceptionHelper
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(ExceptionHelper), "XmsUtil", "IBM.XMS.CWSICMessages");

        private ExceptionHelper()
        {
        }

        public static Exception Create(Type exceptionType, string msgKey, object[] inserts, NLSHelper nls, object caller)
        {
            return Create(exceptionType, msgKey, inserts, nls, caller, null, null);
        }

        public static Exception Create(Type exceptionType, string msgKey, object[] inserts, NLSHelper nls, object caller, Exception linked)
        {
            return Create(exceptionType, msgKey, inserts, nls, caller, linked, null);
        }

        public static Exception Create(Type exceptionType, string msgKey, object[] inserts, NLSHelper nls, object caller, Exception linked, string probeId)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Create", new object[] { exceptionType, msgKey, inserts, caller, linked, probeId });

            // nls must not be null; with null or empty inserts the message is just the key.
            string message = nls.FormatResString(msgKey, inserts);
            Exception e;

            if (typeof(XMSException).IsAssignableFrom(exceptionType))
            {
                // Preferred constructor: message, message key, two further strings passed as null,
                // and a dictionary of inserts.
                ConstructorInfo ctor = exceptionType.GetConstructor(new Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(IDictionary) });
                if (ctor != null)
                {
                    Hashtable insertTable = new Hashtable();
                    for (int i = 0; inserts != null && i < inserts.Length; i++)
                    {
                        // Inserts are keyed by their index as a string, so inserts {"Q1", 5} give
                        // {"0": "Q1", "1": "5"}; a null insert stays a null value.
                        insertTable[i.ToString()] = inserts[i] == null ? null : inserts[i].ToString();
                    }
                    e = (Exception)ctor.Invoke(new object[] { message, msgKey, null, null, insertTable });
                }
                else if ((ctor = exceptionType.GetConstructor(new Type[] { typeof(string), typeof(string) })) != null)
                {
                    e = (Exception)ctor.Invoke(new object[] { message, msgKey });
                }
                else
                {
                    // Last resort needs a constructor taking one string; Activator throws if the
                    // type has none.
                    e = (Exception)Activator.CreateInstance(exceptionType, new object[] { message });
                }
                ((XMSException)e).LinkedException = linked;
            }
            else
            {
                // For other exception types, the (message, inner) constructor carries the linked
                // exception; without it the linked exception is not attached.
                ConstructorInfo ctor = exceptionType.GetConstructor(new Type[] { typeof(string), typeof(Exception) });
                if (ctor != null)
                {
                    e = (Exception)ctor.Invoke(new object[] { message, linked });
                }
                else
                {
                    e = (Exception)Activator.CreateInstance(exceptionType, new object[] { message });
                }
            }

            // Without a probe id, nothing is recorded for first failure data capture and the
            // exception is only built.
            if (probeId != null)
            {
                FFDCFilter.ProcessException(e, "IBM.XMS.Util.ExceptionHelper.Create", probeId, caller);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "Create", e);
            return e;
        }
    }
}
