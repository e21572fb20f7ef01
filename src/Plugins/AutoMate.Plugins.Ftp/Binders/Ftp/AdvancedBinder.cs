/*
 * Holds the advanced activity's settings: the FtpCommand, its parameters (empty rather than null
 * when omitted), the rule for an existing target, and the variable and dataset names.
 */
using AutoMate.Plugins.Ftp.Actions;

namespace AutoMate.Plugins.Ftp.Binders.Ftp
{
    /// <summary>
    ///     The settings of the advanced activity.
    /// </summary>
    public class AdvancedBinder
    {
        public FtpCommand FtpCommand { get; set; }
        public string Parameters { get; set; } = string.Empty;
        public TransferOptions TransferOptions { get; set; }
        public string ReturnDataVariable { get; set; }
        public string SendDataVariable { get; set; }
        public string Dataset { get; set; }
    }
}
