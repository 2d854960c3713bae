using Sitecore.Diagnostics;
using System.Web.Profile;
using System.Configuration;
using System.Collections;
using System;
using LightLDAP.Configurations;

namespace LightLDAP.Utility
{
  public static class SettingsPropertyUtil
  {
    private static Hashtable mapTable;

    static SettingsPropertyUtil()
    {
      SettingsPropertyUtil.mapTable = new Hashtable();
      // When Settings.FullNamePropertyName is empty the table stays empty, and a FullName profile
      // property is then dropped by both filters.
      if (string.IsNullOrEmpty(Settings.FullNamePropertyName))
        return;
      // The configured directory attribute name is stored under "CustomProviderData". The property
      // is marked read-only false and bound to the current profile provider.
      SettingsProperty prop = new SettingsProperty("FullName", typeof (string), ProfileManager.Provider, false, null, SettingsSerializeAs.ProviderSpecific, new SettingsAttributeDictionary(), true, true)
      {
        Attributes = {
          ["CustomProviderData"] = Settings.FullNamePropertyName
        }
      };
      SettingsPropertyUtil.mapTable.Add("FullName", prop);
    }

    public static SettingsPropertyCollection GetRelevantProperties(this SettingsPropertyCollection inputProperties, string providerName)
    {
      Assert.ArgumentNotNull(providerName, nameof (providerName));
      SettingsPropertyCollection properties = new SettingsPropertyCollection();
      foreach (SettingsProperty settingsProperty in inputProperties)
      {
        // A property that ADSettingsProperty already recognizes is wrapped as is. The map is
        // consulted only when it is not recognized.
        if (ADSettingsProperty.IsADProperty(settingsProperty))
          properties.Add(new ADSettingsProperty(settingsProperty));
        else if (SettingsPropertyUtil.mapTable.Contains(settingsProperty.Name))
          properties.Add(new ADSettingsProperty((SettingsProperty) SettingsPropertyUtil.mapTable[settingsProperty.Name]));
      }
      return properties;
    }

    public static SettingsPropertyValueCollection GetRelevantPropertyValues(this SettingsPropertyValueCollection inputValues, string providerName)
    {
      Assert.ArgumentNotNull(providerName, nameof (providerName));
      SettingsPropertyValueCollection propertyValues = new SettingsPropertyValueCollection();
      foreach (SettingsPropertyValue settingsPropertyValue in inputValues)
      {
        if (ADSettingsProperty.IsADProperty(settingsPropertyValue.Property))
          propertyValues.Add(settingsPropertyValue);
        else if (SettingsPropertyUtil.mapTable.Contains(settingsPropertyValue.Name))
        {
          // The value is rebuilt around the mapped property. Copying PropertyValue and IsDirty
          // carries the caller's value and its changed flag over, so a save still sees which
          // values changed.
          SettingsPropertyValue mappedValue = new SettingsPropertyValue((SettingsProperty) SettingsPropertyUtil.mapTable[settingsPropertyValue.Name]);
          mappedValue.PropertyValue = settingsPropertyValue.PropertyValue;
          mappedValue.IsDirty = settingsPropertyValue.IsDirty;
          propertyValues.Add(mappedValue);
        }
      }
      return propertyValues;
    }
  }
}
