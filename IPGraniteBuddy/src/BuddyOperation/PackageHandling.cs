/*
 * Declares P/Invoke bindings into the native ndpp.dll library, together with constants and a
 * struct laid out like a native NDP record. Every import uses the cdecl convention and marshals
 * strings as ANSI LPStr with best-fit mapping off, so characters outside the active code page are
 * not swapped for look-alikes. loadNDPFromFile returns an opaque IntPtr, and the other functions
 * take such a pointer as their first argument.
 */
using System;
using System.CodeDom.Compiler;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Net.NetworkInformation;
using System.ServiceModel;
using static BuddyData.Algorithms.AlgorithmDefinitions;
using BuddyData.Algorithms;
using BuddyData.Helpers;
using BuddyUI;
using System.Security;

namespace BuddyOperation
{
    internal static class PackageHandling
    {
        internal static class NativeMethods
        {
            [DllImport("ndpp.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, BestFitMapping = false)]
            public static extern int isFileAnNDPFile([MarshalAs(UnmanagedType.LPStr)] string filename);

            [DllImport("ndpp.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, BestFitMapping = false)]
            public static extern IntPtr loadNDPFromFile([MarshalAs(UnmanagedType.LPStr)] string filename);

            [DllImport("ndpp.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, BestFitMapping = false)]
            public static extern int getNDPProductID(IntPtr ndp);

            [DllImport("ndpp.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, BestFitMapping = false)]
            public static extern int getNDPAppID(IntPtr ndp);

            [DllImport("ndpp.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, BestFitMapping = false)]
            public static extern int setNDPWorkPath(IntPtr ndp, [MarshalAs(UnmanagedType.LPStr)] string workPath);

            /// <summary>
            /// metadata is passed by ref so the native side can write an output pointer back to the
            /// caller, separate from the IntPtr the function returns.
            /// </summary>
            [DllImport("ndpp.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, BestFitMapping = false)]
            public static extern IntPtr getNDPMetaData(IntPtr ndp, ref IntPtr metadata);

            [DllImport("ndpp.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, BestFitMapping = false)]
            public static extern void setNDPPassword(IntPtr ndp, [MarshalAs(UnmanagedType.LPStr)] string password);

            /// <summary>
            /// extractedFile receives a pointer written by native code; progressFunction is a raw
            /// IntPtr, so a managed delegate has to be turned into a function pointer and kept
            /// alive for the whole call.
            /// </summary>
            [DllImport("ndpp.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, BestFitMapping = false)]
            public static extern int getNDPData(IntPtr ndp, ref IntPtr extractedFile, IntPtr progressFunction);


            /// <summary>
            /// These are const, so their values are copied into each call site at compile time.
            /// </summary>
            public const int ndpType_CustomAlg = 4;
            public const int ndpType_WinBuddyCustomAlg = 5;
            public const int NCRYPT_ERR_DATAFILE_NULL = 0x4001;
            public const int NCRYPT_ERR_ENCFILE_NULL = 0x4002;
            public const int NDP_PRODID_IPGRANITE = 1;

            /// <summary>
            /// C# structs default to sequential layout, so field order here must match the native
            /// record; the four strings marshal as ANSI char pointers and the remaining fields stay
            /// raw pointers.
            /// </summary>
            public struct NDP_t
            {
                [MarshalAs(UnmanagedType.LPStr)]
                public string filename;
                [MarshalAs(UnmanagedType.LPStr)]
                public string workDir;
                [MarshalAs(UnmanagedType.LPStr)]
                public string dataFile;
                [MarshalAs(UnmanagedType.LPStr)]
                public string dataPassword;
                public IntPtr payloadList;
                public IntPtr headerSubPayload;
                public IntPtr metaSubPayload;
                public IntPtr dataSubPayload;
                public IntPtr signatureSubPayload;
            }
        }
    }
}
