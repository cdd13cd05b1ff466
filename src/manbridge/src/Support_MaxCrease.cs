/*
 * Supports loading of the C++ module. Two exception types report load failures, and the second one
 * also carries a nested exception that is serialized under the key "NestedException". A singleton
 * stack of handlers subscribes to the domain's DomainUnload and ProcessExit events. When either
 * event fires, it runs every registered handler under a shared lock, starting with the one pushed
 * most recently.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails
{
    /// <summary>
    /// Exception used when the C++ module fails to load; Nested is the message text for a failure
    /// that follows the primary one.
    /// </summary>
    [Serializable]
    internal class ModuleLoadException : Exception
    {
        // Constructors
        protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ModuleLoadException(string message) : base(message)
        {
        }

        // Constants
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";
    }
    /// <summary>
    /// Keeps the primary failure in InnerException and a later failure in NestedException.
    /// </summary>
    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        // Constructors
        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Restores the nested exception stored by GetObjectData under the same key.
            NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
        }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }

        // Methods
        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("NestedException", NestedException, typeof(Exception));
        }

        public override string ToString()
        {
            string innerExceptionText;
            // Null inner exception, nested exception and message are each shown as empty text, so
            // formatting never receives null.
            if (InnerException != null)
            {
                innerExceptionText = InnerException.ToString();
            }
            else
            {
                innerExceptionText = string.Empty;
            }

            string nestedExceptionText;
            if (NestedException != null)
            {
                nestedExceptionText = NestedException.ToString();
            }
            else
            {
                nestedExceptionText = string.Empty;
            }

            string message;
            if (Message != null)
            {
                message = Message;
            }
            else
            {
                message = string.Empty;
            }

            // Produces the type and message, then the primary exception and the nested exception,
            // each between its own start and end markers.
            return string.Format(formatString, GetType(), message, innerExceptionText, nestedExceptionText);
        }

        // Properties
        public Exception NestedException 
        { 
            get { return _nestedException; }
            set { _nestedException = value; }
        }


        // Member Variables
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
        private Exception _nestedException;
    }

    /// <summary>
    /// A stack of unload handlers, created once by the static constructor.
    /// </summary>
    internal class ModuleUninitializer : Stack
    {
        // Constructors
        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = new EventHandler(this.SingletonDomainUnload);
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // The same handler is subscribed to both events, so the stack runs whenever either of
            // them fires.
            currentDomain.DomainUnload += handler;
            currentDomain.ProcessExit += handler;
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
        }

        // Methods
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            // lockTaken lets the finally release the monitor only when Enter really acquired it.
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
                // Prepares the handler ahead of time so it can run during unload.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
            }
        }

        [SecurityCritical, PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
                // A Stack enumerates from the top, so the handler added last runs first.
                IEnumerator enumerator = this.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)enumerator.Current).Invoke(source, arguments);
                    }
                }
                finally
                {
                    // Disposes the enumerator if it implements IDisposable, even when a handler
                    // throws.
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
            }
        }


        // Member Variables
        internal static ModuleUninitializer _ModuleUninitializer;
        private static object @lock = new object();
    }
}
