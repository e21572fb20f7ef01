using System;

namespace AutoMate.Plugins.Ftp.Binders.Ftp
{
    /// <summary>
    ///     A date of a transfer's date filter.
    /// </summary>
    public class DateTimeExpressionBinder
    {
        public DateTime DateTimeExpression { get; set; }
    }
}
