using System;
using System.IO;
using System.Collections;
using System.Threading;
using System.Xml;
using System.Configuration;

namespace IBM.XMS.Util
{
    /// <summary>
    /// Simple ConfigurationManager-type class.
    /// </summary>
    public class ConfigMgr
    {
        #region Private Data

        private static String configFileName_ = null;
        private static String sectionHandlerAssemblyName_ = null;
        private static FileSystemWatcher fsw_ = null;
        private static DateTime configFileLastChange_;
        private static ArrayList registeredDelegates = new ArrayList();
        private static XmlDocument xml_ = null;
        private static Hashtable sectionDataCache_ = new Hashtable();
        /// <summary>
        /// Readers hold the reader lock while using xml_. A reload takes the writer lock so the
        /// document swap and the cache clear happen together.
        /// </summary>
        private static ReaderWriterLock xmlRWLock_ = new ReaderWriterLock();
        
        #endregion

        #region Private Methods

        /// <summary>
        /// Returns null when the section is absent or cannot be built. Only Hashtable and
        /// NameValueCollection sections are read; any other type throws NotSupportedException.
        /// </summary>
        private static string ReadValue(string sectionName, string valueName)
        {
            object s = GetConfig(sectionName);
            if (s != null)
            {
                if (s is Hashtable) return (string) ((Hashtable) s)[valueName];
                if (s is System.Collections.Specialized.NameValueCollection) return ((System.Collections.Specialized.NameValueCollection) s)[valueName];
                throw new NotSupportedException("Configuration type not supported: " + s.GetType());
            }

            return null;
        }

        #endregion

        // Read a value as a string
        public static string ReadString(string sectionName, string valueName)
        {
            return ReadString(sectionName, valueName, null);
        }

        // Read a value as a string
        public static string ReadString(string sectionName, string valueName, string defaultValue)
        {
            try
            {
                string valueString = ReadValue(sectionName, valueName);
                return (valueString == null ? defaultValue : valueString);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        // Read a value as a long 64 bit integer
        public static Int64 ReadInt64(string sectionName, string valueName)
        {
            // Convert.ToInt64 returns 0 for a null string, so a missing value reads as 0 here.
            // Text that is not a number throws.
            return Convert.ToInt64(ReadValue(sectionName, valueName), 10);
        }

        // Read a value as a long 64 bit integer
        public static Int64 ReadInt64(string sectionName, string valueName, Int64 defaultValue)
        {
            try
            {
                string s = ReadValue(sectionName, valueName);
                return (s == null ? defaultValue : Convert.ToInt64(s, 10));
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        // Read a value as a long 64bit decimal integer in a specified range (exclusive)
        public static Int64 ReadInt64InRange(string sectionName, string valueName, Int64 min, Int64 max, Int64 defaultValue)
        {
            Int64 value = ReadInt64(sectionName, valueName, defaultValue);
            return (value >= min && value < max ? value : defaultValue);
        }

        // Read a value as a long 64bit decimal integer in a specified range (inclusive)
        public static Int64 ReadInt64InRangeInclusive(string sectionName, string valueName, Int64 min, Int64 max, Int64 defaultValue)
        {
            Int64 value = ReadInt64(sectionName, valueName, defaultValue);
            return (value >= min && value <= max ? value : defaultValue);
        }

        // Read a value as a long 64bit decimal integer greater than the comparand
        public static Int64 ReadInt64GreaterThan(string sectionName, string valueName, Int64 comparand, Int64 defaultValue)
        {
            Int64 value = ReadInt64(sectionName, valueName, defaultValue);
            return (value > comparand ? value : defaultValue);
        }

        // Read a value as a long 64bit decimal integer greater than or equal to the comparand
        public static Int64 ReadInt64GreaterThanOrEqualTo(string sectionName, string valueName, Int64 comparand, Int64 defaultValue)
        {
            Int64 value = ReadInt64(sectionName, valueName, defaultValue);
            return (value >= comparand ? value : defaultValue);
        }

        // Read a value as a long 64bit decimal integer less than the comparand
        public static Int64 ReadInt64LessThan(string sectionName, string valueName, Int64 comparand, Int64 defaultValue)
        {
            Int64 value = ReadInt64(sectionName, valueName, defaultValue);
            return (value < comparand ? value : defaultValue);
        }

        // Read a value as a long 64bit decimal integer less than or equal to the comparand
        public static Int64 ReadInt64LessThanOrEqualTo(string sectionName, string valueName, Int64 comparand, Int64 defaultValue)
        {
            Int64 value = ReadInt64(sectionName, valueName, defaultValue);
            return (value <= comparand ? value : defaultValue);
        }

        // Read a value as a long 64bit decimal integer not equal to the comparand
        public static Int64 ReadInt64NotEqualTo(string sectionName, string valueName, Int64 comparand, Int64 defaultValue)
        {
            Int64 value = ReadInt64(sectionName, valueName, defaultValue);
            return (value != comparand ? value : defaultValue);
        }

        // Read a value as a decimal integer
        public static Int32 ReadInt32(string sectionName, string valueName)
        {
            // A missing value reads as 0, because Convert.ToInt32 returns 0 for a null string.
            return Convert.ToInt32(ReadValue(sectionName, valueName), 10);
        }

        // Read a value as a decimal integer
        public static Int32 ReadInt32(string sectionName, string valueName, Int32 defaultValue)
        {
            try
            {
                string s = ReadValue(sectionName, valueName);
                return (s == null ? defaultValue : Convert.ToInt32(s, 10));
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        // Read a value as a 32bit decimal integer in a specified range (exclusive)
        public static Int32 ReadInt32InRange(string sectionName, string valueName, Int32 min, Int32 max, Int32 defaultValue)
        {
            Int32 value = ReadInt32(sectionName, valueName, defaultValue);
            return (value >= min && value < max ? value : defaultValue);
        }

        // Read a value as a 32bit decimal integer in a specified range (inclusive)
        public static Int32 ReadInt32InRangeInclusive(string sectionName, string valueName, Int32 min, Int32 max, Int32 defaultValue)
        {
            Int32 value = ReadInt32(sectionName, valueName, defaultValue);
            return (value >= min && value <= max ? value : defaultValue);
        }

        // Read a value as a 32bit decimal integer greater than the comparand
        public static Int32 ReadInt32GreaterThan(string sectionName, string valueName, Int32 comparand, Int32 defaultValue)
        {
            Int32 value = ReadInt32(sectionName, valueName, defaultValue);
            return (value > comparand ? value : defaultValue);
        }

        // Read a value as a 32bit decimal integer greater than or equal to the comparand
        public static Int32 ReadInt32GreaterThanOrEqualTo(string sectionName, string valueName, Int32 comparand, Int32 defaultValue)
        {
            Int32 value = ReadInt32(sectionName, valueName, defaultValue);
            return (value >= comparand ? value : defaultValue);
        }

        // Read a value as a 32bit decimal integer less than the comparand
        public static Int32 ReadInt32Less(string sectionName, string valueName, Int32 comparand, Int32 defaultValue)
        {
            Int32 value = ReadInt32(sectionName, valueName, defaultValue);
            return (value < comparand ? value : defaultValue);
        }

        // Read a value as a 32bit decimal integer less than or equal to the comparand
        public static Int32 ReadInt32LessThanOrEqualTo(string sectionName, string valueName, Int32 comparand, Int32 defaultValue)
        {
            Int32 value = ReadInt32(sectionName, valueName, defaultValue);
            return (value <= comparand ? value : defaultValue);
        }

        // Read a value as a 32bit decimal integer not equal to the comparand
        public static Int32 ReadInt32NotEqualTo(string sectionName, string valueName, Int32 comparand, Int32 defaultValue)
        {
            Int32 value = ReadInt32(sectionName, valueName, defaultValue);
            return (value != comparand ? value : defaultValue);
        }

        // Read a value as a 16 bit integer
        public static Int16 ReadInt16(string sectionName, string valueName)
        {
            // A missing value reads as 0, because Convert.ToInt16 returns 0 for a null string.
            return Convert.ToInt16(ReadValue(sectionName, valueName), 10);
        }

        // Read a value as a 16 bit integer
        public static Int16 ReadInt16(string sectionName, string valueName, Int16 defaultValue)
        {
            try
            {
                string valueString = ReadValue(sectionName, valueName);
                return (valueString == null ? defaultValue : Convert.ToInt16(valueString, 10));
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        // Read a value as a 16bit decimal integer in a specified range (exclusive)
        public static Int16 ReadInt16InRange(string sectionName, string valueName, Int16 min, Int16 max, Int16 defaultValue)
        {
            Int16 value = ReadInt16(sectionName, valueName, defaultValue);
            return (value >= min && value < max ? value : defaultValue);
        }

        // Read a value as a 16bit decimal integer in a specified range (inclusive)
        public static Int16 ReadInt16InRangeInclusive(string sectionName, string valueName, Int16 min, Int16 max, Int16 defaultValue)
        {
            Int16 value = ReadInt16(sectionName, valueName, defaultValue);
            return (value >= min && value <= max ? value : defaultValue);
        }

        // Read a value as a 16bit decimal integer greater than the comparand
        public static Int32 ReadInt16GreaterThan(string sectionName, string valueName, Int16 comparand, Int16 defaultValue)
        {
            Int16 value = ReadInt16(sectionName, valueName, defaultValue);
            return (value > comparand ? value : defaultValue);
        }

        // Read a value as a 16bit decimal integer greater than or equal to the comparand
        public static Int16 ReadInt16GreaterThanOrEqualTo(string sectionName, string valueName, Int16 comparand, Int16 defaultValue)
        {
            Int16 value = ReadInt16(sectionName, valueName, defaultValue);
            return (value >= comparand ? value : defaultValue);
        }

        // Read a value as a 16bit decimal integer less than the comparand
        public static Int16 ReadInt16Less(string sectionName, string valueName, Int16 comparand, Int16 defaultValue)
        {
            Int16 value = ReadInt16(sectionName, valueName, defaultValue);
            return (value < comparand ? value : defaultValue);
        }

        // Read a value as a 16bit decimal integer less than or equal to the comparand
        public static Int16 ReadInt16LessThanOrEqualTo(string sectionName, string valueName, Int16 comparand, Int16 defaultValue)
        {
            Int16 value = ReadInt16(sectionName, valueName, defaultValue);
            return (value <= comparand ? value : defaultValue);
        }

        // Read a value as a 16bit decimal integer not equal to the comparand
        public static Int16 ReadInt16NotEqualTo(string sectionName, string valueName, Int16 comparand, Int16 defaultValue)
        {
            Int16 value = ReadInt16(sectionName, valueName, defaultValue);
            return (value != comparand ? value : defaultValue);
        }

        // Read a value as a boolean
        public static bool ReadBoolean(string sectionName, string valueName)
        {
            // A missing value reads as false. Other text must be "true" or "false" in any case, or
            // FormatException is thrown.
            return Convert.ToBoolean(ReadValue(sectionName, valueName));
        }

        // Read a value as a boolean
        public static bool ReadBoolean(string sectionName, string valueName, bool defaultValue)
        {
            // Only a missing value falls back to defaultValue; text that does not parse throws.
            string valueString = ReadValue(sectionName, valueName);
            return (valueString == null ? defaultValue : Convert.ToBoolean(valueString));
        }

        // Read a value as a single precision number
        public static float ReadDecimal(string sectionName, string valueName)
        {
            return Convert.ToSingle(ReadValue(sectionName, valueName));
        }

        // Read a value as a double
        public static double ReadDouble(string sectionName, string valueName)
        {
            return Convert.ToDouble(ReadValue(sectionName, valueName));
        }

        // Read a value as a double
        public static double ReadDouble(string sectionName, string valueName, double defaultValue)
        {
            string valueString = ReadValue(sectionName, valueName);
            return (valueString == null ? defaultValue : Convert.ToDouble(valueString));
        }

        // Read a value as a hexidecimal uint32
        public static uint ReadHexUint32(string sectionName, string valueName)
        {
            return Convert.ToUInt32(ReadValue(sectionName, valueName), 16);
        }

        // Read a value as a hexidecimal uint64
        public static UInt64 ReadHexUint64(string sectionName, string valueName)
        {
            return Convert.ToUInt64(ReadValue(sectionName, valueName), 16);
        }

        /// <summary>
        /// Any failure here leaves change watching off. If the file could not be parsed, xml_ stays
        /// null, every lookup returns null, and the readers with defaults return their defaults.
        /// </summary>
        static ConfigMgr()
        {
            // Get the name of our configuration file.
            try
            {
                configFileName_ = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;

                // We need to get the name of the assembly that supplies the
                // built-in section handlers, to construct fully qualified type names.
                // Use the SingleTagSectionHandler class as a guinea pig.
                SingleTagSectionHandler sth = new SingleTagSectionHandler();
                sectionHandlerAssemblyName_ = sth.GetType().Assembly.FullName;

                LoadXmlConfigDocument(configFileName_);

                // We have loaded the initial XML document.  Now we watch
                // for any changes.

                // Determine our initial timestamp.
                FileInfo fileInfo = new FileInfo(configFileName_);
                // Baseline write time used to drop the duplicate events the watcher raises for one
                // change.
                configFileLastChange_ = fileInfo.LastWriteTime;

                // Set up our monitoring of config changes.
                fsw_ = new FileSystemWatcher();

                // Watch our file
                fsw_.Path = Path.GetDirectoryName(configFileName_);
                fsw_.Filter = Path.GetFileName(configFileName_);
                // FileName is watched as well, so a file that is replaced, created or renamed into
                // place still triggers a reload.
                fsw_.NotifyFilter = (NotifyFilters.LastWrite | NotifyFilters.FileName);

                // Hook the events
                fsw_.Changed += new FileSystemEventHandler(OnConfigFileChanged);
                fsw_.Created += new FileSystemEventHandler(OnConfigFileChanged);
                fsw_.Deleted += new FileSystemEventHandler(OnConfigFileChanged);
                fsw_.Renamed += new RenamedEventHandler(OnConfigFileRenamed);
                fsw_.EnableRaisingEvents = true;
            }
            catch
            {
                // Best effort - simply do not enable configuration change processing.
            }
        }

        /// <summary>
        /// A null delegate is ignored. Delegates are never removed and run after each reload, on
        /// the thread that raised the watcher event.
        /// </summary>
        public static void RegisterOnChangeNotification(ConfigFileChangeDelegate method)
        {
            if (method != null) lock (registeredDelegates) registeredDelegates.Add(method);
        }

        /// <summary>
        /// Returns null for a null or empty name, when no document is loaded, or when finding or
        /// running the section handler throws, because those errors are swallowed. A null result is
        /// not distinguished from an uncached one, so it is computed again on every call.
        /// </summary>
        public static Object GetConfig(string sectionName)
        {
            Object section = null;

            if (sectionName == null || sectionName == "") return null;

            xmlRWLock_.AcquireReaderLock(-1);
            try
            {
                if (xml_ == null) return null;

                // Several threads can hold the reader lock at once, so the cache store takes its
                // own lock. Two threads may build the same section; the later store wins.
                section = sectionDataCache_[sectionName];
                if (section == null)
                {
                    IConfigurationSectionHandler secHandler = CreateSectionHandlerClass(GetXmlSectionHandlerClassName(xml_, sectionName));
                    section = GetXmlSectionData(xml_, sectionName, secHandler);
                    lock (sectionDataCache_) sectionDataCache_[sectionName] = section;
                }
            }
            catch { }
            finally
            {
                xmlRWLock_.ReleaseReaderLock();
            }

            return section;
        }

        private static bool LoadXmlConfigDocument(string file)
        {
            bool success = true;
            XmlDocument xml = null;
            try
            {
                // Create the XML document
                FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                xml = new XmlDocument();
                xml.Load(fs);
                fs.Close();
            }
            catch
            {
                // A failed load still replaces the document with null, so lookups return null
                // until a later reload succeeds.
                xml = null;
                success = false;
            }

            // Parsing is done before the writer lock is taken, so readers wait only for the swap.
            xmlRWLock_.AcquireWriterLock(-1);
            try
            {
                xml_ = xml;
                // Cached sections from the previous document must go together with it, or readers
                // would get stale values.
                sectionDataCache_.Clear();
                Thread.MemoryBarrier();
            }
            finally
            {
                xmlRWLock_.ReleaseWriterLock();
            }

            return success;
        }

        private static string GetXmlSectionHandlerClassName(XmlDocument xmlConfig, string sectionName)
        {
            if (xmlConfig == null || sectionName == null) return null;

            // Create the XPath query string.
            String[] sections = sectionName.Split('/');

            System.Text.StringBuilder secDecl = new System.Text.StringBuilder();
            secDecl.Append("/configuration/configSections");
            int i;
            for (i = 0; i < sections.Length - 1; ++i)
            {
                secDecl.AppendFormat("/sectionGroup[@name = \"{0}\"]", sections[i]);
            }
            // After the loop, i is the index of the last path part.
            secDecl.AppendFormat("/section[@name = \"{0}\"]", sections[i]);

            string sectionClassName = null;
            XmlNode sectionDeclaration = xmlConfig.SelectSingleNode(secDecl.ToString());
            if (sectionDeclaration != null)
            {
                XmlAttribute attr = sectionDeclaration.Attributes["type"];
                if (attr != null) sectionClassName = attr.InnerText;
            }
            return sectionClassName;
        }

        private static IConfigurationSectionHandler CreateSectionHandlerClass(string className)
        {
            // Create an instance of the section handler class specified
            // in type attribute

            // We have to create the Type object using the fully qualified type name, since
            // we may be creating one of the built-in section handler classes. These all live
            // in the System.Configuration assembly, but .NET will look for them in the
            // assambly of the calling code (which is, of course, *us*).

            Type handlerType = Type.GetType(className + "," + sectionHandlerAssemblyName_, false);
            // The fallback throws when the type is still not found; GetConfig catches that and
            // returns null.
            if (handlerType == null)
            {
                // No type was found, try to search for the given type
                handlerType = Type.GetType(className, true);
            }
            return (IConfigurationSectionHandler) Activator.CreateInstance(handlerType);
        }

        private static object GetXmlSectionData(XmlDocument xmlConfig, string sectionName, IConfigurationSectionHandler secHandler)
        {
            // Create the XPath query string.
            object section = null;

            if (xmlConfig == null || sectionName == null || secHandler == null) return null;

            // The data node path follows the section name directly, so "a/b" is read from
            // /configuration/a/b.
            XmlNode node = xmlConfig.SelectSingleNode("/configuration/" + sectionName);
            section = secHandler.Create(null, null, node);

            return section;
        }

        private static void OnConfigFileChanged(object source, FileSystemEventArgs e)
        {
            FileInfo fileInfo = new FileInfo(configFileName_);
            // Only a change in write time counts.
            if (configFileLastChange_.Equals(fileInfo.LastWriteTime))
            {
                // Nothing has changed, ignore this event.
                // FileSystemWatcher tends to report multiple events for a single change.
                return;
            }

            configFileLastChange_ = fileInfo.LastWriteTime;
            LoadXmlConfigDocument(configFileName_);

            lock (registeredDelegates)
            {
                // Delegates run while the list is locked, so a delegate must not register another
                // delegate, because the list is being enumerated.
                foreach (Object o in registeredDelegates) ((ConfigFileChangeDelegate) o)();
            }
        }

        /// <summary>
        /// A rename is handled like any other change, including the write-time check.
        /// </summary>
        private static void OnConfigFileRenamed(object source, RenamedEventArgs e) 
        {
            OnConfigFileChanged(source, e);
        }
    }
}
