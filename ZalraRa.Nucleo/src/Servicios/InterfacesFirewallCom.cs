/*
 * Declares managed views of three Windows Firewall COM interfaces, the policy, its rule collection
 * and a single rule, so code can reach the rules through the policy and add, fetch or remove one
 * by name. The runtime binds each member by its slot in declaration order, not by name, so every
 * declaration must follow the native member order, and unused leading policy members are kept as
 * placeholder methods. Strings cross as BSTR and booleans as VARIANT_BOOL.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

#pragma warning disable SYSLIB1054

/// <summary>Cliente mínimo COM de Windows Firewall ( <c>INetFwPolicy2</c> ). Sin dependencias NuGet extra.</summary>
[ComImport]
[Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface INetFwPolicy2
{
    /// <summary>
    /// Each placeholder fills one slot in declaration order, so all eleven must stay ahead of Rules
    /// in this order; removing or moving one would make the Rules call land on another native
    /// member.
    /// </summary>
    void Reservado01_get_CurrentProfileTypes();

    void Reservado02_get_FirewallEnabled();

void Reservado03_put_FirewallEnabled();

void Reservado04_get_ExcludedInterfaces();

void Reservado05_put_ExcludedInterfaces();

void Reservado06_get_BlockAllInboundTraffic();

void Reservado07_put_BlockAllInboundTraffic();

void Reservado08_get_NotificationsDisabled();

void Reservado09_put_NotificationsDisabled();

void Reservado10_get_UnicastResponses();

void Reservado11_put_UnicastResponses();

INetFwRules Rules { get; }
    }

[ComImport]
[Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface INetFwRules
{
    /// <summary>
    /// Order matters here as in the policy interface; Remove and Item both address a rule by its
    /// name.
    /// </summary>
    int Count { get; }

    void Add(INetFwRule rule);

    void Remove([MarshalAs(UnmanagedType.BStr)] string name);

    INetFwRule Item([MarshalAs(UnmanagedType.BStr)] string name);

    /// <summary>
    /// Comes back as a raw IUnknown object, not a typed enumerator.
    /// </summary>
    object NuevoEnumerador { [return: MarshalAs(UnmanagedType.IUnknown)] get; }
}

[ComImport]
[Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface INetFwRule
{
    /// <summary>
    /// Every string member is marshalled as BSTR in both directions.
    /// </summary>
    string Name { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    string Description { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    string ApplicationName { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    string serviceName { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    /// <summary>
    /// Protocol, Direction, Profiles and Action travel as plain integers with no enum on the
    /// managed side.
    /// </summary>
    int Protocol { get; set; }

    string LocalPorts { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    string RemotePorts { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    string LocalAddresses { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    string RemoteAddresses { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    string IcmpTypesAndCodes { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    int Direction { get; set; }

    /// <summary>
    /// UnmanagedType.Struct on an object marshals it as a VARIANT.
    /// </summary>
    object Interfaces { [return: MarshalAs(UnmanagedType.Struct)] get; [param: MarshalAs(UnmanagedType.Struct)] set; }

    string InterfaceTypes { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    /// <summary>
    /// VariantBool matches the COM VARIANT_BOOL type instead of the default four-byte BOOL, both
    /// when reading and when setting.
    /// </summary>
    bool Enabled { [return: MarshalAs(UnmanagedType.VariantBool)] get; [param: MarshalAs(UnmanagedType.VariantBool)] set; }

    string Grouping { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    int Profiles { get; set; }

    bool EdgeTraversal { [return: MarshalAs(UnmanagedType.VariantBool)] get; [param: MarshalAs(UnmanagedType.VariantBool)] set; }

    int Action { get; set; }
}
