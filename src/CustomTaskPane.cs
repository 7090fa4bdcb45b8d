/*
 * Declares the COM interfaces that Word uses to load the add-in and give it a factory for task
 * panes, so that managed code can call them and implement them.
 */
using System;
using System.Runtime.InteropServices;

namespace QualeLia.Volet
{
    // IDTExtensibility2, ICTPFactory, ICustomTaskPaneConsumer: les contrats COM
    // par lesquels Word charge un complément et lui fournit de quoi créer ses
    // volets de tâches.
    [ComImport, Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744"),
     InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDTExtensibility2
    {
        /// <summary>
        /// In a dual interface the vtable order matters as well as the DispIds, so keep these five
        /// members in this order; the application and the add-in instance arrive as IDispatch
        /// objects.
        /// </summary>
        [DispId(1)] void OnConnection([In, MarshalAs(UnmanagedType.IDispatch)] object application,
            [In] int connectMode, [In, MarshalAs(UnmanagedType.IDispatch)] object addInInst,
            [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref System.Array custom);
        [DispId(2)] void OnDisconnection([In] int removeMode,
            [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref System.Array custom);
        [DispId(3)] void OnAddInsUpdate([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref System.Array custom);
        [DispId(4)] void OnStartupComplete([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref System.Array custom);
        [DispId(5)] void OnBeginShutdown([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref System.Array custom);
    }

    // La fabrique que Word remet au complément pour créer ses volets.
    [ComImport, Guid("000C033D-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ICTPFactory
    {
        /// <summary>
        /// Takes the ProgID of the ActiveX control to host and the pane title, with an optional
        /// parent window, and returns the new pane as an IDispatch object.
        /// </summary>
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateCTP([In, MarshalAs(UnmanagedType.BStr)] string ctpAxId,
                         [In, MarshalAs(UnmanagedType.BStr)] string ctpTitle,
                         [In, Optional, MarshalAs(UnmanagedType.Struct)] object ctpParentWindow);
    }

    /// <summary>
    /// Word calls CTPFactoryAvailable on the add-in and passes it the factory; panes are created
    /// through that factory.
    /// </summary>
    [ComImport, Guid("000C033E-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ICustomTaskPaneConsumer
    {
        [DispId(1)]
        void CTPFactoryAvailable([In, MarshalAs(UnmanagedType.Interface)] ICTPFactory factory);
    }
}
