/*
 * Provides thread-scoped values with a stack. Each closed generic type keeps its own stack in a
 * per-thread hashtable held in Sitecore ThreadData. Constructing a switcher pushes a value through
 * Enter and disposing it pops one through Exit, so nested using blocks restore the outer value
 * when they end. CurrentValue reads the top of the stack. Exits must match entries in last-in,
 * first-out order on the same thread, and Exit on an empty stack fails its assertion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using Sitecore.Diagnostics;
using Sitecore.Threading;

namespace LightLDAP.Common
{
    public class Switcher<TValue, TSwitchType> : IDisposable
    {
        #region Static fields
        /// <summary>
        /// Static per closed generic type and computed on first use. For TSwitchType
        /// SizeLimitHolder it becomes "SizeLimitHolderAD_Switcher_State".
        /// </summary>
        private static string _itemsKey;
        #endregion // Static fields

        #region Fields
        /// <summary>
        /// 0 until disposed, 1 after. It is used with Interlocked so that Dispose pops at most
        /// once.
        /// </summary>
        private int _disposed;
        #endregion // Fields

        #region Constructors
        /// <summary>
        /// Pushes nothing. A subclass using it must call Enter itself, since Dispose always calls
        /// Exit.
        /// </summary>
        protected Switcher()
        {
        }
        public Switcher(TValue objectToSwitchTo)
        {
            Enter(objectToSwitchTo);
        }
        #endregion // Constructors

        #region Static methods
        public static void Enter(TValue objectToSwitchTo)
        {
            Assert.ArgumentNotNull(objectToSwitchTo, "objectToSwitchTo");
            GetStack(true).Push(objectToSwitchTo);
        }
        public static void Exit()
        {
            Stack<TValue> stack = GetStack(false);
            Assert.IsTrue(stack != null && stack.Count > 0, "Stack is null or empty.");
            stack.Pop();
        }
        /// <summary>
        /// With createIfEmpty false, the result is null when this thread has no stack yet, so
        /// readers don't allocate one.
        /// </summary>
        public static Stack<TValue> GetStack(bool createIfEmpty)
        {
            Stack<TValue> stack = (Dictionary[ItemsKey] as Stack<TValue>);
            if (stack == null && createIfEmpty)
            {
                stack = new Stack<TValue>();
                Dictionary[ItemsKey] = stack;
            }
            return stack;
        }
        #endregion // Static methods

        #region Properties
        public static TValue CurrentValue
        {
            get
            {
                Stack<TValue> stack = GetStack(false);
                if (stack != null && stack.Count != 0)
                {
                    return stack.Peek();
                }
                // Outside any switcher this is default(TValue), which is null for the holder
                // classes.
                return default(TValue);
            }
        }
        public static string ItemsKey
        {
            get
            {
                if (_itemsKey == null)
                {
                    _itemsKey = typeof(TSwitchType).Name + "AD_Switcher_State";
                }
                return _itemsKey;
            }
        }

        private static IDictionary Dictionary
        {
            get
            {
                // The managed thread id in the key gives each thread its own hashtable.
                Hashtable hashtable = ThreadData.GetData("sc_ad_items" + Thread.CurrentThread.ManagedThreadId) as Hashtable;
                if (hashtable == null)
                {
                    hashtable = new Hashtable();
                    ThreadData.SetData("sc_ad_items" + Thread.CurrentThread.ManagedThreadId, hashtable);
                }
                return hashtable;
            }
        }
        #endregion // Properties

        #region Events
        protected event EventHandler<EventArgs> Disposed;
        #endregion
        #region IDisposable Members
        public virtual void Dispose()
        {
            // Only the first Dispose call wins this exchange. Later calls neither pop nor raise
            // Disposed.
            if (Interlocked.CompareExchange(ref _disposed, 1, 0) == 0)
            {
                Exit();
                if (Disposed != null)
                {
                    Disposed(this, EventArgs.Empty);
                }
            }
        }
        #endregion
    }
}
