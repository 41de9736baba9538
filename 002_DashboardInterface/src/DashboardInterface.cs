/*
 * Declares the version string, the contract a dashboard module implements (name, version, setup
 * and teardown, show and hide with int results, platform check, WPF logo images), and a separate
 * event hookup.
 */
using System;

namespace DashboardInterface
{
    public static class InterfaceInfo
    {
        public static string  INTERFACE_VERSION = "1.0";
    }


    public interface IDashboardInterface
    {
        string interfaceVersion { get; }
        string moduleName { get; }
        void initialize();
        void uninitialize();
        int show();
        int hide();
        bool isPlatformSupported();
        System.Windows.Media.Imaging.BitmapImage getModuleLogoImage();
        System.Windows.Media.Imaging.BitmapImage getModuleLogoImage2();
    }

    public interface IDashboardEvent
    {
        /// <summary>
        /// Write-only, so a caller can hand the module a handler but cannot read one back through
        /// this interface.
        /// </summary>
        EventHandler theEvent { set; }
    }




}
