/*
 * Writes debug messages to the Sitecore log only while the LDAP.Debug setting is on. The public
 * overloads read Settings.Debug on each call and hand it to private overloads that do the check.
 */
using LightLDAP.Configurations;
using Sitecore.Diagnostics;

namespace LightLDAP.Diagnostic
{

    public static class ConditionLog
    {

        public static void Debug(string messageFormat, params object[] args)
        {
            Debug(messageFormat, Settings.Debug, args);
        }

        private static void Debug(string messageFormat, bool logVerbosely, params object[] args)
        {
            if (logVerbosely)
            {
                // Formatting happens only inside the check, so while debugging is off the
                // arguments are never formatted.
                Log.Debug($"{string.Format(messageFormat, args)}");
            }
        }


        public static void Debug(string message)
        {
            Debug(message, Settings.Debug);
        }

        private static void Debug(string message, bool logVerbosely)
        {
            if (logVerbosely)
            {
                Log.Debug($"{message}");
            }
        }
    }
}
