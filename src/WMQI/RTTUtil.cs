using System;
using System.Security.Cryptography;
using IBM.XMS.Formats.MFP.WMQI;

namespace IBM.XMS.WMQI
{
  /// <summary>
  ///  RTT Utility Methods
  /// </summary>
  internal class RTTUtil
  {
    /// <summary>
    /// generate a random alphanumeric string of length 20
    /// </summary>
    public static String CreateUnlikelyString()
    {
      // Choose 20 alphanumerics, truncating 32-bit quantities
      byte[] b = new byte[20];
      System.Text.StringBuilder sb = new System.Text.StringBuilder(b.Length);

      // Bytes come from the cryptographic generator rather than System.Random.
      using (RandomNumberGenerator random = RandomNumberGenerator.Create())
      {
        random.GetBytes(b);
      }

      for (int i = 0; i < b.Length; i++)
      {
        char c;
        // n lies in 0..61. 0-9 give digits, 10-35 give 'A'-'Z' and 36-61 give 'a'-'z'. For
        // example, n = 40 gives 'e'.
        int n = ((int)b[i] << 16) % 62;
        if (n >= 36)
          c = (char)('a' + n - 36);

        else if (n >= 10)
          c = (char)('A' + n - 10);

        else
          c = (char)('0' + n);

        sb.Append(c);
      }

      return sb.ToString();
    }
    /// <summary>
    /// Get a particular featurename, paramname from a feature table
    /// </summary>
    public static String GetFeatureParam(IWmqiTable featureTable, String featureName, String paramName)
    {
      for (int i = 0; i < featureTable.Count; i++)
      {
        if ((String)featureTable[i, 0] == featureName &&
          (String)featureTable[i, 1] == paramName)
          return (String)featureTable[i, 2];
      }

      return null;
    }
  }
}
