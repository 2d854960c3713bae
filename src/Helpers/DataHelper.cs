/*
 * Reads typed values out of directory data: ISearchResult property collections, SearchResultEntry
 * attributes and IDirectoryEntry properties. Most readers take the first value and cast it to the
 * wanted type, so a stored value of another type fails with InvalidCastException. A flag decides
 * whether a missing property throws ProviderException or yields null. The long and date readers
 * turn that null into 0 or DateTime.MinValue.
 */
using LightLDAP.ActiveDirectory;
using LightLDAP.Configurations;
using Sitecore.StringExtensions;
using System;
using System.Configuration.Provider;
using System.DirectoryServices.Protocols;

namespace LightLDAP.Helpers
{

    public class DataHelper
    {
        public static object GetPropertyValue(ISearchResult res, string propertyName, bool riseExceptionIfNull)
        {
            // Only the first value is returned. The result is null when the collection is absent
            // and not required, or when it holds no values.
            var col = GetCollection(res, propertyName, riseExceptionIfNull);

            if (col != null && col.Count != 0)
            {
                return col[0];
            }

            return null;
        }

        public static IResultPropertyValueCollection GetCollection(ISearchResult res, string propertyName, bool riseExceptionIfNull)
        {
            // A null or empty property name skips the lookup and returns null, even when
            // riseExceptionIfNull is true.
            if (!string.IsNullOrEmpty(propertyName))
            {
                IResultPropertyValueCollection col = res.Properties[propertyName];

                if (col == null && riseExceptionIfNull)
                {
                    // The message is a resource-style key with the property name filled in, for
                    // example ADMembership_Property_not_found[property=cn].
                    throw new ProviderException("ADMembership_Property_not_found[property={0}]".FormatWith(propertyName));
                }

                return col;
            }
            
            return null;
        }

        public static object[] GetValues(ISearchResult res, string propertyName)
        {
            // Passing true makes a missing property throw. The empty array below is therefore
            // reached only for an empty property name; GetStrings behaves the same way.
            var collection = GetCollection(res, propertyName, true);
            if (collection != null)
            {
                var array = new object[collection.Count];
                collection.CopyTo(array, 0);
                return array;
            }

            return new object[0];
        }

        public static string[] GetStrings(ISearchResult res, string propertyName)
        {
            IResultPropertyValueCollection col = GetCollection(res, propertyName, true);
            if (col != null)
            {
                var array = new string[col.Count];
                col.CopyTo(array, 0);
                return array;
            }

            return new string[0];
        }

        public static string GetString(ISearchResult res, string propertyName, bool riseExceptionIfNull)
        {
            return (string)GetPropertyValue(res, propertyName, riseExceptionIfNull);
        }

        public static string GetString(ISearchResult res, string propertyName)
        {
            return GetString(res, propertyName, true);
        }

        public static DateTime GetDateTimeUtc(ISearchResult res, string propertyName)
        {
            // The long is treated as a Windows file time and converted to a UTC DateTime. A
            // missing property throws before any conversion.
            return DateTime.FromFileTimeUtc(GetLong(res, propertyName));
        }

        public static DateTime GetDateTime(ISearchResult res, string propertyName)
        {
            return (DateTime)GetPropertyValue(res, propertyName);
        }

        public static DateTime GetDateTimeLong(ISearchResult res, string propertyName, bool riseExceptionIfNull)
        {
            // Unlike GetDateTimeUtc, the long is taken as .NET DateTime ticks. A value of 0, which
            // GetLong also returns for a missing optional property, maps to DateTime.MinValue.
            long value = GetLong(res, propertyName, riseExceptionIfNull);

            if (value == 0)
            {
                return DateTime.MinValue;
            }

            return new DateTime(value);
        }

        public static DateTime GetDateTimeLong(ISearchResult res, string propertyName)
        {
            return GetDateTimeLong(res, propertyName, true);
        }

        public static bool GetBool(ISearchResult res, string propertyName)
        {
            return (bool)GetPropertyValue(res, propertyName);
        }

        public static int GetInt(ISearchResult res, string propertyName)
        {
            return (int)GetPropertyValue(res, propertyName);
        }

        public static long GetLong(ISearchResult res, string propertyName)
        {
            return GetLong(res, propertyName, true);
        }

        private static long GetLong(ISearchResult res, string propertyName, bool riseExceptionIfNull)
        {
            var value = GetPropertyValue(res, propertyName, riseExceptionIfNull);

            if (value == null)
            {
                return 0;
            }

            // This is an unboxing cast, so the stored value must be a boxed long. A boxed int
            // throws InvalidCastException.
            return (long)value;
        }

        public static object GetPropertyValue(ISearchResult res, string propertyName)
        {
            return GetPropertyValue(res, propertyName, true);
        }

        public static object GetDirectoryAttributeValue(SearchResultEntry res, string propertyName)
        {
            return GetDirectoryAttributeValue(res, propertyName, true);
        }

        public static object GetDirectoryAttributeValue(SearchResultEntry res, string propertyName, bool riseExceptionIfNull)
        {
            DirectoryAttribute attribute = res.Attributes[propertyName];

            // A missing attribute comes back as null. This check turns it into an exception when
            // the property is required, or into a null result otherwise.
            if (attribute == null && riseExceptionIfNull)
            {
                throw new ProviderException("ADMembership_Property_not_found[property={0}]".FormatWith(propertyName));
            }

            if (attribute != null)
            {
                // Only the first value of the attribute is returned, even when it holds several.
                return attribute[0];
            }

            return null;
        }

        public static int GetInt(IDirectoryEntry directoryEntry, string propertyName)
        {
            return (int)GetValue(directoryEntry, propertyName);
        }

        public static object GetValue(IDirectoryEntry directoryEntry, string propertyName)
        {
            // When the property has values, Value is returned. Otherwise the error names the
            // object by its distinguished name if that property is set, and gives only the
            // property name if not.
            var count = directoryEntry.Properties[propertyName].Count;

            if (count != 0)
            {
                return directoryEntry.Properties[propertyName].Value;
            }

            if (directoryEntry.Properties[ObjectAttribute.DistinguishedName].Count != 0)
            {
                throw new ProviderException("ADMembership_Property_not_found_on_object[property={0}, name={1}]".FormatWith(propertyName, (string)directoryEntry.Properties[ObjectAttribute.DistinguishedName].Value));
            }

            throw new ProviderException("ADMembership_Property_not_found[property={0}]".FormatWith(propertyName));
        }

    }
}
