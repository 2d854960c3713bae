// ReSharper disable once CheckNamespace

namespace LightLDAP.Utility
{
  using System;
  using System.Globalization;
  using LightLDAP.Resources;
  using Sitecore.Diagnostics;

  /// <summary>
  /// Util of utils. Checks 
  /// </summary> 
  public class CheckUtil
  {
    /// <summary>
    /// Checks the parameter.
    /// </summary>
    /// <param name="param">The param.</param>
    /// <param name="checkForNull">if set to <c>true</c> [check for null].</param>
    /// <param name="checkIfEmpty">if set to <c>true</c> [check if empty].</param>
    /// <param name="maxSize">Size of the max.</param>
    /// <param name="paramName">Name of the param.</param>
    /// <exception cref="System.ArgumentException"></exception>
    internal static void CheckParameter(ref string param, bool checkForNull, bool checkIfEmpty, int maxSize, string paramName)
    {
      if (checkForNull)
      {
        Assert.ArgumentNotNull(param, paramName);
      }

      // When checkForNull is false, a null param is accepted as it is.
      if (param == null)
      {
        return;
      }

      // The trimmed value is written back through ref, so callers receive it without its
      // surrounding whitespace.
      param = param.Trim();
      // The emptiness check runs after trimming, so a string of only spaces counts as empty.
      if (checkIfEmpty && param.Length < 1)
      {
        throw new ArgumentException(SR.GetString(SR.PARAM_CANT_BE_EMPTY, paramName), paramName);
      }

      // A maxSize of zero or less turns off the length check. The length is measured after
      // trimming.
      if (maxSize > 0 && param.Length > maxSize)
      {
        throw new ArgumentException(SR.GetString(SR.PARAM_IS_TOO_LONG, paramName, maxSize.ToString(CultureInfo.InvariantCulture)), paramName);
      }
    }

    /// <summary>
    /// Stops if not initialized.
    /// </summary>
    /// <param name="value">If set to <c>false</c>, throws the <exception/></param>
    /// <exception cref="System.InvalidOperationException">Exception!</exception>
    internal static void StopIfNotInitialized(bool value)
    {
      if (!value)
      {
        throw new InvalidOperationException(SR.GetString(SR.NOT_INITIALIZED));
      }
    }
 }
}
