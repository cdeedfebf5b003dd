namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;
    using global::System.Security;

    /// <summary>
    /// Static wrappers over the event API. Each public method forwards to the matching extern in
    /// __Internal and returns CUptiResult unchanged. No error code is turned into an exception, so
    /// every caller must check the result.
    /// </summary>
    public unsafe class cupti_events
    {
        /// <summary>
        /// <para>Set the Event Collection Mode.</para>
        /// <para>Set the Event collection mode which controls the amount of data collected by</para>
        /// <para>CUPTI. See CUpti_EventCollectionMode for mode description.</para>
        /// </summary>
        public partial struct __Internal
        {
            /// <summary>
            /// The externs are split across partial __Internal declarations so that each one sits
            /// next to its wrapper. SuppressUnmanagedCodeSecurity skips the per-call security stack
            /// walk.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiSetEventCollectionMode")]
            internal static extern CUPTI.CUptiResult CuptiSetEventCollectionMode(global::System.IntPtr
                context, CUPTI.CUptiEventCollectionMode mode);
        }

        /// <summary>
        /// <para>Set the Event Collection Mode.</para>
        /// <para>Set the Event collection mode which controls the amount of data collected by</para>
        /// <para>CUPTI. See CUpti_EventCollectionMode for mode description.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiSetEventCollectionMode(CUPTI.CUctx_st context,
            CUPTI.CUptiEventCollectionMode mode)
        {
            // A null context is passed as a null pointer; the native side decides what that means.
            var __arg0 = ReferenceEquals(context, null) ? global::System.IntPtr.Zero : context.__Instance;
            var __ret =
                __Internal.CuptiSetEventCollectionMode(__arg0, mode);
            return __ret;
        }

        /// <summary>
        /// <para>Read a device attribute.</para>
        /// <para>Returns in \p *value the value of the attribute specified by \p attrib</para>
        /// <para>for the device specified by \p device. The parameter \p *valueSize</para>
        /// <para>indicates the size of the memory region pointed to by \p value as</para>
        /// <para>passed in. If \p *valueSize is smaller than the size of the attribute,</para>
        /// <para>the attribute value is not returned and \p *valueSize is set to the</para>
        /// <para>required size for the attribute. This allows the caller to determine</para>
        /// <para>the required size for the attribute and to allocate an appropriately</para>
        /// <para>sized buffer before re-attempting to get the attribute. If the attribute</para>
        /// <para>is returned \p *valueSize is updated to contain the number of bytes</para>
        /// <para>actually returned.</para>
        /// </summary>
        public partial struct __Internal
        {
            /// <summary>
            /// value is a raw address, so the managed side does no size checking at all.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiDeviceGetAttribute")]
            internal static extern CUPTI.CUptiResult CuptiDeviceGetAttribute(int device,
                CUPTI.CUptiDeviceAttribute attrib, ulong* valueSize, global::System.IntPtr value);
        }

        /// <summary>
        /// <para>Read a device attribute.</para>
        /// <para>Returns in \p *value the value of the attribute specified by \p attrib</para>
        /// <para>for the device specified by \p device. The parameter \p *valueSize</para>
        /// <para>indicates the size of the memory region pointed to by \p value as</para>
        /// <para>passed in. If \p *valueSize is smaller than the size of the attribute,</para>
        /// <para>the attribute value is not returned and \p *valueSize is set to the</para>
        /// <para>required size for the attribute. This allows the caller to determine</para>
        /// <para>the required size for the attribute and to allocate an appropriately</para>
        /// <para>sized buffer before re-attempting to get the attribute. If the attribute</para>
        /// <para>is returned \p *valueSize is updated to contain the number of bytes</para>
        /// <para>actually returned.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiDeviceGetAttribute(int device,
            CUPTI.CUptiDeviceAttribute attrib, ref ulong valueSize, IntPtr value)
        {
            // fixed pins valueSize so the GC cannot move it while native code reads and rewrites
            // it. The pointer is valid only inside this block, so native code must not keep it.
            fixed (ulong* __valueSize0 = &valueSize)
            {
                // The caller allocates value with at least valueSize bytes. For a 4-byte
                // attribute, pass valueSize 4 and a 4-byte buffer; on return valueSize holds the
                // bytes written, or the required size if the buffer was too small.
                var __ret = __Internal.CuptiDeviceGetAttribute(device, attrib, __valueSize0, value);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Get the CUPTI timestamp.</para>
        /// <para>Returns a timestamp normalized to correspond with the start and end</para>
        /// <para>timestamps reported in the CUPTI activity records for the specified</para>
        /// <para>context. The timestamp reported by CUPTI activity records is</para>
        /// <para>normalized to begin at 0.</para>
        /// <para>\note The actual value returned is the current device globaltimer</para>
        /// <para>adjusted by a delta to normalize the timestamp.</para>
        /// </summary>
        public partial struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiDeviceGetTimestamp")]
            internal static extern CUPTI.CUptiResult CuptiDeviceGetTimestamp(global::System.IntPtr context,
                ulong* timestamp);
        }

        /// <summary>
        /// <para>Get the CUPTI timestamp.</para>
        /// <para>Returns a timestamp normalized to correspond with the start and end</para>
        /// <para>timestamps reported in the CUPTI activity records for the specified</para>
        /// <para>context. The timestamp reported by CUPTI activity records is</para>
        /// <para>normalized to begin at 0.</para>
        /// <para>\note The actual value returned is the current device globaltimer</para>
        /// <para>adjusted by a delta to normalize the timestamp.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiDeviceGetTimestamp(CUPTI.CUctx_st context, ref ulong
            timestamp)
        {
            // A null context is passed as a null pointer.
            var __arg0 = ReferenceEquals(context, null) ? global::System.IntPtr.Zero : context.__Instance;
            // The 64-bit timestamp is written straight into the caller's variable while it is
            // pinned.
            fixed (ulong* __timestamp0 = &timestamp)
            {
                var __ret = __Internal.CuptiDeviceGetTimestamp(__arg0, __timestamp0);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Get number of event domains available on a device.</para>
        /// <para>Returns the number of event domains available on a device.</para>
        /// </summary>
        public partial struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiDeviceGetNumEventDomains")]
            internal static extern CUPTI.CUptiResult CuptiDeviceGetNumEventDomains(int device, uint* numDomains);
        }

        /// <summary>
        /// <para>Get number of event domains available on a device.</para>
        /// <para>Returns the number of event domains available on a device.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiDeviceGetNumEventDomains(int device, ref uint numDomains)
        {
            // Usually called first, to size the domain array passed to
            // CuptiDeviceEnumEventDomains.
            fixed (uint* __numDomains0 = &numDomains)
            {
                var __ret = __Internal.CuptiDeviceGetNumEventDomains(device, __numDomains0);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Enumerates the event domains available on a device.</para>
        /// <para>Returns an array of event domain IDs in \p domainArray. The</para>
        /// <para>size of the \p domainArray buffer is given by</para>
        /// <para>\p *arraySizeBytes. The size of the \p domainArray buffer must</para>
        /// <para>be at least</para>
        /// <para>\p numDomains * sizeof(CUpti_EventDomainID) or else all event domains</para>
        /// <para>will not be returned. The value returned in \p *arraySizeBytes</para>
        /// <para>contains the number of bytes returned in \p domainArray.</para>
        /// </summary>
        public partial struct __Internal
        {
            /// <summary>
            /// Domain IDs are 32-bit in this binding, hence uint*. Array sizes are in bytes.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiDeviceEnumEventDomains")]
            internal static extern CUPTI.CUptiResult CuptiDeviceEnumEventDomains(int device, ulong*
                arraySizeBytes, uint* domainArray);
        }

        /// <summary>
        /// <para>Enumerates the event domains available on a device.</para>
        /// <para>Returns an array of event domain IDs in \p domainArray. The</para>
        /// <para>size of the \p domainArray buffer is given by</para>
        /// <para>\p *arraySizeBytes. The size of the \p domainArray buffer must</para>
        /// <para>be at least</para>
        /// <para>\p numDomains * sizeof(CUpti_EventDomainID) or else all event domains</para>
        /// <para>will not be returned. The value returned in \p *arraySizeBytes</para>
        /// <para>contains the number of bytes returned in \p domainArray.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiDeviceEnumEventDomains(int device, ref ulong arraySizeBytes,
            ref uint domainArray)
        {
            // Pinning ref domainArray fixes one element's address only. Pass the first element of
            // an array (ref ids[0]) and its size in bytes, not elements: 6 domains need 6 * 4 =
            // 24. A lone uint with a larger size lets native code write past it.
            fixed (ulong* __arraySizeBytes0 = &arraySizeBytes)
            fixed (uint* __domainArray1 = &domainArray)
            {
                // On return arraySizeBytes holds the bytes actually written; divide by 4 for the
                // count, so 24 means 6 IDs.
                var __ret = __Internal.CuptiDeviceEnumEventDomains(device, __arraySizeBytes0, __domainArray1);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Read an event domain attribute.</para>
        /// <para>Returns an event domain attribute in \p *value. The size of the</para>
        /// <para>\p value buffer is given by \p *valueSize. The value returned in</para>
        /// <para>\p *valueSize contains the number of bytes returned in \p value.</para>
        /// <para>If the attribute value is not large enough the required size is</para>
        /// <para>returned in \p *valueSize.</para>
        /// </summary>
        public partial struct __Internal
        {
            /// <summary>
            /// Same sizing protocol as CuptiDeviceGetAttribute: valueSize is read as capacity and
            /// rewritten with the written or required size.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiDeviceGetEventDomainAttribute")]
            internal static extern CUPTI.CUptiResult CuptiDeviceGetEventDomainAttribute(int device, uint
                eventDomain, CUPTI.CUptiEventDomainAttribute attrib, ulong* valueSize, global::System.IntPtr
                value);
        }

        /// <summary>
        /// <para>Read an event domain attribute.</para>
        /// <para>Returns an event domain attribute in \p *value. The size of the</para>
        /// <para>\p value buffer is given by \p *valueSize. The value returned in</para>
        /// <para>\p *valueSize contains the number of bytes returned in \p value.</para>
        /// <para>If the attribute value is not large enough the required size is</para>
        /// <para>returned in \p *valueSize.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiDeviceGetEventDomainAttribute(int device, uint eventDomain,
            CUPTI.CUptiEventDomainAttribute attrib, ref ulong valueSize, IntPtr value)
        {
            // valueSize is pinned for the duration of the call only.
            fixed (ulong* __valueSize0 = &valueSize)
            {
                var __ret = __Internal.CuptiDeviceGetEventDomainAttribute(device, eventDomain, attrib, __valueSize0,
                    value);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Get number of event domains available on any device.</para>
        /// <para>Returns the total number of event domains available on any</para>
        /// <para>CUDA-capable device.</para>
        /// </summary>
        public partial struct __Internal
        {
            /// <summary>
            /// Counts domains across all devices, so it can exceed the count for any single device.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiGetNumEventDomains")]
            internal static extern CUPTI.CUptiResult CuptiGetNumEventDomains(uint* numDomains);
        }

        /// <summary>
        /// <para>Get number of event domains available on any device.</para>
        /// <para>Returns the total number of event domains available on any</para>
        /// <para>CUDA-capable device.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiGetNumEventDomains(ref uint numDomains)
        {
            // Use this count, not a per-device one, to size the array for CuptiEnumEventDomains.
            fixed (uint* __numDomains0 = &numDomains)
            {
                var __ret = __Internal.CuptiGetNumEventDomains(__numDomains0);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Enumerates all the event domains available on any device.</para>
        /// <para>Returns an array of event domain IDs in \p domainArray. The</para>
        /// <para>size of the \p domainArray buffer is given by</para>
        /// <para>\p *arraySizeBytes. The size of the \p domainArray buffer must</para>
        /// <para>be at least</para>
        /// <para>\p numDomains * sizeof(CUpti_EventDomainID)</para>
        /// <para>or else all event domains available will not be returned.</para>
        /// <para>The value returned in \p *arraySizeBytes contains the number of bytes</para>
        /// <para>returned in \p domainArray.</para>
        /// </summary>
        public partial struct __Internal
        {
            /// <summary>
            /// Same byte-size protocol as CuptiDeviceEnumEventDomains, without a device argument.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEnumEventDomains")]
            internal static extern CUPTI.CUptiResult CuptiEnumEventDomains(ulong* arraySizeBytes, uint*
                domainArray);
        }

        /// <summary>
        /// <para>Enumerates all the event domains available on any device.</para>
        /// <para>Returns an array of event domain IDs in \p domainArray. The</para>
        /// <para>size of the \p domainArray buffer is given by</para>
        /// <para>\p *arraySizeBytes. The size of the \p domainArray buffer must</para>
        /// <para>be at least</para>
        /// <para>\p numDomains * sizeof(CUpti_EventDomainID)</para>
        /// <para>or else all event domains available will not be returned.</para>
        /// <para>The value returned in \p *arraySizeBytes contains the number of bytes</para>
        /// <para>returned in \p domainArray.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEnumEventDomains(ref ulong arraySizeBytes, ref uint
            domainArray)
        {
            // Pass the first element of an array sized from CuptiGetNumEventDomains. For example,
            // 10 domains need arraySizeBytes 40.
            fixed (ulong* __arraySizeBytes0 = &arraySizeBytes)
            fixed (uint* __domainArray1 = &domainArray)
            {
                var __ret = __Internal.CuptiEnumEventDomains(__arraySizeBytes0, __domainArray1);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Read an event domain attribute.</para>
        /// <para>Returns an event domain attribute in \p *value. The size of the</para>
        /// <para>\p value buffer is given by \p *valueSize. The value returned in</para>
        /// <para>\p *valueSize contains the number of bytes returned in \p value.</para>
        /// <para>If the attribute value is not large enough the required size is</para>
        /// <para>returned in \p *valueSize.</para>
        /// </summary>
        public partial struct __Internal
        {
            /// <summary>
            /// Domain-level attribute read that takes no device, unlike
            /// CuptiDeviceGetEventDomainAttribute.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventDomainGetAttribute")]
            internal static extern CUPTI.CUptiResult CuptiEventDomainGetAttribute(uint eventDomain,
                CUPTI.CUptiEventDomainAttribute attrib, ulong* valueSize, global::System.IntPtr value);
        }

        /// <summary>
        /// <para>Read an event domain attribute.</para>
        /// <para>Returns an event domain attribute in \p *value. The size of the</para>
        /// <para>\p value buffer is given by \p *valueSize. The value returned in</para>
        /// <para>\p *valueSize contains the number of bytes returned in \p value.</para>
        /// <para>If the attribute value is not large enough the required size is</para>
        /// <para>returned in \p *valueSize.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventDomainGetAttribute(uint eventDomain,
            CUPTI.CUptiEventDomainAttribute attrib, ref ulong valueSize, IntPtr value)
        {
            // valueSize is capacity on entry and written or required size on return.
            fixed (ulong* __valueSize0 = &valueSize)
            {
                var __ret = __Internal.CuptiEventDomainGetAttribute(eventDomain, attrib, __valueSize0, value);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Returns the number of events in \p domain.</para>
        /// </summary>
        public partial struct __Internal
        {
            /// <summary>
            /// The result sizes the array for CuptiEventDomainEnumEvents.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventDomainGetNumEvents")]
            internal static extern CUPTI.CUptiResult CuptiEventDomainGetNumEvents(uint eventDomain, uint*
                numEvents);
        }

        /// <summary>
        /// <para>Returns the number of events in \p domain.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventDomainGetNumEvents(uint eventDomain, ref uint numEvents)
        {
            // numEvents is pinned so native code can write the count directly.
            fixed (uint* __numEvents0 = &numEvents)
            {
                var __ret = __Internal.CuptiEventDomainGetNumEvents(eventDomain, __numEvents0);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Returns an array of event IDs in \p eventArray. The size of the \p</para>
        /// <para>eventArray buffer is given by \p *arraySizeBytes. The size of the</para>
        /// <para>\p eventArray buffer must be at least \p numDomainEvents *</para>
        /// <para>sizeof(CUpti_EventID) or all events in the domain will not be</para>
        /// <para>returned. The value returned in \p *arraySizeBytes contains the</para>
        /// <para>number of bytes returned in \p eventArray.</para>
        /// </summary>
        public partial struct __Internal
        {
            /// <summary>
            /// Event IDs are 32-bit here, hence uint*. Array sizes are in bytes.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventDomainEnumEvents")]
            internal static extern CUPTI.CUptiResult CuptiEventDomainEnumEvents(uint eventDomain, ulong*
                arraySizeBytes, uint* eventArray);
        }

        /// <summary>
        /// <para>Returns an array of event IDs in \p eventArray. The size of the \p</para>
        /// <para>eventArray buffer is given by \p *arraySizeBytes. The size of the</para>
        /// <para>\p eventArray buffer must be at least \p numDomainEvents *</para>
        /// <para>sizeof(CUpti_EventID) or all events in the domain will not be</para>
        /// <para>returned. The value returned in \p *arraySizeBytes contains the</para>
        /// <para>number of bytes returned in \p eventArray.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventDomainEnumEvents(uint eventDomain, ref ulong
            arraySizeBytes, ref uint eventArray)
        {
            // Pass the first element of an event ID array and its size in bytes. For example, 12
            // events need 12 * 4 = 48.
            fixed (ulong* __arraySizeBytes0 = &arraySizeBytes)
            fixed (uint* __eventArray1 = &eventArray)
            {
                // On return arraySizeBytes is the bytes written; 48 means 12 event IDs.
                var __ret = __Internal.CuptiEventDomainEnumEvents(eventDomain, __arraySizeBytes0, __eventArray1);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Read an event attribute.</para>
        /// <para>Returns an event attribute in \p *value. The size of the \p value buffer</para>
        /// <para>is given by \p *valueSize. The value returned in \p *valueSize</para>
        /// <para>contains the number of bytes returned in \p value.</para>
        /// <para>If the attribute value is not large enough the required size is</para>
        /// <para>returned in \p *valueSize.</para>
        /// </summary>
        public partial struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGetAttribute")]
            internal static extern CUPTI.CUptiResult CuptiEventGetAttribute(uint @event, CUPTI.CUptiEventAttribute attrib, ulong* valueSize, global::System.IntPtr value);
        }

        /// <summary>
        /// <para>Read an event attribute.</para>
        /// <para>Returns an event attribute in \p *value. The size of the \p value buffer</para>
        /// <para>is given by \p *valueSize. The value returned in \p *valueSize</para>
        /// <para>contains the number of bytes returned in \p value.</para>
        /// <para>If the attribute value is not large enough the required size is</para>
        /// <para>returned in \p *valueSize.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGetAttribute(uint @event, CUPTI.CUptiEventAttribute attrib, ref ulong valueSize, IntPtr value)
        {
            // Same capacity-in, size-out protocol as the other attribute reads.
            fixed (ulong* __valueSize0 = &valueSize)
            {
                var __ret = __Internal.CuptiEventGetAttribute(@event, attrib, __valueSize0, value);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Find an event by name.</para>
        /// <para>Find an event by name. \p eventName is a null terminated event name</para>
        /// <para>string.</para>
        /// <para>\note Event names are not unique across event domains. Event names are</para>
        /// <para>unique within a event domain.</para>
        /// </summary>
        public partial struct __Internal
        {
            /// <summary>
            /// LPUTF8Str makes the marshaller pass a temporary null-terminated UTF-8 copy for the
            /// duration of the call; a null string is passed as a null pointer. This marshalling
            /// needs .NET Framework 4.7 or later.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGetIdFromName")]
            internal static extern CUPTI.CUptiResult CuptiEventGetIdFromName(int device, [MarshalAs(UnmanagedType.LPUTF8Str)] string eventName, uint* @event);
        }

        /// <summary>
        /// <para>Find an event by name.</para>
        /// <para>Find an event by name. \p eventName is a null terminated event name</para>
        /// <para>string.</para>
        /// <para>\note Event names are not unique across event domains. Event names are</para>
        /// <para>unique within a event domain.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGetIdFromName(int device, string eventName, ref uint @event)
        {
            // Because names repeat across domains, the ID found is specific to the given device's
            // lookup; check the result before using event.
            fixed (uint* __event0 = &@event)
            {
                var __ret = __Internal.CuptiEventGetIdFromName(device, eventName, __event0);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Create a new event group for a context.</para>
        /// <para>Creates a new event group for \p context and returns the new group in</para>
        /// <para>\p *eventGroup.</para>
        /// </summary>
        public partial struct __Internal
        {
            /// <summary>
            /// Native code writes the new group handle into *eventGroup. That handle is the IntPtr
            /// the other group calls expect.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGroupCreate")]
            internal static extern CUPTI.CUptiResult CuptiEventGroupCreate(global::System.IntPtr context,
                void** eventGroup, uint flags);
        }

        /// <summary>
        /// <para>Create a new event group for a context.</para>
        /// <para>Creates a new event group for \p context and returns the new group in</para>
        /// <para>\p *eventGroup.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGroupCreate(CUPTI.CUctx_st context, void** eventGroup,
            uint flags)
        {
            // A null context is passed as a null pointer.
            var __arg0 = ReferenceEquals(context, null) ? global::System.IntPtr.Zero : context.__Instance;
            // eventGroup is passed through unpinned, so it must point at memory that cannot move
            // during the call, such as a local variable or a fixed field.
            var __ret = __Internal.CuptiEventGroupCreate(__arg0, eventGroup, flags);
            return __ret;
        }

        /// <summary>
        /// <para>Destroy an event group.</para>
        /// <para>Destroy \p eventGroup and free its resources. All event groups</para>
        /// <para>created for a context are automatically destroyed when the context</para>
        /// <para>is destroyed.</para>
        /// </summary>
        public partial struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGroupDestroy")]
            internal static extern CUPTI.CUptiResult CuptiEventGroupDestroy(global::System.IntPtr eventGroup);
        }

        /// <summary>
        /// <para>Destroy an event group.</para>
        /// <para>Destroy \p eventGroup and free its resources. All event groups</para>
        /// <para>created for a context are automatically destroyed when the context</para>
        /// <para>is destroyed.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGroupDestroy(IntPtr eventGroup)
        {
            // After this call, or after the owning context is destroyed, the handle no longer
            // refers to a live group.
            var __ret = __Internal.CuptiEventGroupDestroy(eventGroup);
            return __ret;
        }

        /// <summary>
        /// <para>Read an event group attribute.</para>
        /// <para>Returns an event group attribute in \p *value. The size of the</para>
        /// <para>\p value buffer is given by \p *valueSize. The value returned in</para>
        /// <para>\p *valueSize contains the number of bytes returned in \p value.</para>
        /// <para>If the attribute value is not large enough the required size is</para>
        /// <para>returned in \p *valueSize.</para>
        /// </summary>
        public partial struct __Internal
        {
            /// <summary>
            /// Same capacity-in, size-out protocol as the other attribute reads.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGroupGetAttribute")]
            internal static extern CUPTI.CUptiResult CuptiEventGroupGetAttribute(global::System.IntPtr
                eventGroup, CUPTI.CUptiEventGroupAttribute attrib, ulong* valueSize, global::System.IntPtr
                value);
        }

        /// <summary>
        /// <para>Read an event group attribute.</para>
        /// <para>Returns an event group attribute in \p *value. The size of the</para>
        /// <para>\p value buffer is given by \p *valueSize. The value returned in</para>
        /// <para>\p *valueSize contains the number of bytes returned in \p value.</para>
        /// <para>If the attribute value is not large enough the required size is</para>
        /// <para>returned in \p *valueSize.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGroupGetAttribute(IntPtr eventGroup,
            CUPTI.CUptiEventGroupAttribute attrib, ref ulong valueSize, IntPtr value)
        {
            // valueSize is pinned because native code rewrites it.
            fixed (ulong* __valueSize0 = &valueSize)
            {
                var __ret = __Internal.CuptiEventGroupGetAttribute(eventGroup, attrib, __valueSize0, value);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Write an event group attribute.</para>
        /// <para>Write an event group attribute.</para>
        /// </summary>
        public partial struct __Internal
        {
            /// <summary>
            /// valueSize is passed by value because a write only reads the size; nothing is written
            /// back.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGroupSetAttribute")]
            internal static extern CUPTI.CUptiResult CuptiEventGroupSetAttribute(global::System.IntPtr
                eventGroup, CUPTI.CUptiEventGroupAttribute attrib, ulong valueSize, global::System.IntPtr
                value);
        }

        /// <summary>
        /// <para>Write an event group attribute.</para>
        /// <para>Write an event group attribute.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGroupSetAttribute(IntPtr eventGroup,
            CUPTI.CUptiEventGroupAttribute attrib, ulong valueSize, IntPtr value)
        {
            // value must point to exactly the attribute's size. For a 4-byte attribute, pass
            // valueSize 4.
            var __ret = __Internal.CuptiEventGroupSetAttribute(eventGroup, attrib, valueSize, value);
            return __ret;
        }

        /// <summary>
        /// <para>Add an event to an event group.</para>
        /// <para>Add an event to an event group. The event add can fail for a number</para>
        /// <para>of reasons:</para>
        /// <para>\li The event group is enabled</para>
        /// <para>\li The event does not belong to the same event domain as the events</para>
        /// <para>that have already been added to the group.</para>
        /// <para>\li The event group already contains the maximum number of events supported</para>
        /// <para>by the device.</para>
        /// </summary>
        public partial struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGroupAddEvent")]
            internal static extern CUPTI.CUptiResult CuptiEventGroupAddEvent(global::System.IntPtr eventGroup, uint @event);
        }

        /// <summary>
        /// <para>Add an event to an event group.</para>
        /// <para>Add an event to an event group. The event add can fail for a number</para>
        /// <para>of reasons:</para>
        /// <para>\li The event group is enabled</para>
        /// <para>\li The event does not belong to the same event domain as the events</para>
        /// <para>that have already been added to the group.</para>
        /// <para>\li The event group already contains the maximum number of events supported</para>
        /// <para>by the device.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGroupAddEvent(IntPtr eventGroup, uint @event)
        {
            // Add all events before CuptiEventGroupEnable, since adding fails on an enabled group.
            // Every event must come from the same domain as those already added.
            var __ret = __Internal.CuptiEventGroupAddEvent(eventGroup, @event);
            return __ret;
        }

        /// <summary>
        /// <para>Remove an event from an event group.</para>
        /// <para>Remove \p event from the an event group. The event remove can</para>
        /// <para>fail if the event group is enabled.</para>
        /// </summary>
        public partial struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGroupRemoveEvent")]
            internal static extern CUPTI.CUptiResult CuptiEventGroupRemoveEvent(global::System.IntPtr eventGroup, uint @event);
        }

        /// <summary>
        /// <para>Remove an event from an event group.</para>
        /// <para>Remove \p event from the an event group. The event remove can</para>
        /// <para>fail if the event group is enabled.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGroupRemoveEvent(IntPtr eventGroup, uint @event)
        {
            // Fails on an enabled group, so disable the group first.
            var __ret = __Internal.CuptiEventGroupRemoveEvent(eventGroup, @event);
            return __ret;
        }

        /// <summary>
        /// <para>Remove all events from an event group.</para>
        /// <para>Remove all events from an event group. The events remove can</para>
        /// <para>fail if the event group is enabled.</para>
        /// </summary>
        public partial struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGroupRemoveAllEvents")]
            internal static extern CUPTI.CUptiResult CuptiEventGroupRemoveAllEvents(global::System.IntPtr eventGroup);
        }

        /// <summary>
        /// <para>Remove all events from an event group.</para>
        /// <para>Remove all events from an event group. The events remove can</para>
        /// <para>fail if the event group is enabled.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGroupRemoveAllEvents(IntPtr eventGroup)
        {
            // Same rule: the group must be disabled.
            var __ret = __Internal.CuptiEventGroupRemoveAllEvents(eventGroup);
            return __ret;
        }

        /// <summary>
        /// <para>Zero all the event counts in an event group.</para>
        /// <para>Zero all the event counts in an event group.</para>
        /// </summary>
        public partial struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGroupResetAllEvents")]
            internal static extern CUPTI.CUptiResult CuptiEventGroupResetAllEvents(global::System.IntPtr
                eventGroup);
        }

        /// <summary>
        /// <para>Zero all the event counts in an event group.</para>
        /// <para>Zero all the event counts in an event group.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGroupResetAllEvents(IntPtr eventGroup)
        {
            // Zeros counts without starting or stopping collection; enabling also zeros them.
            var __ret = __Internal.CuptiEventGroupResetAllEvents(eventGroup);
            return __ret;
        }

        /// <summary>
        /// <para>Enable an event group.</para>
        /// <para>Enable an event group. Enabling an event group zeros the value of all</para>
        /// <para>the events in the group and then starts collection of those</para>
        /// <para>events.</para>
        /// </summary>
        public partial struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGroupEnable")]
            internal static extern CUPTI.CUptiResult CuptiEventGroupEnable(global::System.IntPtr eventGroup);
        }

        /// <summary>
        /// <para>Enable an event group.</para>
        /// <para>Enable an event group. Enabling an event group zeros the value of all</para>
        /// <para>the events in the group and then starts collection of those</para>
        /// <para>events.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGroupEnable(IntPtr eventGroup)
        {
            // Enabling zeros all counts, so read values only after the work to be measured, never
            // across a re-enable.
            var __ret = __Internal.CuptiEventGroupEnable(eventGroup);
            return __ret;
        }

        /// <summary>
        /// <para>Disable an event group.</para>
        /// <para>Disable an event group. Disabling an event group stops collection</para>
        /// <para>of events contained in the group.</para>
        /// </summary>
        public partial struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGroupDisable")]
            internal static extern CUPTI.CUptiResult CuptiEventGroupDisable(global::System.IntPtr eventGroup);
        }

        /// <summary>
        /// <para>Disable an event group.</para>
        /// <para>Disable an event group. Disabling an event group stops collection</para>
        /// <para>of events contained in the group.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGroupDisable(IntPtr eventGroup)
        {
            // Counts stay readable after disabling; only collection stops.
            var __ret = __Internal.CuptiEventGroupDisable(eventGroup);
            return __ret;
        }

        /// <summary>
        /// <para>Read the value for an event in an event group.</para>
        /// <para>Read the value for an event in an event group. The event value is</para>
        /// <para>returned in the \p eventValueBuffer buffer. \p</para>
        /// <para>eventValueBufferSizeBytes indicates the size of the</para>
        /// <para>\p eventValueBuffer buffer. The buffer must be at least</para>
        /// <para>sizeof(uint32_t) if ::CUpti_EventGroupAttribute</para>
        /// <para>::CUPTI_EVENT_GROUP_ATTR_PROPAGATE is 0, otherwise it must be at</para>
        /// <para>least (sizeof(uint64_t) * number of domain instances)</para>
        /// <para>If the buffer size is not at least this required amount, the function</para>
        /// <para>will return error code ::CUPTI_ERROR_PARAMETER_SIZE_NOT_SUFFICIENT. It</para>
        /// <para>is allowed, but not required, to call</para>
        /// <para>cuptiEventGroupReadEvent while a context is active (for instance,</para>
        /// <para>inside the callback where the context is ready, or after the</para>
        /// <para>kernel launch in with the synchronization callback). If the</para>
        /// <para>\p flags parameter CUPTI_EVENT_READ_FLAG_FORCE_INTR is specified,</para>
        /// <para>then it is required that a context is active. This function readsof.</para>
        /// <para>the event counter 32-bit or 64-bit values, depending on the event.</para>
        /// <para>One should always use 64 bit values to process lo 32-bit</para>
        /// <para>values.</para>
        /// </summary>
        public partial struct __Internal
        {
            /// <summary>
            /// The buffer is ulong* even for 32-bit events, so values can always be handled as
            /// 64-bit.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGroupReadEvent")]
            internal static extern CUPTI.CUptiResult CuptiEventGroupReadEvent(global::System.IntPtr
                eventGroup, CUPTI.CUptiReadEventFlags flags, uint @event, ulong*
                eventValueBufferSizeBytes, ulong* eventValueBuffer);
        }

        /// <summary>
        /// <para>Read the value for an event in an event group.</para>
        /// <para>Read the value for an event in an event group. The event value is</para>
        /// <para>returned in the \p eventValueBuffer buffer. \p</para>
        /// <para>eventValueBufferSizeBytes indicates the size of the</para>
        /// <para>\p eventValueBuffer buffer. The buffer must be at least</para>
        /// <para>sizeof(uint32_t) if ::CUpti_EventGroupAttribute</para>
        /// <para>::CUPTI_EVENT_GROUP_ATTR_PROPAGATE is 0, otherwise it must be at</para>
        /// <para>least (sizeof(uint64_t) * number of domain instances)</para>
        /// <para>If the buffer size is not at least this required amount, the function</para>
        /// <para>will return error code ::CUPTI_ERROR_PARAMETER_SIZE_NOT_SUFFICIENT. It</para>
        /// <para>is allowed, but not required, to call</para>
        /// <para>cuptiEventGroupReadEvent while a context is active (for instance,</para>
        /// <para>inside the callback where the context is ready, or after the</para>
        /// <para>kernel launch in with the synchronization callback). If the</para>
        /// <para>\p flags parameter CUPTI_EVENT_READ_FLAG_FORCE_INTR is specified,</para>
        /// <para>then it is required that a context is active. This function readsof.</para>
        /// <para>the event counter 32-bit or 64-bit values, depending on the event.</para>
        /// <para>One should always use 64 bit values to process lo 32-bit</para>
        /// <para>values.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGroupReadEvent(IntPtr eventGroup,
            CUPTI.CUptiReadEventFlags flags, uint @event, ref ulong eventValueBufferSizeBytes, ref ulong
            eventValueBuffer)
        {
            // One ulong gives 8 bytes. If more space is needed, as the summary describes for
            // several domain instances, pass the first element of a ulong array: 4 instances need
            // 4 * 8 = 32 bytes.
            fixed (ulong* __eventValueBufferSizeBytes0 = &eventValueBufferSizeBytes)
            fixed (ulong* __eventValueBuffer1 = &eventValueBuffer)
            {
                // eventValueBufferSizeBytes is a byte capacity on entry, not an element count.
                var __ret = __Internal.CuptiEventGroupReadEvent(eventGroup, flags, @event,
                    __eventValueBufferSizeBytes0, __eventValueBuffer1);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Read the values for all the events in an event group.</para>
        /// <para>Read the values for all the events in an event group. The event</para>
        /// <para>values are returned in the \p eventValueBuffer buffer. The size of the</para>
        /// <para>\p eventValueBuffer buffer is given by \p</para>
        /// <para>eventValueBufferSizeBytes. The values for the events are returned in the</para>
        /// <para>order that the events were added to the group and the event ids for those</para>
        /// <para>values are returned in \p eventIdArray in the same order. The size</para>
        /// <para>of the \p eventIdArray buffer is given by \p eventIdArraySizeBytes.</para>
        /// <para>The number of event ids returned in \p eventIdArray is given by \p</para>
        /// <para>numEventIdsRead.</para>
        /// </summary>
        public partial struct __Internal
        {
            /// <summary>
            /// Values and IDs come in two separate buffers, each with its own byte size.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGroupReadAllEvents")]
            internal static extern CUPTI.CUptiResult CuptiEventGroupReadAllEvents(global::System.IntPtr
                eventGroup, CUPTI.CUptiReadEventFlags flags, ulong* eventValueBufferSizeBytes, ulong*
                eventValueBuffer, ulong* eventIdArraySizeBytes, uint* eventIdArray, ulong* numEventIdsRead);
        }

        /// <summary>
        /// <para>Read the values for all the events in an event group.</para>
        /// <para>Read the values for all the events in an event group. The event</para>
        /// <para>values are returned in the \p eventValueBuffer buffer. The size of the</para>
        /// <para>\p eventValueBuffer buffer is given by \p</para>
        /// <para>eventValueBufferSizeBytes. The values for the events are returned in the</para>
        /// <para>order that the events were added to the group and the event ids for those</para>
        /// <para>values are returned in \p eventIdArray in the same order. The size</para>
        /// <para>of the \p eventIdArray buffer is given by \p eventIdArraySizeBytes.</para>
        /// <para>The number of event ids returned in \p eventIdArray is given by \p</para>
        /// <para>numEventIdsRead.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGroupReadAllEvents(IntPtr eventGroup,
            CUPTI.CUptiReadEventFlags flags, ref ulong eventValueBufferSizeBytes, ref ulong
            eventValueBuffer, ref ulong eventIdArraySizeBytes, ref uint eventIdArray, ref ulong numEventIdsRead)
        {
            // Each of the five arguments is pinned for this call only. If each event yields one
            // value, 3 events need a 3 * 8 = 24-byte value buffer and a 3 * 4 = 12-byte ID array,
            // and numEventIdsRead returns 3.
            fixed (ulong* __eventValueBufferSizeBytes0 = &eventValueBufferSizeBytes)
            fixed (ulong* __eventValueBuffer1 = &eventValueBuffer)
            fixed (ulong* __eventIdArraySizeBytes2 = &eventIdArraySizeBytes)
            fixed (uint* __eventIdArray3 = &eventIdArray)
            fixed (ulong* __numEventIdsRead4 = &numEventIdsRead)
            {
                // Values follow add order, and eventIdArray uses the same order, so value i
                // belongs to ID i.
                var __ret = __Internal.CuptiEventGroupReadAllEvents(eventGroup, flags, __eventValueBufferSizeBytes0,
                    __eventValueBuffer1, __eventIdArraySizeBytes2, __eventIdArray3, __numEventIdsRead4);
                return __ret;
            }
        }

        /// <summary>
        /// <para>For a set of events, get the grouping that indicates the number of</para>
        /// <para>passes and the event groups necessary to collect the events.</para>
        /// </summary>
        public partial struct __Internal
        {
            /// <summary>
            /// eventIdArraySizeBytes is a byte count of 32-bit IDs.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGroupSetsCreate")]
            internal static extern CUPTI.CUptiResult CuptiEventGroupSetsCreate(global::System.IntPtr
                context, ulong eventIdArraySizeBytes, uint* eventIdArray,
                global::System.IntPtr eventGroupPasses);
        }

        /// <summary>
        /// <para>For a set of events, get the grouping that indicates the number of</para>
        /// <para>passes and the event groups necessary to collect the events.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGroupSetsCreate(CUPTI.CUctx_st context, ulong
            eventIdArraySizeBytes, ref uint eventIdArray, ref CUPTI.CUptiEventGroupSets eventGroupPasses)
        {
            // A null context is passed as a null pointer.
            var __arg0 = ReferenceEquals(context, null) ? global::System.IntPtr.Zero : context.__Instance;
            // Pass the first element of the ID array. For example, 5 events need
            // eventIdArraySizeBytes 5 * 4 = 20.
            fixed (uint* __eventIdArray0 = &eventIdArray)
            {
                var __arg3 = ReferenceEquals(eventGroupPasses, null) ? global::System.IntPtr.Zero :
                    eventGroupPasses.__Instance;
                var __ret = __Internal.CuptiEventGroupSetsCreate(__arg0, eventIdArraySizeBytes, __eventIdArray0,
                    new IntPtr(&__arg3));
                eventGroupPasses = new CUPTI.CUptiEventGroupSets(__arg3.ToPointer(), false);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Destroy an event group sets object.</para>
        /// <para>Destroy \p eventGroupSets and free its resources.</para>
        /// </summary>
        public partial struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGroupSetsDestroy")]
            internal static extern CUPTI.CUptiResult CuptiEventGroupSetsDestroy(global::System.IntPtr
                eventGroupSets);
        }

        /// <summary>
        /// <para>Destroy an event group sets object.</para>
        /// <para>Destroy \p eventGroupSets and free its resources.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGroupSetsDestroy(CUPTI.CUptiEventGroupSets
            eventGroupSets)
        {
            // A null wrapper is passed as a null pointer.
            var __arg0 = ReferenceEquals(eventGroupSets, null) ? global::System.IntPtr.Zero :
                eventGroupSets.__Instance;
            var __ret = __Internal.CuptiEventGroupSetsDestroy(__arg0);
            return __ret;
        }

        /// <summary>
        /// <para>Enable an event group set.</para>
        /// <para>Enable an event group set. Enabling an event group zeros the value of</para>
        /// <para>all the events in all the groups in the set and then starts</para>
        /// <para>collection of those events.</para>
        /// </summary>
        public partial struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGroupSetEnable")]
            internal static extern CUPTI.CUptiResult CuptiEventGroupSetEnable(global::System.IntPtr
                eventGroupSet);
        }

        /// <summary>
        /// <para>Enable an event group set.</para>
        /// <para>Enable an event group set. Enabling an event group zeros the value of</para>
        /// <para>all the events in all the groups in the set and then starts</para>
        /// <para>collection of those events.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGroupSetEnable(CUPTI.CUptiEventGroupSet eventGroupSet)
        {
            // Takes a single group set, not the CUptiEventGroupSets container; null is passed as a
            // null pointer.
            var __arg0 = ReferenceEquals(eventGroupSet, null) ? global::System.IntPtr.Zero :
                eventGroupSet.__Instance;
            var __ret = __Internal.CuptiEventGroupSetEnable(__arg0);
            return __ret;
        }

        /// <summary>
        /// <para>Disable an event group set.</para>
        /// <para>Disable an event group set. Disabling an event group set stops</para>
        /// <para>collection of events contained in the set.</para>
        /// </summary>
        public partial struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEventGroupSetDisable")]
            internal static extern CUPTI.CUptiResult CuptiEventGroupSetDisable(global::System.IntPtr
                eventGroupSet);
        }

        /// <summary>
        /// <para>Disable an event group set.</para>
        /// <para>Disable an event group set. Disabling an event group set stops</para>
        /// <para>collection of events contained in the set.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEventGroupSetDisable(CUPTI.CUptiEventGroupSet eventGroupSet)
        {
            // A null wrapper is passed as a null pointer.
            var __arg0 = ReferenceEquals(eventGroupSet, null) ? global::System.IntPtr.Zero :
                eventGroupSet.__Instance;
            var __ret = __Internal.CuptiEventGroupSetDisable(__arg0);
            return __ret;
        }

        /// <summary>
        /// <para>Enable kernel replay mode for events.</para>
        /// <para>Set CUPTI to replay the kernel to collect all events in the NVIDIA</para>
        /// <para>Perf for Kernels mode. Event collection mode must be</para>
        /// <para>::CUPTI_EVENT_COLLECTION_MODE_KERNEL to use this API.</para>
        /// <para>This call may result in kernel launches, so needs to be guarded</para>
        /// <para>against reentrancy if using CUPTI callbacks.</para>
        /// <para>\note responsibility is on API caller to manage device memory usage.</para>
        /// </summary>
        public partial struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEnableKernelReplayMode")]
            internal static extern CUPTI.CUptiResult CuptiEnableKernelReplayMode(global::System.IntPtr
                context);
        }

        /// <summary>
        /// <para>Enable kernel replay mode for events.</para>
        /// <para>Set CUPTI to replay the kernel to collect all events in the NVIDIA</para>
        /// <para>Perf for Kernels mode. Event collection mode must be</para>
        /// <para>::CUPTI_EVENT_COLLECTION_MODE_KERNEL to use this API.</para>
        /// <para>This call may result in kernel launches, so needs to be guarded</para>
        /// <para>against reentrancy if using CUPTI callbacks.</para>
        /// <para>\note responsibility is on API caller to manage device memory usage.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiEnableKernelReplayMode(CUPTI.CUctx_st context)
        {
            // Set the collection mode to kernel with CuptiSetEventCollectionMode before this call.
            // A null context is passed as a null pointer.
            var __arg0 = ReferenceEquals(context, null) ? global::System.IntPtr.Zero : context.__Instance;
            var __ret = __Internal.CuptiEnableKernelReplayMode(__arg0);
            return __ret;
        }

        /// <summary>
        /// <para>Disable kernel replay mode for events.</para>
        /// <para>Set CUPTI to disable profiling all events using kernel replay.</para>
        /// </summary>
        public partial struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiDisableKernelReplayMode")]
            internal static extern CUPTI.CUptiResult CuptiDisableKernelReplayMode(global::System.IntPtr
                context);
        }

        /// <summary>
        /// <para>Disable kernel replay mode for events.</para>
        /// <para>Set CUPTI to disable profiling all events using kernel replay.</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiDisableKernelReplayMode(CUPTI.CUctx_st context)
        {
            // A null context is passed as a null pointer.
            var __arg0 = ReferenceEquals(context, null) ? global::System.IntPtr.Zero : context.__Instance;
            var __ret = __Internal.CuptiDisableKernelReplayMode(__arg0);
            return __ret;
        }

        /// <summary>
        /// <para>Register a callback client to be called for each replay of kernel.</para>
        /// <para>All the events and metrics for a kernel are not available at once.</para>
        /// <para>API caller manages the replay of a kernel and set CUPTI accordingly to collect all</para>
        /// <para>events in multiple replays of kernel. \p updateFunc callback gets called before</para>
        /// <para>every replay. If multiple client registered, \p updateFunc gets called in order in which it's registered.</para>
        /// <para>API caller must use cuptiEventGroupSetEnable()/cuptiEventGroupSetDisable() or</para>
        /// <para>CALLBACK_KERNEL_REPLAY_BEGIN/CALLBACK_KERNEL_REPLAY_END cuptiEnableCallback and kernel launch to change</para>
        /// <para>the event groups/set during kernel replay in \p updateFunc</para>
        /// </summary>
        public partial struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiKernelReplaySubscribeUpdate")]
            internal static extern CUPTI.CUptiResult CuptiKernelReplaySubscribeUpdate(global::System.IntPtr
                updateFunc, global::System.IntPtr customData);
        }

        /// <summary>
        /// <para>Register a callback client to be called for each replay of kernel.</para>
        /// <para>All the events and metrics for a kernel are not available at once.</para>
        /// <para>API caller manages the replay of a kernel and set CUPTI accordingly to collect all</para>
        /// <para>events in multiple replays of kernel. \p updateFunc callback gets called before</para>
        /// <para>every replay. If multiple client registered, \p updateFunc gets called in order in which it's registered.</para>
        /// <para>API caller must use cuptiEventGroupSetEnable()/cuptiEventGroupSetDisable() or</para>
        /// <para>CALLBACK_KERNEL_REPLAY_BEGIN/CALLBACK_KERNEL_REPLAY_END cuptiEnableCallback and kernel launch to change</para>
        /// <para>the event groups/set during kernel replay in \p updateFunc</para>
        /// </summary>
        public static CUPTI.CUptiResult CuptiKernelReplaySubscribeUpdate(CUPTI.CUptiKernelReplayUpdateFunc
            updateFunc, IntPtr customData)
        {
            // The wrapper keeps no reference to updateFunc. The caller must keep the delegate
            // reachable for as long as native code may call it, or the GC can collect it. A null
            // delegate is passed as a null pointer.
            var __arg0 = ReferenceEquals(updateFunc, null) ? global::System.IntPtr.Zero :
                Marshal.GetFunctionPointerForDelegate(updateFunc);
            // customData is passed through as is, neither pinned nor copied.
            var __ret = __Internal.CuptiKernelReplaySubscribeUpdate(__arg0, customData);
            return __ret;
        }
    }
}
