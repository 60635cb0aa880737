/*
 * Declares enough of the Windows Firewall COM API to list and add rules. INetFwPolicy2 hands out
 * the INetFwRules collection, which can be enumerated or given a new INetFwRule. Each rule exposes
 * its name, description, protocol, local ports, direction, enabled flag and action. Each member
 * carries the DispId the firewall object answers to, and string properties are marshalled as COM
 * BSTRs. The two enums hold the numeric codes that the Direction and Action properties take.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.CustomMarshalers;

namespace NetFwTypeLib
{
    // Minimal COM interop definitions for Windows Firewall API (NetFwTypeLib).
    // Only a subset of members is declared, so calls are dispatched by DispId.

    [ComImport, Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    public interface INetFwRules : System.Collections.IEnumerable
    {
        /// <summary>
        /// Passes the rule to the collection as a COM interface pointer.
        /// </summary>
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        void Add([In, MarshalAs(UnmanagedType.Interface)] INetFwRule rule);

        /// <summary>
        /// DispId -4 is the standard COM new-enumerator id. The custom marshaler wraps the returned
        /// IEnumVARIANT as an IEnumerator so that foreach works, and new hides the inherited
        /// IEnumerable method.
        /// </summary>
        [DispId(-4), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(EnumeratorToEnumVariantMarshaler))]
        new IEnumerator GetEnumerator();
    }

    /// <summary>
    /// Declares only the read-only Rules property.
    /// </summary>
    [ComImport, Guid("98325047-C671-4174-8D81-DEFCD3F03186"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    public interface INetFwPolicy2
    {
        [DispId(7)]
        INetFwRules Rules { [MethodImpl(MethodImplOptions.InternalCall), DispId(7)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get; }
    }

    /// <summary>
    /// Each property has a getter and a setter under the same DispId.
    /// </summary>
    [ComImport, Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    public interface INetFwRule
    {
        [DispId(1)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set; }

        [DispId(2)]
        string Description { [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set; }

        /// <summary>
        /// An IANA protocol number, for example 6 for TCP or 17 for UDP.
        /// </summary>
        [DispId(5)]
        int Protocol { [MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
            [param: In]
            set; }

        /// <summary>
        /// Ports as text, either a single port such as "8080" or a comma-separated list.
        /// </summary>
        [DispId(6)]
        string LocalPorts { [MethodImpl(MethodImplOptions.InternalCall), DispId(6)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(6)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set; }

        /// <summary>
        /// Takes NET_FW_RULE_DIRECTION_ codes: 1 for inbound, 2 for outbound.
        /// </summary>
        [DispId(11)]
        NET_FW_RULE_DIRECTION_ Direction { [MethodImpl(MethodImplOptions.InternalCall), DispId(11)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(11)]
            [param: In]
            set; }

        [DispId(14)]
        bool Enabled { [MethodImpl(MethodImplOptions.InternalCall), DispId(14)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(14)]
            [param: In]
            set; }

        /// <summary>
        /// Takes NET_FW_ACTION_ codes: 0 blocks matching traffic, 1 allows it.
        /// </summary>
        [DispId(18)]
        NET_FW_ACTION_ Action { [MethodImpl(MethodImplOptions.InternalCall), DispId(18)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(18)]
            [param: In]
            set; }
    }

    /// <summary>
    /// NET_FW_RULE_DIR_MAX marks the end of the range and is not itself a direction.
    /// </summary>
    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT = 2,
        NET_FW_RULE_DIR_MAX = 3
    }

    /// <summary>
    /// NET_FW_ACTION_MAX marks the end of the range and is not itself an action.
    /// </summary>
    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_BLOCK = 0,
        NET_FW_ACTION_ALLOW = 1,
        NET_FW_ACTION_MAX = 2
    }
}
