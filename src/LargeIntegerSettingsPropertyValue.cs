/*
 * Holds a directory attribute whose raw value is a COM large-integer object, converting it to a
 * 64-bit integer whenever PropertyValue is set. ToParamArray then turns the stored value back into
 * a single-element argument array.
 */
using System;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Security;

namespace LightLDAP
{
  public class LargeIntegerSettingsPropertyValue : ADSettingsPropertyValue
  {
    public LargeIntegerSettingsPropertyValue(SettingsProperty property)
      : base(property)
    {
    }

    public override int Size => Configurations.Size.LongSize;

    public override object PropertyValue
    {
      get => base.PropertyValue;
      // Only objects exposing IAdsLargeInteger can be assigned; anything else fails the cast in
      // GetInt64FromLargeInteger.
      set => base.PropertyValue = GetInt64FromLargeInteger(value);
    }

    public override object[] ToParamArray()
    {
      if (PropertyValue is long)
        return new object[1] {(long) PropertyValue};
      // An empty string yields a boxed int 0, not a long; any other string must parse as a long.
      if (PropertyValue is string && string.IsNullOrEmpty((string) PropertyValue))
        return new object[1] {0};
      return new object[1] {long.Parse((string) PropertyValue)};
    }

    /// <summary>
    /// Joins the two halves: each is cast to int, keeping its low 32 bits, then written low half
    /// first and read back as one Int64. On a little-endian machine HighPart 1 and LowPart 5 give
    /// 4294967301.
    /// </summary>
    public long GetInt64FromLargeInteger(object largeInteger)
    {
      var bytes = new byte[8];
      var adsLargeInteger = (IAdsLargeInteger) largeInteger;
      var lowPart = (int) adsLargeInteger.LowPart;
      var highPart = (int) adsLargeInteger.HighPart;
      BitConverter.GetBytes(lowPart).CopyTo(bytes, 0);
      BitConverter.GetBytes(highPart).CopyTo(bytes, 4);
      return BitConverter.ToInt64(bytes, 0);
    }

    /// <summary>
    /// COM interface exposing the high and low halves of a directory large integer.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("9068270b-0939-11d1-8be1-00c04fd8d503")]
    internal interface IAdsLargeInteger
    {
      long HighPart { [SuppressUnmanagedCodeSecurity] get; [SuppressUnmanagedCodeSecurity] set; }

      long LowPart { [SuppressUnmanagedCodeSecurity] get; [SuppressUnmanagedCodeSecurity] set; }
    }
  }
}
