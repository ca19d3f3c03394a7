/*
 * Unmarshals a destination address and a set of selection criteria from an IByteBuffer. Each
 * string or byte field is length-prefixed: ReadShort reads a 16-bit length, then ReadBytes fetches
 * that many bytes and throws ArgumentException when the length is negative or larger than what
 * remains. Reads consume the buffer in a fixed order, so an address must arrive as UUID,
 * destination name, bus name, and criteria as domain, discriminator, selector. Each call uses one
 * CommsString to decode all its strings, calling SetBytes before each read of its String property.
 */
using System;

using IBM.XMS.Util;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;

namespace IBM.XMS.SIB.Comms
{
    internal class CommsUtils
    {
        /// <summary>
        /// Registered once for the class; every trace call below is guarded by EntryEnabled or
        /// DebugEnabled, so argument arrays and string concatenations are built only when tracing
        /// is on.
        /// </summary>
        private static readonly TraceComponent tc = Tr.Register(typeof(CommsUtils),
                                                                "XmsSibComms",
                                                                "IBM.XMS.CWSICMessages");
        public static ISIDestinationAddress GetSIDestinationAddress(IByteBuffer data)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "getSIDestinationAddress", new Object[] { data });
            }

            CommsString str = new CommsString();

            Int16 uuidLength = data.ReadShort();
            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "Uuid length:", "" + uuidLength);
            }

            SIBUuid8 uuid = null;
            // A zero UUID length means no UUID: no bytes are read and uuid stays null.
            if (uuidLength != 0)
            {
                // Unmarshal the UUID
                byte[] uuidBytes = ReadBytes(data, uuidLength);

                uuid = new SIBUuid8(uuidBytes);
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "Uuid:", uuid);
                }
            }
            else if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "Uuid was null");
            }

            // Unmarshal the destination name
            byte[] destinationBytes = ReadBytes(data, data.ReadShort());
            // The destination name's length prefix comes from the two bytes right after the UUID
            // bytes, or right after a zero UUID length.
            str.SetBytes(destinationBytes);
            String destinationName = str.String;
            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "Destination name:", destinationName);
            }

            // Unmarshal the bus name
            byte[] busBytes = ReadBytes(data, data.ReadShort());
            str.SetBytes(busBytes);
            String busName = str.String;
            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "Bus name:", busName);
            }

            IJsDestinationAddress jsDestAddr = null;
            // The address object is skipped only when UUID, destination name and bus name are all
            // null; in that case the method returns null.
            if ((uuid == null) && (destinationName == null) && (busName == null))
            {
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "Both UUID and destination name were null");
                }
            }
            else
            {
                // The factory singleton is cast through Object to JsDestinationAddressFactory; if
                // the instance is of another type, this cast throws InvalidCastException.
                jsDestAddr =
                        ((JsDestinationAddressFactory)(Object)SIDestinationAddressFactory.Instance).CreateJsDestinationAddress(
                                destinationName,
                                false,
                                uuid,
                                busName);
            }

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "getSIDestinationAddress", jsDestAddr);
            }

            return jsDestAddr;
        }

        /// <summary>
        /// Reads a 16-bit selector domain, then a length-prefixed discriminator and selector, and
        /// passes all three to the factory; the cast to SelectorDomain accepts any 16-bit value,
        /// including ones that are not named members of the enum.
        /// </summary>
        public static ISelectionCriteria GetSelectionCriteria(IByteBuffer data)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "getSelectionCriteria", new Object[] { data });
            }

            CommsString str = new CommsString();

            // Unmarshal the selector domain
            SelectorDomain selectorDomain = (SelectorDomain)data.ReadShort();
            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "Selector domain", selectorDomain);
            }

            // Unmarshal the discriminator
            byte[] discrimBytes = ReadBytes(data, data.ReadShort());
            str.SetBytes(discrimBytes);
            String discriminator = str.String;
            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "Discriminator:", discriminator);
            }

            // Unmarshal the selector
            byte[] selectorBytes = ReadBytes(data, data.ReadShort());
            str.SetBytes(selectorBytes);
            String selector = str.String;
            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "Selector:", selector);
            }

            ISelectionCriteria criteria =
                    SelectionCriteriaFactory.Instance.CreateSelectionCriteria(discriminator,
                                                                              selector,
                                                                              selectorDomain);

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "getSelectionCriteria", criteria);
            }

            return criteria;
        }

        /// <summary>
        /// Worked case: with 3 bytes remaining, a length of 5 throws before anything is read, while
        /// a length of 0 returns an empty array and consumes nothing.
        /// </summary>
        private static byte[] ReadBytes(IByteBuffer data, int length)
        {
            if (length < 0 || length > data.NumberRemaining)
            {
                throw new ArgumentException("buffer does not contain the indicated number of bytes!");
            }
            byte[] bytes = new byte[length];
            data.Read(bytes);
            return bytes;
        }
    }
}
