using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// An object whose properties are read and set by name.
  /// </summary>
  public abstract class PropertyContext
  {
    public virtual object GetObjectProperty(string name)
    {
      // The base class returns null for any name, so PropertyExists is false unless overridden.
      return null;
    }

    public virtual void SetObjectProperty(string name, object value)
    {
    }

    public virtual bool PropertyExists(string name)
    {
      return (GetObjectProperty(name) != null);
    }

    public virtual int GetIntProperty(string name)
    {
      // A missing property reads as 0, since Convert.ToInt32(null) returns 0.
      return Convert.ToInt32(GetObjectProperty(name));
    }

    public virtual string GetStringProperty(string name)
    {
      object value = GetObjectProperty(name);
      return ((value != null) ? value.ToString() : null);
    }
  } // End PropertyContext
} // Namespace IBM.XMS.Core
