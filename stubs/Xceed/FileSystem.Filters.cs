// Stand-in for Xceed FileSystem for .NET (Xceed.FileSystem): the item filters that the scan side
// builds (NameFilter, AttributeFilter, SizeFilter, DateTimeFilter, NotFilter) and the static
// Filter helpers it calls. Each filter applies to files or to folders (its FilterScope).
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Xceed.FileSystem
{
    public enum FilterScope { File = 1, Folder = 2 }

    public enum FilterResult { NoMatch, Match }

    public abstract class Filter
    {
        internal FilterScope Scope;
        internal abstract bool Matches(FileSystemItem item);

        /// <summary>Turns a params list into filters: a string is a file name mask, nulls are dropped.</summary>
        public static Filter[] GetFiltersFromParams(params object[] filters)
        {
            if (filters == null) return new Filter[0];
            return filters.Where(f => f != null).Select(f =>
                f is Filter filter ? filter :
                f is string mask ? new NameFilter(mask, FilterScope.File) :
                throw new ArgumentException("Unsupported filter: " + f.GetType().Name)).ToArray();
        }

        /// <summary>Match when the item matches at least one of the filters that apply to scope.</summary>
        public static FilterResult IsItemMatchingOne(FileSystemItem item, FilterScope scope, Filter[] filters)
        {
            return filters != null && filters.Any(f => f != null && f.Scope == scope && f.Matches(item)) ? FilterResult.Match : FilterResult.NoMatch;
        }

        internal static bool IsItemMatchingAll(FileSystemItem item, FilterScope scope, Filter[] filters)
        {
            return filters.All(f => f.Scope != scope || f.Matches(item));
        }
    }

    /// <summary>Name masks with * and ?, several joined by '|', compared without case.</summary>
    public class NameFilter : Filter
    {
        readonly Regex regex;
        public NameFilter(string name, FilterScope scope)
        {
            Scope = scope;
            string alternatives = string.Join("|", name.Split('|').Select(m => Regex.Escape(m.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".")));
            regex = new Regex("^(?:" + alternatives + ")$", RegexOptions.IgnoreCase);
        }
        internal override bool Matches(FileSystemItem item) { return regex.IsMatch(item.Name); }
    }

    /// <summary>Matches items that have any of the given attributes.</summary>
    public class AttributeFilter : Filter
    {
        readonly FileAttributes attributes;
        public AttributeFilter(FileAttributes attributes, FilterScope scope) { this.attributes = attributes; Scope = scope; }
        internal override bool Matches(FileSystemItem item) { return (item.Attributes & attributes) != 0; }
    }

    /// <summary>Matches files whose size is within [minSize, maxSize].</summary>
    public class SizeFilter : Filter
    {
        readonly long min, max;
        public SizeFilter(long minSize, long maxSize) { min = minSize; max = maxSize; Scope = FilterScope.File; }
        internal override bool Matches(FileSystemItem item) { long size = ((AbstractFile)item).Size; return size >= min && size <= max; }
    }

    /// <summary>Matches items with a date (creation, last access or last write for All) within [min, max].</summary>
    public class DateTimeFilter : Filter
    {
        public enum ApplicableDateTime { All }
        readonly DateTime min, max;
        public DateTimeFilter(DateTime minDateTime, DateTime maxDateTime, ApplicableDateTime applicableDateTime, FilterScope scope) { min = minDateTime; max = maxDateTime; Scope = scope; }
        internal override bool Matches(FileSystemItem item)
        {
            return new[] { item.CreationDateTime, item.LastAccessDateTime, item.LastWriteDateTime }.Any(d => d >= min && d <= max);
        }
    }

    public class NotFilter : Filter
    {
        readonly Filter inner;
        public NotFilter(Filter filter) { inner = filter; Scope = filter.Scope; }
        internal override bool Matches(FileSystemItem item) { return !inner.Matches(item); }
    }
}
