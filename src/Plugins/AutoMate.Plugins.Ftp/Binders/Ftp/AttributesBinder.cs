using AutoMate.Plugins.Ftp.Actions;

namespace AutoMate.Plugins.Ftp.Binders.Ftp
{
    /// <summary>
    ///     The attribute filter of an upload: each attribute must be set, not set, or is ignored.
    /// </summary>
    public class AttributesBinder
    {
        /// <summary>Empty when the upload filters on no attribute.</summary>
        public string AttributeFilter { get; set; }

        public AttributeState ReadOnly { get; set; }
        public AttributeState Archive { get; set; }
        public AttributeState System { get; set; }
        public AttributeState Hidden { get; set; }
        public AttributeState Compression { get; set; }
        public AttributeState Encryption { get; set; }
    }
}
