/*
 * Applies Unicode normalization only when a form is given; a null form returns the same string.
 */
using System.Text;

namespace Lorvotia.Client.DesktopSync.Core.Extensions
{
    public static class StringExtensions
    {
        public static string Normalize(this string value, NormalizationForm? normalizationForm)
            => normalizationForm is NormalizationForm form
            ? value.Normalize(form)
            : value;
    }
}
