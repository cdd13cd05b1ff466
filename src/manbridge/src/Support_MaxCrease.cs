using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace b
{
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
    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        // Constructors
        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            string entryName = "NestedException";
            Type type = typeof(Exception);
            NestedException = (Exception)info.GetValue(entryName, type);
            GC.KeepAlive(this);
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
            Exception value = NestedException;
            Type type = typeof(Exception);
            info.AddValue("NestedException", value, type);
            GC.KeepAlive(this);
        }

        public override string ToString()
        {
            Type type = GetType();
            string str1;
            if (InnerException != null)
            {
                str1 = InnerException.ToString();
            }
            else
            {
                str1 = string.Empty;
            }

            string str2;
            if (NestedException != null)
            {
                str2 = NestedException.ToString();
            }
            else
            {
                str2 = string.Empty;
            }

            object[] values = new object[4];
            values[0] = type;
            string str3;
            if (Message != null)
            {
                str3 = Message;
            }
            else
            {
                str3 = string.Empty;
            }

            values[1] = str3;
            string str4;
            if (str1 != null)
            {
                str4 = str1;
            }
            else
            {
                str4 = string.Empty;
            }

            values[2] = str4;
            string str5;
            if (str2 != null)
            {
                str5 = str2;
            }
            else
            {
                str5 = string.Empty;
            }

            values[3] = str5;
            string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
            string result = string.Format(formatString, values);
            GC.KeepAlive(this);
            return result;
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

    internal class ModuleUninitializer : Stack
    {
        // Constructors
        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler1 = new EventHandler(this.SingletonDomainUnload);
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.DomainUnload += handler1;
            currentDomain.ProcessExit += handler1;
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
            bool flag = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref flag);
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
            }
        }

        [SecurityCritical, PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool flag = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref flag);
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
                    IEnumerator enumerator2 = enumerator;
                    IDisposable disposable1 = enumerator2 as IDisposable;
                    if (disposable1 != null)
                    {
                        disposable1.Dispose();
                    }
                }
            }
            finally
            {
                if (flag)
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
