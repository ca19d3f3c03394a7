/*
 * Builds a name lookup over a properties file. The constructor takes the file path from the
 * XMSC_IC_URL entry of the environment, and ReadBindings parses the whole file once into a
 * Hashtable of string keys and values. Lookup then resolves names against that table through
 * Reference.Lookup and Dereference. The file is read only at construction, so later edits to it
 * are not seen by an existing context.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

using IBM.XMS.Util;

namespace IBM.XMS.Admin
{
    /// <summary>
    /// Initial context over a JMSAdmin .bindings file, named by the file:// URL.
    /// </summary>
    public class FileInitialContext : InitialContext
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(FileInitialContext), "XmsAdmin", "IBM.XMS.XMSAOMessages");

        private Hashtable bindings;

        public FileInitialContext(Hashtable env)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "FileInitialContext");

            this.env = env;
            String url = (String)env[XMSAOConstants.XMSC_IC_URL];
            try
            {
                // Everything after the file URL prefix is taken as the file path. A failure to
                // read or parse the file, including a missing file, surfaces as the XMSException
                // below, with the URL and the original exception attached.
                bindings = ReadBindings(url.Substring(FILE_URL_PREFIX.Length));
            }
            catch (Exception e)
            {
                throw ExceptionHelper.Create(typeof(XMSException),
                                             "FILE_SERVICE_ERROR_XMSAO0101",
                                             new object[] { url }, tc.NLSHelper, this, e);
            }
            finally
            {
                // Runs on both paths, so the exit trace pairs with the entry even when
                // construction fails.
                if (tc.EntryEnabled)
                    Tr.Exit(tc, "FileInitialContext");
            }
        }

        public override object Lookup(String name)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "Lookup", name);

            object o = null;
            // A name with no matching reference gives null, which Lookup returns as is rather than
            // throwing.
            Reference reference = Reference.Lookup(name, bindings);
            if (reference != null)
            {
                // The reference is marked as coming from a file context before it is dereferenced
                // into the object returned.
                reference.InstanceType = Reference.AdminInstanceType.FileContext;
                o = reference.Dereference();
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "Lookup", o);
            return o;
        }

        /// <summary>
        /// Reads a file in the Java properties format that JMSAdmin writes: key=value lines, # comments, \ escapes.
        /// </summary>
        internal static Hashtable ReadBindings(String path)
        {
            Hashtable properties = new Hashtable();
            foreach (String line in File.ReadAllLines(path, Encoding.GetEncoding("ISO-8859-1")))
            {
                String entry = line.TrimStart();
                // Blank lines, and lines whose first non-blank character is # or !, are comments
                // and are skipped.
                if (entry.Length == 0 || entry[0] == '#' || entry[0] == '!')
                    continue;

                StringBuilder text = new StringBuilder();
                String key = null;
                for (int i = 0; i < entry.Length; i++)
                {
                    char c = entry[i];
                    // A backslash takes the next character literally, so an escaped = or : stays
                    // in the key instead of ending it; \t, \n, \r and \f become the matching
                    // control characters.
                    if (c == '\\' && i + 1 < entry.Length)
                    {
                        c = entry[++i];
                        if (c == 'u')
                        {
                            c = (char)Convert.ToInt32(entry.Substring(i + 1, 4), 16);
                            i += 4;
                        }
                        else if ("tnrf".IndexOf(c) >= 0)
                        {
                            c = "\t\n\r\f"["tnrf".IndexOf(c)];
                        }
                        text.Append(c);
                    }
                    else if (key == null && (c == '=' || c == ':'))
                    {
                        key = text.ToString().TrimEnd();
                        text.Length = 0;
                    }
                    else
                    {
                        text.Append(c);
                    }
                }
                // A line with no separator becomes a key with an empty value; a repeated key keeps
                // the value from its last line.
                if (key == null)
                    properties[text.ToString().TrimEnd()] = "";
                else
                    properties[key] = text.ToString().TrimStart();
            }
            return properties;
        }
    }
}
