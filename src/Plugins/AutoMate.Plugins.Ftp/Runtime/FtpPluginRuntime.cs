/*
 * Registers the FTP plugin's runtime against its definition and exposes it to COM under a fixed
 * GUID.
 */
using System;
using System.Runtime.InteropServices;
using AutoMate.Plugins.Ftp;
using AutoMate.Plugins.Runtime;

namespace AutoMate.Plugins.Ftp.Runtime
{
    [PluginAttribute(DefinedBy = typeof(FtpPlugin))]
    [Guid("0BCB6B14-79D5-4162-AF21-B613389CD334")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class FtpPluginRuntime : AmRuntime
    {
    }
}
