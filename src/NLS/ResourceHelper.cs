/*
 * Picks a localized resource set by appending a language suffix to the base name, based on the
 * current thread's UI culture. It then builds a ResourceManager over the given assembly, or over
 * the assembly containing this class when no assembly is passed.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Globalization;
using System.Threading;

namespace IBM.XMS.NLS
{
  public class ResourceHelper
  {
    public static ResourceManager GetResourceManager(string baseName)
    {
      return GetResourceManager(baseName, System.Reflection.Assembly.GetExecutingAssembly());
    }

    public static ResourceManager GetResourceManager(string baseName, Assembly assembly)
    {
      CultureInfo ci = Thread.CurrentThread.CurrentUICulture;
      String languageCode = ci.TwoLetterISOLanguageName;

      // For example, base name Msgs under fr-FR becomes Msgs.fr. For zh the parent culture name is
      // used instead, so a zh-CHT parent gives Msgs.zh-CHT. Languages not listed here, and zh with
      // any other parent, keep the base name unchanged.
      switch (languageCode)
      {
        case "cs":
        case "hu":
        case "pl":
          baseName += "." + ci.TwoLetterISOLanguageName;
          break;

        case "ru":   // Russian

          baseName += "." + ci.TwoLetterISOLanguageName;
          break;

        case "pt":
        case "de":
        case "es":
        case "fr":
        case "it":

          baseName += "." + ci.TwoLetterISOLanguageName;
          break;

        case "ja":

          baseName += "." + ci.TwoLetterISOLanguageName;
          break;

        case "ko":

          baseName += "." + ci.TwoLetterISOLanguageName;
          break;

        case "zh":

          switch (ci.Parent.Name)
          {
            case "zh-CHT":  // Traditional Chinese

              baseName += "." + ci.Parent.Name;
              break;

            case "zh-CHS":  // Simp Chinese

              baseName += "." + ci.Parent.Name;
              break;

            case "zh-TW":   // old .net set this

              baseName += "." + ci.Parent.Name;
              break;
          }
          break;
      }
      return new ResourceManager(baseName, assembly);
    }
  }
}
