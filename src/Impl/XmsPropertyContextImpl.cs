/*
 * Stores named properties in a Hashtable. The typed setters go through the virtual
 * SetObjectProperty, so a subclass that overrides the get and set pair, as MessageImpl does, moves
 * all property storage elsewhere.
 */
using System;
using System.Collections;

using IBM.XMS;
using IBM.XMS.Core;

namespace IBM.XMS.Impl
{
    /// <summary>
    /// An object that keeps its XMS properties by name.
    /// </summary>
    internal class XmsPropertyContextImpl : PropertyContext, XmsPropertyContext, XmsReadablePropertyContext
    {
        protected Hashtable properties_ = new Hashtable();

        public override object GetObjectProperty(string name)
        {
            // An absent name reads as null. Setting a name replaces its previous value, and a null
            // name makes Hashtable throw ArgumentNullException.
            return properties_[name];
        }

        public override void SetObjectProperty(string name, object value)
        {
            properties_[name] = value;
        }

        public void SetIntProperty(string name, int value)
        {
            SetObjectProperty(name, value);
        }

        public void SetStringProperty(string name, string value)
        {
            SetObjectProperty(name, value);
        }
    }
}
