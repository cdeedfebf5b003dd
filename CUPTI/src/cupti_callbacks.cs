/*
 * Exposes the callback-subscription entry points of the cupti library as static methods that
 * convert managed arguments to native form and return the CUptiResult unchanged, raising no
 * exceptions on error codes. Subscriber wrappers become their __Instance address, with null passed
 * as zero. Ref integers are pinned with fixed so native code can write through their addresses
 * during the call, and raw pointer parameters pass through untouched. CuptiSubscribe is the only
 * method that hands a new managed object back to its caller.
 */
namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;
    using global::System.Security;

    unsafe public class cupti_callbacks
    {
        /// <summary>
        /// Raw imports; each public method below forwards to the one of the same name here.
        /// </summary>
        public struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiSupportedDomains")]
            internal static extern global::CUPTI.CUptiResult CuptiSupportedDomains(ulong* domainCount, global::CUPTI.CUptiCallbackDomain** domainTable);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiSubscribe")]
            internal static extern global::CUPTI.CUptiResult CuptiSubscribe(global::System.IntPtr subscriber, global::System.IntPtr callback, global::System.IntPtr userdata);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiUnsubscribe")]
            internal static extern global::CUPTI.CUptiResult CuptiUnsubscribe(global::System.IntPtr subscriber);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiGetCallbackState")]
            internal static extern global::CUPTI.CUptiResult CuptiGetCallbackState(uint* enable, global::System.IntPtr subscriber, global::CUPTI.CUptiCallbackDomain domain, uint cbid);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEnableCallback")]
            internal static extern global::CUPTI.CUptiResult CuptiEnableCallback(uint enable, global::System.IntPtr subscriber, global::CUPTI.CUptiCallbackDomain domain, uint cbid);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEnableDomain")]
            internal static extern global::CUPTI.CUptiResult CuptiEnableDomain(uint enable, global::System.IntPtr subscriber, global::CUPTI.CUptiCallbackDomain domain);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEnableAllDomains")]
            internal static extern global::CUPTI.CUptiResult CuptiEnableAllDomains(uint enable, global::System.IntPtr subscriber);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiGetCallbackName")]
            internal static extern global::CUPTI.CUptiResult CuptiGetCallbackName(global::CUPTI.CUptiCallbackDomain domain, uint cbid, sbyte** name);
        }

        /// <summary>
        /// domainCount is pinned for the call so native code can store the count in it. domainTable
        /// is passed as given, so the caller supplies the location that receives the table address
        /// and reads the table itself.
        /// </summary>
        public static global::CUPTI.CUptiResult CuptiSupportedDomains(ref ulong domainCount, global::CUPTI.CUptiCallbackDomain** domainTable)
        {
            fixed (ulong* __domainCountPtr = &domainCount)
            {
                var __ret = __Internal.CuptiSupportedDomains(__domainCountPtr, domainTable);
                return __ret;
            }
        }

        /// <summary>
        /// __arg0 starts as the existing handle or zero and __arg0Ptr holds the address of __arg0.
        /// Native code receives the address of __arg0Ptr, one level of indirection beyond the
        /// handle itself.
        /// </summary>
        public static global::CUPTI.CUptiResult CuptiSubscribe(ref global::CUPTI.CUptiSubscriber_st subscriber, global::CUPTI.CUptiCallbackFunc callback, global::System.IntPtr userdata)
        {
            var __arg0 = subscriber == null ? global::System.IntPtr.Zero : subscriber.__Instance;
            var __arg0Ptr = new global::System.IntPtr(&__arg0);
            // The function pointer does not keep callback reachable, so the caller must hold a
            // reference to the delegate for as long as native code may invoke it; a null callback
            // passes zero.
            var __arg1 = callback == null ? global::System.IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(callback);
            var __ret = __Internal.CuptiSubscribe(new IntPtr(&__arg0Ptr), __arg1, userdata);
            // subscriber is replaced by a wrapper over the value __arg0Ptr holds after the call,
            // only when native code has written a handle into it.
            if (__arg0Ptr != new global::System.IntPtr(&__arg0))
                subscriber = new global::CUPTI.CUptiSubscriber_st(__arg0Ptr.ToPointer());
            return __ret;
        }

        /// <summary>
        /// Passes only the address; the managed subscriber object is neither disposed nor changed.
        /// </summary>
        public static global::CUPTI.CUptiResult CuptiUnsubscribe(global::CUPTI.CUptiSubscriber_st subscriber)
        {
            var __arg0 = subscriber == null ? global::System.IntPtr.Zero : subscriber.__Instance;
            var __ret = __Internal.CuptiUnsubscribe(__arg0);
            return __ret;
        }

        /// <summary>
        /// enable is written through its pinned address, and a null subscriber is passed as zero.
        /// </summary>
        public static global::CUPTI.CUptiResult CuptiGetCallbackState(ref uint enable, global::CUPTI.CUptiSubscriber_st subscriber, global::CUPTI.CUptiCallbackDomain domain, uint cbid)
        {
            fixed (uint* __enablePtr = &enable)
            {
                var __arg1 = subscriber == null ? global::System.IntPtr.Zero : subscriber.__Instance;
                var __ret = __Internal.CuptiGetCallbackState(__enablePtr, __arg1, domain, cbid);
                return __ret;
            }
        }

        /// <summary>
        /// enable goes to native code as a raw uint with no conversion from bool, and cbid is not
        /// checked against domain here.
        /// </summary>
        public static global::CUPTI.CUptiResult CuptiEnableCallback(uint enable, global::CUPTI.CUptiSubscriber_st subscriber, global::CUPTI.CUptiCallbackDomain domain, uint cbid)
        {
            var __arg1 = subscriber == null ? global::System.IntPtr.Zero : subscriber.__Instance;
            var __ret = __Internal.CuptiEnableCallback(enable, __arg1, domain, cbid);
            return __ret;
        }

        public static global::CUPTI.CUptiResult CuptiEnableDomain(uint enable, global::CUPTI.CUptiSubscriber_st subscriber, global::CUPTI.CUptiCallbackDomain domain)
        {
            var __arg1 = subscriber == null ? global::System.IntPtr.Zero : subscriber.__Instance;
            var __ret = __Internal.CuptiEnableDomain(enable, __arg1, domain);
            return __ret;
        }

        /// <summary>
        /// Same conversion as CuptiEnableDomain, without a domain argument.
        /// </summary>
        public static global::CUPTI.CUptiResult CuptiEnableAllDomains(uint enable, global::CUPTI.CUptiSubscriber_st subscriber)
        {
            var __arg1 = subscriber == null ? global::System.IntPtr.Zero : subscriber.__Instance;
            var __ret = __Internal.CuptiEnableAllDomains(enable, __arg1);
            return __ret;
        }

        /// <summary>
        /// name is a caller-supplied location that receives the address of character data. No
        /// managed string is built, so conversion, for example with Marshal.PtrToStringAnsi, is
        /// left to the caller.
        /// </summary>
        public static global::CUPTI.CUptiResult CuptiGetCallbackName(global::CUPTI.CUptiCallbackDomain domain, uint cbid, sbyte** name)
        {
            var __ret = __Internal.CuptiGetCallbackName(domain, cbid, name);
            return __ret;
        }
    }
}
