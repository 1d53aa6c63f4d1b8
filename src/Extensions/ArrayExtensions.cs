/*
 * Helpers for arrays of path segments. The hash uses structural equality, so two arrays with equal
 * segments in the same order hash alike. Normalize applies Unicode normalization to each segment.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;

namespace Lorvotia.Client.DesktopSync.Core.Extensions
{
    public static class ArrayExtensions
    {
        public static int GetValuesHash(this string[] array)
            => ((IStructuralEquatable)array).GetHashCode(EqualityComparer<string>.Default);

        public static int GetValuesHash(this ImmutableArray<string> array)
            => ((IStructuralEquatable)array).GetHashCode(EqualityComparer<string>.Default);

        /// <summary>
        /// A null form leaves each segment unchanged but still copies the segments into a new
        /// array.
        /// </summary>
        public static string[] Normalize(this string[] value, NormalizationForm? normalizationForm) =>
            value.Select(v => v.Normalize(normalizationForm)).ToArray();
    }
}
