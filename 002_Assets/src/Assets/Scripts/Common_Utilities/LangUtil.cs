/*
 * Wraps a statically linked native function that returns the preferred-language string.
 */
using UnityEngine;
using System.Runtime.InteropServices;

public class LangUtil
{
  [DllImport("__Internal")]
  private static extern string getPreferredLanguage();

  public static string GetPreferredLanguage()
  {
    return getPreferredLanguage();
  }
}
