/*
 * Supplies the COM interface tables that WinRT interop uses when managed objects are passed to
 * native code. A module initializer registers two lookups that map four .NET types, matched by
 * name, to the IDisposable interface and the IClosable class name. The sealed classes in the
 * second namespace each return a fixed list of interface entries, pairing an IID with the vtable
 * that forwards native calls into the managed implementation.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using Windows.Foundation;
using WinRT;

#pragma warning disable CA1416 // Validate platform compatibility



namespace WinRT.MivetiaGenericHelpers
{
    /// <summary>
    /// Holds the two callbacks that ComWrappersSupport consults by type; both must list the same
    /// type names so an object's interfaces and its reported class name agree.
    /// </summary>
    static class GlobalVtableLookup
    {
        [ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            // Registration happens in a module initializer so the lookups exist before this
            // assembly's code can hand any object to native code.
            ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }

        /// <summary>
        /// Compares Type.ToString(), which for these non-generic types is the namespace-qualified
        /// name, so a subclass such as one derived from MemoryStream gets no match and falls
        /// through to null.
        /// </summary>
        private static global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] LookupVtableEntries(Type type)
        {
            string typeFullName = type.ToString();
            if(typeFullName == "System.Drawing.Bitmap" ||
            	typeFullName == "System.Threading.Tasks.Task" ||
            	typeFullName == "System.IO.MemoryStream" ||
            	typeFullName == "System.IO.FileStream")
            {
                // IDisposable is the managed projection of the WinRT IClosable interface, so
                // native callers can Close the object to dispose it.
                return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
                {
                    new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                    {
                        // The IID and vtable pointer both come from the IDisposable ABI helper;
                        // taking them from different interfaces would make native calls run the
                        // wrong methods.
                        IID = global::ABI.System.IDisposableMethods.IID,
                        Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr
                    }
                };
            }
            // Null signals that this lookup has no entry for the type.
            return null;
        }

        /// <summary>
        /// Returns the WinRT name reported for the same four types, so native code that asks for
        /// the object's class name is told the interface it implements.
        /// </summary>
        private static string LookupRuntimeClassName(System.Type type)
        {
            string typeFullName = type.ToString();
            if(typeFullName == "System.Drawing.Bitmap" ||
            	typeFullName == "System.Threading.Tasks.Task" ||
            	typeFullName == "System.IO.MemoryStream" ||
            	typeFullName == "System.IO.FileStream")
            {
                return "Windows.Foundation.IClosable";
            }
            // Null for every other type, matching LookupVtableEntries.
            return null;
        }
    }
}

namespace WinRT.MivetiaVtableClasses
{
    /// <summary>
    /// Exposes IXamlType, the interface through which XAML reads type metadata such as members and
    /// how to create instances.
    /// </summary>
    sealed class Mivetia_Mivetia_XamlTypeInfo_XamlSystemBaseTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        /// <summary>
        /// A new array is built on every call, so callers cannot alter a shared instance.
        /// </summary>
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    // The IID tells native QueryInterface which interface this entry answers; the
                    // vtable holds function pointers that forward into the managed object.
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
    /// <summary>
    /// Exposes only IComponentConnector, which XAML markup loading calls to connect named elements
    /// and event handlers to code-behind.
    /// </summary>
    sealed class Mivetia_MainWindowWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
    /// <summary>
    /// Exposes IXamlMember, through which XAML reads and writes a single property of a type.
    /// </summary>
    sealed class Mivetia_Mivetia_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
    /// <summary>
    /// Exposes IXamlMetadataProvider, the entry point where XAML asks for IXamlType descriptions by
    /// type or name.
    /// </summary>
    sealed class Mivetia_Mivetia_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
    /// <summary>
    /// Lists the overrides interfaces for each level of a Page (UIElement, FrameworkElement,
    /// Control, Page) so native XAML can call overridden virtual methods back into managed code,
    /// plus composition interfaces and IComponentConnector for markup wiring.
    /// </summary>
    sealed class Mivetia_MainPageWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    // IAnimationObject and the two IVisualElement interfaces let composition code
                    // animate the page and obtain its visual.
                    IID = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
    /// <summary>
    /// Exposes IApplicationOverrides, through which native XAML reaches overridden Application
    /// methods such as OnLaunched, and IXamlMetadataProvider for app-wide type metadata.
    /// </summary>
    sealed class Mivetia_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
    /// <summary>
    /// Exposes only IDisposable, which native code sees as IClosable, so closing the object from
    /// native code runs its Dispose.
    /// </summary>
    sealed class Mivetia_Services_ApiClientWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.System.IDisposableMethods.IID,
                    Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
}
