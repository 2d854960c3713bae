/*
 * A boolean flag scoped to a thread. Creating an EscapeBitSwitcher pushes a holder onto the
 * current thread's stack and disposing it pops the holder, so readers take the flag from the
 * switcher's CurrentValue. With no switcher active, CurrentValue is null rather than a holder set
 * to true.
 */
using System.DirectoryServices.Protocols;
using System.Security;
using System.Security.Principal;

using Sitecore;
using Sitecore.Diagnostics;

using LightLDAP.Configurations;

namespace LightLDAP.Common
{
    public class EscapeBitHolder
    {
        #region Constructors
        /// <summary>
        /// The internal parameterless constructor defaults the flag to true.
        /// </summary>
        internal EscapeBitHolder()
        {
            EscapeBit = true;
        }
        public EscapeBitHolder(bool escapeBit)
        {
            EscapeBit = escapeBit;
        }
        #endregion // Constructors

        #region Properties
        public bool EscapeBit { get; set; }
        #endregion // Properties
    }

    class EscapeBitSwitcher : Switcher<EscapeBitHolder, EscapeBitHolder>
    {
        #region Constructors
        internal EscapeBitSwitcher(EscapeBitHolder objectToSwitchTo)
            : base(objectToSwitchTo)
        {
        }
        internal EscapeBitSwitcher(bool value)
            : this(new EscapeBitHolder(value))
        {
        }
        #endregion // Constructors
    }
}
