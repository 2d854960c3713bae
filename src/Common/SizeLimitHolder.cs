/*
 * The integer counterpart of the escape flag: SizeLimitSwitcher pushes a holder onto the current
 * thread's stack for the lifetime of a using block. Outside any switcher, CurrentValue is null.
 */
using System.DirectoryServices.Protocols;
using System.Security;
using System.Security.Principal;

using Sitecore;
using Sitecore.Diagnostics;

using LightLDAP.Configurations;

namespace LightLDAP.Common
{
    public class SizeLimitHolder
    {
        #region Constructors
        public SizeLimitHolder()
        {
            // -1 is the value when no limit is given.
            SizeLimit = -1;
        }
        public SizeLimitHolder(int sizeLimit)
        {
            SizeLimit = sizeLimit;
        }
        #endregion // Constructors

        #region Properties
        public int SizeLimit { get; set; }
        #endregion // Properties
    }

    public class SizeLimitSwitcher : Switcher<SizeLimitHolder, SizeLimitHolder>
    {
        #region Constructors
        public SizeLimitSwitcher(SizeLimitHolder objectToSwitchTo)
            : base(objectToSwitchTo)
        {
        }
        /// <summary>
        /// For example, new SizeLimitSwitcher(100) makes CurrentValue.SizeLimit 100 on this thread
        /// until it is disposed.
        /// </summary>
        public SizeLimitSwitcher(int value)
            : this(new SizeLimitHolder(value))
        {
        }
        #endregion // Constructors
    }
}
